using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

using lorrira.Utils.Localization;

namespace lorrira.Mosaic.UI.AvaloniaApp.Controls;

/// <summary>
/// Inline chip editor for a collection of <see cref="ChipValue"/>s. Each chip carries a remove
/// button; typing a number or, with <see cref="AllowRanges"/>, a range ("a-b") and committing
/// with Enter, Space, Semicolon or blur turns it into a new chip. Values outside
/// <see cref="Minimum"/>…<see cref="Maximum"/> or duplicates are refused, with the reason
/// shown in a field below the chips. Backspace in an empty field removes the last chip.
/// </summary>
/// <remarks>
/// Set <see cref="UnitProperty"/> to have the unit displayed in every chip and message while
/// keeping <see cref="Values"/> unit-free.
/// </remarks>
public class ValueChipsInput : UserControl
{
	public const string LocSection = "Avalonia.ValueChips";

	/// <summary>The chips; mutate the collection and the display follows.</summary>
	public static readonly StyledProperty<ObservableCollection<ChipValue>?> ValuesProperty =
		AvaloniaProperty.Register<ValueChipsInput, ObservableCollection<ChipValue>?>(nameof(Values));

	/// <summary>Optional unit appended to every chip and message, e.g. <c>Hz</c> or <c>°</c>.</summary>
	public static readonly StyledProperty<string> UnitProperty =
		AvaloniaProperty.Register<ValueChipsInput, string>(nameof(Unit), string.Empty);

	public static readonly StyledProperty<double> MinimumProperty =
		AvaloniaProperty.Register<ValueChipsInput, double>(nameof(Minimum), 0d);

	public static readonly StyledProperty<double> MaximumProperty =
		AvaloniaProperty.Register<ValueChipsInput, double>(nameof(Maximum), 100d);

	/// <summary>Accept "a-b" ranges instead of single values.</summary>
	public static readonly StyledProperty<bool> AllowRangesProperty =
		AvaloniaProperty.Register<ValueChipsInput, bool>(nameof(AllowRanges), false);

	public static readonly StyledProperty<string?> PlaceholderProperty =
		AvaloniaProperty.Register<ValueChipsInput, string?>(nameof(Placeholder));

	private readonly WrapPanel panel;
	private readonly TextBox input;
	private readonly TextBlock error;

	private ObservableCollection<ChipValue>? subscribed;


	public ObservableCollection<ChipValue>? Values
	{
		get => GetValue(ValuesProperty);
		set => SetValue(ValuesProperty, value);
	}

	public string Unit
	{
		get => GetValue(UnitProperty);
		set => SetValue(UnitProperty, value);
	}

	public double Minimum
	{
		get => GetValue(MinimumProperty);
		set => SetValue(MinimumProperty, value);
	}

	public double Maximum
	{
		get => GetValue(MaximumProperty);
		set => SetValue(MaximumProperty, value);
	}

	public bool AllowRanges
	{
		get => GetValue(AllowRangesProperty);
		set => SetValue(AllowRangesProperty, value);
	}

	public string? Placeholder
	{
		get => GetValue(PlaceholderProperty);
		set => SetValue(PlaceholderProperty, value);
	}

	static ValueChipsInput()
	{
		ValuesProperty.Changed.AddClassHandler<ValueChipsInput>((c, _) => c.OnValuesChanged());
		UnitProperty.Changed.AddClassHandler<ValueChipsInput>(
			(c, _) =>
			{
				c.Rebuild();
			} );
		PlaceholderProperty.Changed.AddClassHandler<ValueChipsInput>(
			(c, _) =>
			{
				c.input.PlaceholderText = c.Placeholder;
			} );
	}


	public ValueChipsInput()
	{
		panel = new WrapPanel { ItemSpacing = 4, LineSpacing = 4 };

		input =
			new TextBox
			{
				Classes = { "chip-input" },
			};
		error =
			new TextBlock
			{
				Classes = { "chip-error" },
				IsVisible = false,
			};

		var box =new Border { Classes = { "value-chips" }, Child = panel };
		// A press anywhere in the chip area, not only on the field, starts editing.
		box.PointerPressed += (_, _) => input.Focus();

		Content =
			new StackPanel
			{
				Spacing = 4,
				Children = { box, error, },
			};

		// Tunnelling, so the handler runs before the text box marks Backspace and Enter handled.
		input.AddHandler(KeyDownEvent, OnInputKeyDown, RoutingStrategies.Tunnel);
		input.TextChanged += (_, _) => OnInputTextChanged();
		input.LostFocus += (_, _) => Commit();
		// Chips built before the control joined a window found no IconX resource; built again there.
		// The language is followed only while in a window, so the app-wide service holds no
		// discarded control.
		AttachedToVisualTree += (_, _) =>
		{
			LocalizationService.Instance.ActiveLanguageChanged += OnActiveLanguageChanged;
			Rebuild();
		};
		DetachedFromVisualTree += (_, _) => LocalizationService.Instance.ActiveLanguageChanged -= OnActiveLanguageChanged;

		Rebuild();
	}

	private static string Loc(string key)
		=> LocalizationService.Instance.GetString( LocSection, key ).Trim();

	/// <summary>Appends the configured <see cref="Unit"/> to a numeric text, if any.</summary>
	private string WithUnit(string value)
		=> String.IsNullOrEmpty( Unit ) ? value : value + " " + Unit;


	private void OnValuesChanged()
	{
		if (subscribed != null)
		{
			// Unhooks the previous collection; without this, a replaced collection would keep
			// rebuilding this control.
			subscribed.CollectionChanged -= OnCollectionChanged;
		}

		subscribed = Values;

		if (subscribed != null)
		{
			subscribed.CollectionChanged += OnCollectionChanged;
		}

		Rebuild();
	}

	private void OnCollectionChanged( object? sender, NotifyCollectionChangedEventArgs e )
		=> Rebuild();

	private void OnActiveLanguageChanged( object? sender, LocalizationService.ActiveLanguageChangedEventArgs e )
		=> Rebuild();


	// -----------------------------------------------------------
	//  Display
	// -----------------------------------------------------------

	/// <summary>Re-creates the chips from <see cref="Values"/>; the editing field stays last.</summary>
	private void Rebuild()
	{
		// Re-adds the editing field first so the removal below never takes it out and the insert
		// indexes stay valid.
		if (!panel.Children.Contains( input ))
		{
			panel.Children.Add( input );
		}

		// Clearing everything except the editing field and then inserting chips at increasing
		// indexes keeps the field as the last child, so typing always happens after the final
		// chip.
		panel.Children.RemoveAll( panel.Children.Where( c => c != input ).ToList() );

		var ci = UiCulture.Current;
		int index = 0;

		foreach (var value in (Values ?? []))
		{
			// Chips are inserted before the editing field in collection order.
			panel.Children.Insert( index++, CreateChip( value, WithUnit( value.ToString( ci ) ) ) );
		}
	}

	/// <summary>A chip: the value and a remove button.</summary>
	private Border CreateChip( ChipValue value, string text )
	{
		// The localized text receives the chip text, unit included, as its only argument.
		string removeLabel = String.Format( Loc( "btnRemove" ), text );

		var remove =
			new Button
			{
				Classes = { "chip-remove" },
				Content = new StrokeIcon { Data = this.FindResource( "IconX" ) as Geometry },
				[ToolTip.TipProperty] = removeLabel,
				[AutomationProperties.NameProperty] = removeLabel,
			};
		remove.Click += (_, _) => Remove( value );

		return
			new Border
			{
				Classes = { "value-chip" },
				Child =
					new StackPanel
					{
						Orientation = Orientation.Horizontal,
						Spacing = 2,
						Children =
						{
							new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center },
							remove,
						},
					},
			};
	}


	// -----------------------------------------------------------
	//  Editing
	// -----------------------------------------------------------

	private void OnInputKeyDown( object? sender, KeyEventArgs e )
	{
		switch (e.Key)
		{
		// Backspace removes a chip only when the field is empty; otherwise it edits the text as
		// usual.
		case Key.Back when String.IsNullOrEmpty( input.Text ):
			var chips = Values;

			if (chips != null && chips.Count > 0)
			{
				Remove( chips[chips.Count - 1] );
				// The key is marked handled only when a removal was attempted.
				e.Handled = true;
			}
			break;

		case Key.Enter:
			Commit();
			// Handled so Enter is not processed further by the TextBox.
			e.Handled = true;
			break;
		}
	}

	private void OnInputTextChanged()
	{
		string text = input.Text ?? string.Empty;
		// Any edit hides the last refusal message.
		error.IsVisible = false;

		// Typing a space or semicolon commits right away. Commit rewrites the text, which raises
		// this event again, but the leftover is a single token with no separator, so no second
		// commit follows.
		if (text.IndexOfAny( [' ', ';'] ) >= 0)
		{
			Commit();
		}
	}

	/// <summary>Commits the editing text: each token is parsed and validated; the first bad one stops the commit and stays in the field with the reason shown.</summary>
	private void Commit()
	{
		string text = input.Text ?? string.Empty;

		// Blank input, or input with no collection to add to, is discarded without a message.
		if (String.IsNullOrWhiteSpace( text ) || Values == null)
		{
			input.Text = string.Empty;
			return;
		}

		string? problem = null;
		string leftover = string.Empty;

		foreach (string token in text.Split( [' ', ';', '\t', '\n'], StringSplitOptions.RemoveEmptyEntries ))
		{
			problem = TryAdd( token );

			if (problem != null)
			{
				leftover = token;
				break;
			}
		}

		// Only the first refused token stays in the field for correcting. Tokens after it are
		// dropped, while tokens before it have already become chips.
		input.Text = leftover;
		input.CaretIndex = leftover.Length;
		ShowError( problem );
	}

	/// <summary>Adds one value, returning the error to show when it is refused.</summary>
	private string? TryAdd( string part )
	{
		ChipValue value;

		if (AllowRanges)
		{
			// Both hyphen and en dash separate the ends. Exactly two non-empty pieces are
			// required, so "3-" and "1-2-3" are refused.
			var pieces = part.Split( ['-', '–'], StringSplitOptions.RemoveEmptyEntries );

			if (pieces.Length != 2
				|| !TryParse( pieces[0], out double lo )
				|| !TryParse( pieces[1], out double hi )
				|| lo >= hi)
			{
				return String.Format( Loc( "msgInvalidRange" ), part );
			}

			value = new ChipValue( lo, hi );
		}
		else
		{
			if (!TryParse( part, out double number ))
			{
				return String.Format( Loc( "msgInvalidNumber" ), part );
			}
			value = new ChipValue( number );
		}

		// The bounds are inclusive. With Minimum 0 and Maximum 100, "0-100" is accepted and
		// "0-100.5" is refused.
		if (value.Min < Minimum || value.Max > Maximum)
		{
			var ci = UiCulture.Current;

			return String.Format(
				Loc( "msgOutOfRange" ),
				WithUnit( Minimum.ToString( "0.##", ci ) ),
				WithUnit( Maximum.ToString( "0.##", ci ) )
			);
		}

		// A duplicate is refused before insertion, so the collection holds each value at most
		// once.
		if (Values!.Contains( value ))
		{
			return String.Format( Loc( "msgDuplicate" ), WithUnit( value.ToString( UiCulture.Current ) ) );
		}

		// Order from the left: by start, then by end.
		int at = 0;

		// Insertion keeps the list sorted by start, then by end. Adding 2-4 to [1-3, 2-5] stops at
		// index 1, giving [1-3, 2-4, 2-5].
		while (at < Values!.Count
			&& (
				Values[at].Min < value.Min
				|| (Values[at].Min == value.Min && Values[at].Max < value.Max)
			))
		{
			at++;
		}

		Values!.Insert( at, value );
		return null;
	}

	private void Remove( ChipValue value )
	{
		if (Values == null)
		{
			return;
		}

		// The last chip cannot be removed. A message is shown instead, so the collection never
		// becomes empty through this control.
		if (Values.Count <= 1)
		{
			ShowError( Loc( "msgKeepOne" ) );
			return;
		}

		Values.Remove( value );
		ShowError( null );
		// Returns focus to the field after a chip's button took it, so typing can continue.
		input.Focus();
	}

	private void ShowError( string? message )
	{
		error.Text = message;
		error.IsVisible = message != null;
	}

	/// <summary>
	/// Locale-tolerant number parse: accepts both <c>.</c> and <c>,</c> as the decimal separator.
	/// </summary>
	private static bool TryParse( string text, out double value )
		=> double.TryParse( text.Replace( ',', '.' ), NumberStyles.Float, CultureInfo.InvariantCulture, out value ) && double.IsFinite( value );
}
