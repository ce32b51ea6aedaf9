/*
 * Builds the viewer page entirely in code: an image area with preview, label, zoom pill, empty
 * state and loading overlay, and a side panel with actions, variants, skipped pictures and
 * sliders. Every binding uses a string path against a resolved ViewerViewModel. If resolving it
 * throws, the exception is swallowed and DataContext is not set here, so both event handlers do
 * nothing. Size changes of the preview scroller feed the view model's viewport.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using lorrira.Mosaic.UI.AvaloniaApp.Controls;
using lorrira.Mosaic.UI.AvaloniaApp.ViewModels;
using lorrira.Utils.DependencyInjection;

namespace lorrira.Mosaic.UI.AvaloniaApp.Views;

public partial class ViewerView : UserControl
{
	/// <summary>
	/// Fields are assigned only by InitializeComponent, which builds the view tree in code and
	/// registers each under the same name so name lookups still resolve.
	/// </summary>
	internal ScrollViewer PageScroller;
	internal Grid Columns;
	internal Border ImageContainer;
	internal ScrollViewer PreviewScrollViewer;
	internal Image PreviewImageControl;
	internal Border SidePanel;
	internal ScrollViewer PanelScroller;
	internal ItemsControl SkippedList;

	/// <summary>
	/// Space around the picture and the empty state; the viewport handed to the view model for Fit
	/// and Fill is the scroll area less this margin on each side.
	/// </summary>
	private const double ImageMargin = 24;

	public ViewerView()
	{
		// Must come first, because PreviewScrollViewer is only assigned here; subscribing to its
		// SizeChanged earlier would throw.
		InitializeComponent();

		ViewerViewModel? viewModel = null;
		try
		{
			viewModel = DependencyResolver.Instance.Resolve<ViewerViewModel>();
			DataContext = viewModel;
		}
		catch
		{
		}

		// The host window is only reachable once the view is in the visual tree.
		AttachedToVisualTree += (_, _) =>
		{
			if (viewModel != null)
			{
				viewModel.HostWindow = TopLevel.GetTopLevel(this) as Window;
			}
		};

		PreviewScrollViewer.SizeChanged += (_, e) =>
		{
			if (viewModel != null)
			{
				// ImageMargin is taken off each side: an 800×600 scroller gives 752×552. Any side
				// under 48 clamps to 0.
				viewModel.ViewportSize = new Size(Math.Max(0, e.NewSize.Width - 2 * ImageMargin),
					Math.Max(0, e.NewSize.Height - 2 * ImageMargin));
			}
		};
	}

	/// <summary>
	/// Returns null when there is no running application or no match.
	/// </summary>
	private static object? Resource(string key) => Application.Current?.FindResource(key);

	/// <summary>
	/// Null resource key leaves the icon without data rather than throwing.
	/// </summary>
	private static StrokeIcon CreateIcon(string key)
	{
		var icon = new StrokeIcon();
		icon.SetValue(StrokeIcon.DataProperty, Resource(key));
		return icon;
	}

	private static Panel? CreateVariantsPanel() => TwoColumnItemsPanel.Build();

	private static Panel? CreateSkippedPanel() => StackedItemsPanel.Build();

	/// <summary>
	/// The item and scope are ignored, because the tile binds to the item through its data context.
	/// </summary>
	private static Control BuildVariantItem(VariantItem item, INameScope scope) => BuildVariantTile();

	/// <summary>
	/// One skipped picture: its name, with the full path as tooltip, and the reason below.
	/// </summary>
	private static Control BuildSkippedPictureItem(SkippedPictureItem item, INameScope scope)
	{
		var row = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };

		var name = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
		name.Bind(TextBlock.TextProperty, new Binding("Name"));
		name.Bind(ToolTip.TipProperty, new Binding("Path"));
		row.Children.Add(name);

		var reason = new TextBlock { Classes = { "caption" }, TextWrapping = TextWrapping.Wrap };
		reason.Bind(TextBlock.TextProperty, new Binding("Reason"));
		row.Children.Add(reason);

		return row;
	}

	/// <summary>
	/// Columns leaves column 1 empty as a 20-unit gap. The image takes the star width and the side
	/// panel a fixed 360.
	/// </summary>
	private void InitializeComponent()
	{
		var nameScope = new NameScope();

		PageScroller = new ScrollViewer
		{
			Name = "PageScroller",
			VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
			HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
		};
		nameScope.Register("PageScroller", PageScroller);
		Content = PageScroller;

		Columns = new Grid
		{
			Name = "Columns",
			ColumnDefinitions = new ColumnDefinitions("*,20,360"),
			RowDefinitions = new RowDefinitions("*")
		};
		nameScope.Register("Columns", Columns);
		PageScroller.Content = Columns;

		// Image area
		ImageContainer = new Border { Name = "ImageContainer", Classes = { "image-surface", "large" } };
		nameScope.Register("ImageContainer", ImageContainer);
		Grid.SetColumn(ImageContainer, 0);
		Columns.Children.Add(ImageContainer);

		var imageLayers = new Panel();
		ImageContainer.Child = imageLayers;

		PreviewScrollViewer = new ScrollViewer
		{
			Name = "PreviewScrollViewer",
			HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto
		};
		nameScope.Register("PreviewScrollViewer", PreviewScrollViewer);
		imageLayers.Children.Add(PreviewScrollViewer);

		var imageFrame = new Panel
		{
			Margin = new Thickness(ImageMargin),
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center
		};
		PreviewScrollViewer.Content = imageFrame;

		var imageShadow = new Border { Classes = { "image-shadow" } };
		imageShadow.Bind(Layoutable.WidthProperty, new Binding("DisplayWidth"));
		imageShadow.Bind(Layoutable.HeightProperty, new Binding("DisplayHeight"));
		imageShadow.Bind(Visual.IsVisibleProperty, new Binding("PreviewImage") { Converter = ObjectConverters.IsNotNull });
		imageFrame.Children.Add(imageShadow);

		PreviewImageControl = new Image { Name = "PreviewImageControl", Stretch = Stretch.Uniform };
		nameScope.Register("PreviewImageControl", PreviewImageControl);
		PreviewImageControl.Bind(Image.SourceProperty, new Binding("PreviewImage"));
		PreviewImageControl.Bind(Layoutable.WidthProperty, new Binding("DisplayWidth"));
		PreviewImageControl.Bind(Layoutable.HeightProperty, new Binding("DisplayHeight"));
		imageFrame.Children.Add(PreviewImageControl);

		// Image label
		var imageLabel = new Border
		{
			Classes = { "image-label" },
			HorizontalAlignment = HorizontalAlignment.Left,
			VerticalAlignment = VerticalAlignment.Top,
			Margin = new Thickness(16)
		};
		imageLabel.Bind(Visual.IsVisibleProperty, new Binding("HasImage"));
		imageLayers.Children.Add(imageLabel);

		var labelRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
		imageLabel.Child = labelRow;

		var labelTitle = new TextBlock { FontWeight = FontWeight.SemiBold };
		labelTitle.Bind(TextBlock.ForegroundProperty, labelTitle.GetResourceObservable("OnAccentBrush"));
		labelTitle.Bind(TextBlock.TextProperty, new Binding("ImageLabelTitle"));
		labelRow.Children.Add(labelTitle);

		var labelDetail = new TextBlock();
		labelDetail.Bind(TextBlock.ForegroundProperty, labelDetail.GetResourceObservable("OnImageHintBrush"));
		labelDetail.Bind(TextBlock.TextProperty, new Binding("ImageLabelDetail"));
		labelRow.Children.Add(labelDetail);

		// Zoom controls
		var zoomPanel = new Panel
		{
			HorizontalAlignment = HorizontalAlignment.Right,
			VerticalAlignment = VerticalAlignment.Bottom,
			Margin = new Thickness(16)
		};
		zoomPanel.Bind(Visual.IsVisibleProperty, new Binding("HasImage"));
		imageLayers.Children.Add(zoomPanel);

		zoomPanel.Children.Add(new Border { Classes = { "floating-pill" } });

		var zoomRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4), Spacing = 2 };
		zoomPanel.Children.Add(zoomRow);

		var zoomOutButton = new Button { Classes = { "icon" } };
		zoomOutButton.Bind(Button.CommandProperty, new Binding("ZoomOutCommand"));
		zoomOutButton.Bind(ToolTip.TipProperty, new Binding("Strings[ZoomOut]"));
		zoomOutButton.Bind(AutomationProperties.NameProperty, new Binding("Strings[ZoomOut]"));
		zoomOutButton.Content = CreateIcon("IconMinus");
		zoomRow.Children.Add(zoomOutButton);

		var zoomValue = new TextBlock { Classes = { "zoom-value" } };
		zoomValue.Bind(TextBlock.TextProperty, new Binding("ZoomText"));
		zoomRow.Children.Add(zoomValue);

		var zoomInButton = new Button { Classes = { "icon" } };
		zoomInButton.Bind(Button.CommandProperty, new Binding("ZoomInCommand"));
		zoomInButton.Bind(ToolTip.TipProperty, new Binding("Strings[ZoomIn]"));
		zoomInButton.Bind(AutomationProperties.NameProperty, new Binding("Strings[ZoomIn]"));
		zoomInButton.Content = CreateIcon("IconPlus");
		zoomRow.Children.Add(zoomInButton);

		zoomRow.Children.Add(new Border { Classes = { "divider-vertical" }, VerticalAlignment = VerticalAlignment.Center });

		var fitButton = new Button { Classes = { "pill-text" } };
		fitButton.Bind(ContentControl.ContentProperty, new Binding("Strings[Fit]"));
		fitButton.Bind(Button.CommandProperty, new Binding("FitCommand"));
		fitButton.Bind(ToolTip.TipProperty, new Binding("Strings[FitToWindow]"));
		zoomRow.Children.Add(fitButton);

		var actualSizeButton = new Button { Classes = { "pill-text" }, Content = "100 %" };
		actualSizeButton.Bind(Button.CommandProperty, new Binding("ActualSizeCommand"));
		actualSizeButton.Bind(ToolTip.TipProperty, new Binding("Strings[ActualSize]"));
		zoomRow.Children.Add(actualSizeButton);

		var fillButton = new Button { Classes = { "pill-text" } };
		fillButton.Bind(ContentControl.ContentProperty, new Binding("Strings[Fill]"));
		fillButton.Bind(Button.CommandProperty, new Binding("FillCommand"));
		fillButton.Bind(ToolTip.TipProperty, new Binding("Strings[FillWindow]"));
		zoomRow.Children.Add(fillButton);

		// Empty state
		var emptyState = new StackPanel
		{
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			Spacing = 10,
			Margin = new Thickness(ImageMargin)
		};
		emptyState.Bind(Visual.IsVisibleProperty, new Binding("!HasImage"));
		imageLayers.Children.Add(emptyState);

		var emptyIcon = CreateIcon("IconMosaic");
		emptyIcon.Width = 36;
		emptyIcon.Height = 36;
		emptyIcon.Bind(StrokeIcon.ForegroundProperty, emptyIcon.GetResourceObservable("OnImageHintBrush"));
		emptyState.Children.Add(emptyIcon);

		var emptyHint = new TextBlock
		{
			Classes = { "on-image" },
			TextAlignment = TextAlignment.Center,
			TextWrapping = TextWrapping.Wrap
		};
		emptyHint.Bind(TextBlock.TextProperty, new Binding("Strings[NoImageHint]"));
		emptyState.Children.Add(emptyHint);

		var openProjectButton = new Button
		{
			Classes = { "secondary" },
			HorizontalAlignment = HorizontalAlignment.Center,
			Margin = new Thickness(0, 6, 0, 0)
		};
		openProjectButton.Bind(Button.CommandProperty, new Binding("OpenProjectCommand"));
		openProjectButton.Bind(ToolTip.TipProperty, new Binding("Strings[ChooseFolder]"));
		emptyState.Children.Add(openProjectButton);

		var openProjectRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
		openProjectButton.Content = openProjectRow;
		openProjectRow.Children.Add(CreateIcon("IconFolder"));
		var openProjectText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
		openProjectText.Bind(TextBlock.TextProperty, new Binding("Strings[OpenProject]"));
		openProjectRow.Children.Add(openProjectText);

		// Loading overlay
		var loadingOverlay = new Border { Classes = { "loading-overlay" } };
		loadingOverlay.Bind(Visual.IsVisibleProperty, new Binding("IsBusy"));
		imageLayers.Children.Add(loadingOverlay);

		var loadingContent = new StackPanel
		{
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			Spacing = 10,
			Width = 320
		};
		loadingOverlay.Child = loadingContent;

		var statusText = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center };
		statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
		loadingContent.Children.Add(statusText);

		var progressBar = new ProgressBar { Minimum = 0, Height = 20 };
		progressBar.Bind(RangeBase.MaximumProperty, new Binding("ProgressMaximum"));
		progressBar.Bind(ProgressBar.IsIndeterminateProperty, new Binding("IsProgressIndeterminate"));
		progressBar.Bind(RangeBase.ValueProperty, new Binding("ProgressValue"));
		loadingContent.Children.Add(progressBar);

		// Side panel
		SidePanel = new Border { Name = "SidePanel", Classes = { "card" }, Padding = new Thickness(0) };
		nameScope.Register("SidePanel", SidePanel);
		Grid.SetColumn(SidePanel, 2);
		Columns.Children.Add(SidePanel);

		var sideDock = new DockPanel();
		SidePanel.Child = sideDock;

		var actionBar = new Border { Classes = { "action-bar" } };
		DockPanel.SetDock(actionBar, Dock.Bottom);
		sideDock.Children.Add(actionBar);

		var actions = new StackPanel { Spacing = 8 };
		actionBar.Child = actions;

		var generateButton = new Button { Classes = { "primary", "large", "tall" } };
		generateButton.Bind(Button.CommandProperty, new Binding("GenerateCommand"));
		generateButton.Bind(Visual.IsVisibleProperty, new Binding("ShowGenerate"));
		generateButton.Bind(InputElement.IsEnabledProperty, new Binding("HasImage"));
		actions.Children.Add(generateButton);

		var generateRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
		generateButton.Content = generateRow;
		var generateIcon = CreateIcon("IconFrame");
		generateIcon.VerticalAlignment = VerticalAlignment.Center;
		generateRow.Children.Add(generateIcon);

		var generateTexts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
		generateRow.Children.Add(generateTexts);
		var generateTitle = new TextBlock { Classes = { "button-title" } };
		generateTitle.Bind(TextBlock.TextProperty, new Binding("Strings[Generate]"));
		generateTexts.Children.Add(generateTitle);
		var generateDetail = new TextBlock { Classes = { "button-detail" } };
		generateDetail.Bind(TextBlock.TextProperty, new Binding("GenerateDetail"));
		generateDetail.Bind(Visual.IsVisibleProperty, new Binding("HasGenerateDetail"));
		generateTexts.Children.Add(generateDetail);

		var saveButton = new Button { Classes = { "large" } };
		saveButton.BindClass("primary", new Binding("IsGenerated"), null);
		saveButton.BindClass("secondary", new Binding("ShowGenerate"), null);
		saveButton.Bind(Button.CommandProperty, new Binding("SaveCommand"));
		saveButton.Bind(InputElement.IsEnabledProperty, new Binding("HasImage"));
		actions.Children.Add(saveButton);

		var saveGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 10 };
		saveButton.Content = saveGrid;
		var saveIcon = CreateIcon("IconSave");
		saveIcon.VerticalAlignment = VerticalAlignment.Center;
		saveGrid.Children.Add(saveIcon);

		var saveText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
		Grid.SetColumn(saveText, 1);
		saveText.Bind(TextBlock.TextProperty, new Binding("Strings[Save]"));
		saveGrid.Children.Add(saveText);

		var priceTag = new Border { Classes = { "price-tag" } };
		Grid.SetColumn(priceTag, 2);
		priceTag.BindClass("on-primary", new Binding("IsGenerated"), null);
		priceTag.Bind(Visual.IsVisibleProperty, new Binding("ShowPrice"));
		saveGrid.Children.Add(priceTag);
		var priceText = new TextBlock();
		priceText.Bind(TextBlock.TextProperty, new Binding("PriceText"));
		priceTag.Child = priceText;

		var purchaseArea = new StackPanel { Spacing = 2 };
		purchaseArea.Bind(Visual.IsVisibleProperty, new Binding("IsGenerated"));
		actions.Children.Add(purchaseArea);

		var purchaseNote = new TextBlock { Classes = { "purchase-note" }, TextAlignment = TextAlignment.Center };
		purchaseNote.Bind(TextBlock.TextProperty, new Binding("PurchaseNote"));
		purchaseArea.Children.Add(purchaseNote);

		var purchaseButton = new Button
		{
			Classes = { "link" },
			FontSize = 12,
			HorizontalAlignment = HorizontalAlignment.Center
		};
		purchaseButton.Bind(ContentControl.ContentProperty, new Binding("Strings[Purchase]"));
		purchaseButton.Bind(Button.CommandProperty, new Binding("PurchaseCommand"));
		purchaseArea.Children.Add(purchaseButton);

		PanelScroller = new ScrollViewer { Name = "PanelScroller", HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
		nameScope.Register("PanelScroller", PanelScroller);
		sideDock.Children.Add(PanelScroller);

		var panelContent = new StackPanel { Margin = new Thickness(20), Spacing = 16 };
		PanelScroller.Content = panelContent;

		// Variants
		var variantsHeader = new StackPanel { Spacing = 4 };
		panelContent.Children.Add(variantsHeader);
		var variantsTitle = new TextBlock { Classes = { "title" } };
		variantsTitle.Bind(TextBlock.TextProperty, new Binding("Strings[Variants]"));
		variantsHeader.Children.Add(variantsTitle);
		var variantsHint = new TextBlock { Classes = { "hint" } };
		variantsHint.Bind(TextBlock.TextProperty, new Binding("Strings[VariantsHint]"));
		variantsHeader.Children.Add(variantsHint);

		var variantsList = new ListBox { Classes = { "variants" }, SelectionMode = SelectionMode.Single };
		variantsList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Variants"));
		variantsList.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedVariant"));
		variantsList.ItemsPanel = new FuncTemplate<Panel?>(CreateVariantsPanel);
		variantsList.ItemTemplate = new FuncDataTemplate<VariantItem>(BuildVariantItem);
		panelContent.Children.Add(variantsList);

		// Skipped pictures
		var skippedExpander = new Expander();
		skippedExpander.SetValue(StyledElement.ThemeProperty, Resource("WarningExpanderTheme"));
		skippedExpander.Bind(Visual.IsVisibleProperty, new Binding("HasSkippedPictures"));
		skippedExpander.Bind(Expander.IsExpandedProperty, new Binding("IsSkippedExpanded"));
		skippedExpander.Bind(AutomationProperties.NameProperty, new Binding("SkippedTitle"));
		panelContent.Children.Add(skippedExpander);

		var skippedHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 10 };
		skippedExpander.Header = skippedHeader;
		var warningIcon = new StrokeIcon { VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 1, 0, 0) };
		warningIcon.SetValue(StrokeIcon.DataProperty, Resource("IconAlertTriangle"));
		skippedHeader.Children.Add(warningIcon);

		var warningTexts = new StackPanel { Spacing = 2 };
		Grid.SetColumn(warningTexts, 1);
		skippedHeader.Children.Add(warningTexts);
		var warningTitle = new TextBlock { Classes = { "warning-title" } };
		warningTitle.Bind(TextBlock.TextProperty, new Binding("SkippedTitle"));
		warningTexts.Children.Add(warningTitle);
		var warningText = new TextBlock { Classes = { "warning-text" } };
		warningText.Bind(TextBlock.TextProperty, new Binding("SkippedText"));
		warningTexts.Children.Add(warningText);

		var skippedContent = new StackPanel { Spacing = 8 };
		skippedExpander.Content = skippedContent;

		var skippedScroller = new ScrollViewer { MaxHeight = 352, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
		skippedContent.Children.Add(skippedScroller);

		SkippedList = new ItemsControl { Name = "SkippedList" };
		nameScope.Register("SkippedList", SkippedList);
		SkippedList.Bind(ItemsControl.ItemsSourceProperty, new Binding("SkippedPictures"));
		SkippedList.ItemsPanel = new FuncTemplate<Panel?>(CreateSkippedPanel);
		SkippedList.ItemTemplate = new FuncDataTemplate<SkippedPictureItem>(BuildSkippedPictureItem);
		skippedScroller.Content = SkippedList;

		var copySkippedButton = new Button { Classes = { "secondary" }, HorizontalAlignment = HorizontalAlignment.Left };
		copySkippedButton.Bind(Button.CommandProperty, new Binding("CopySkippedCommand"));
		skippedContent.Children.Add(copySkippedButton);
		var copySkippedRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
		copySkippedButton.Content = copySkippedRow;
		copySkippedRow.Children.Add(CreateIcon("IconCopy"));
		var copySkippedText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
		copySkippedText.Bind(TextBlock.TextProperty, new Binding("Strings[CopyList]"));
		copySkippedRow.Children.Add(copySkippedText);

		// Settings
		var settings = new StackPanel { Spacing = 16 };
		settings.Bind(Visual.IsVisibleProperty, new Binding("HasImage"));
		panelContent.Children.Add(settings);

		settings.Children.Add(new Border { Classes = { "divider" } });

		var settingsHeading = new TextBlock { Classes = { "section-heading" } };
		settingsHeading.Bind(TextBlock.TextProperty, new Binding("Strings[Settings]"));
		settings.Children.Add(settingsHeading);

		var tileSizeGroup = new StackPanel { Spacing = 4 };
		settings.Children.Add(tileSizeGroup);

		var tileSizeHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
		tileSizeGroup.Children.Add(tileSizeHeader);
		var tileSizeLabel = new TextBlock();
		tileSizeLabel.Bind(TextBlock.TextProperty, new Binding("TileSizeLabel"));
		tileSizeHeader.Children.Add(tileSizeLabel);
		var tileSizeValue = new TextBlock { Classes = { "slider-value" } };
		Grid.SetColumn(tileSizeValue, 1);
		tileSizeValue.Bind(TextBlock.TextProperty, new Binding("TileSizeText"));
		tileSizeHeader.Children.Add(tileSizeValue);

		var tileSizeSlider = new Slider { Classes = { "brand" }, TickFrequency = 1, IsSnapToTickEnabled = true };
		tileSizeSlider.Bind(RangeBase.MinimumProperty, new Binding("TileSizeMinimum"));
		tileSizeSlider.Bind(RangeBase.MaximumProperty, new Binding("TileSizeMaximum"));
		tileSizeSlider.Bind(RangeBase.ValueProperty, new Binding("TileSize"));
		tileSizeSlider.Bind(InputElement.IsEnabledProperty, new Binding("CanChangeTileSize"));
		tileSizeSlider.Bind(AutomationProperties.NameProperty, new Binding("TileSizeLabel"));
		tileSizeGroup.Children.Add(tileSizeSlider);

		var tileSizeRange = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
		tileSizeGroup.Children.Add(tileSizeRange);
		var tileSizeMinimumText = new TextBlock { Classes = { "caption" } };
		tileSizeMinimumText.Bind(TextBlock.TextProperty, new Binding("TileSizeMinimumText"));
		tileSizeRange.Children.Add(tileSizeMinimumText);
		var tileSizeMaximumText = new TextBlock { Classes = { "caption" } };
		Grid.SetColumn(tileSizeMaximumText, 1);
		tileSizeMaximumText.Bind(TextBlock.TextProperty, new Binding("TileSizeMaximumText"));
		tileSizeRange.Children.Add(tileSizeMaximumText);

		var reuseGroup = new StackPanel { Spacing = 4 };
		settings.Children.Add(reuseGroup);

		var reuseHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
		reuseGroup.Children.Add(reuseHeader);
		var reuseLabel = new TextBlock { TextWrapping = TextWrapping.Wrap };
		reuseLabel.Bind(TextBlock.TextProperty, new Binding("Strings[Reuse]"));
		reuseHeader.Children.Add(reuseLabel);
		var reuseValue = new TextBlock { Classes = { "slider-value" } };
		Grid.SetColumn(reuseValue, 1);
		reuseValue.Bind(TextBlock.TextProperty, new Binding("ReuseText"));
		reuseHeader.Children.Add(reuseValue);

		var reuseSlider = new Slider { Classes = { "brand" }, TickFrequency = 1, IsSnapToTickEnabled = true };
		reuseSlider.Bind(RangeBase.MinimumProperty, new Binding("ReuseMinimum"));
		reuseSlider.Bind(RangeBase.MaximumProperty, new Binding("ReuseMaximum"));
		reuseSlider.Bind(RangeBase.ValueProperty, new Binding("Reuse"));
		reuseSlider.Bind(InputElement.IsEnabledProperty, new Binding("CanChangeReuse"));
		reuseSlider.Bind(AutomationProperties.NameProperty, new Binding("Strings[Reuse]"));
		reuseGroup.Children.Add(reuseSlider);

		var reuseHint = new TextBlock { Classes = { "caption" }, TextWrapping = TextWrapping.Wrap };
		reuseHint.Bind(TextBlock.TextProperty, new Binding("Strings[ReuseHint]"));
		reuseGroup.Children.Add(reuseHint);

		NameScope.SetNameScope(this, nameScope);
		nameScope.Complete();
	}
}
