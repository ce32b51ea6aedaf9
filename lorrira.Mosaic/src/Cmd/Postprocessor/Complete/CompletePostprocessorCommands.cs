/*
 * Defines the command-line options of the complete postprocessor and turns the parsed values into
 * a CompleteRenderConfig. SetupParser must run first, because it creates every argument object
 * that the property getters dereference. After parsing, each property returns the parsed value or
 * a fallback equal to that argument's DefaultValue. AssignTo, or GetCompleteRenderConfig which
 * wraps it, then copies the values into the config, derives the on/off switches from the widths
 * and converts the color and alpha strings.
 */
using System.Reflection;
using lorrira.Mosaic.Postprocessor.Complete;
using lorrira.Utils.CommandLine;
using lorrira.Utils.CommandLine.Parser;
using lorrira.Utils.CommandLine.Parser.Arguments;
using lorrira.Utils.CommandLine.Parser.Exceptions;
using lorrira.Utils.Localization;
using SkiaSharp;

namespace lorrira.Mosaic.Cmd.Postprocessor.Complete
{
	public class CompletePostprocessorCommands : BaseCommands
	{
		private ValueArgument<string> alphaIncrement;

		private BoundedValueArgument<int> blend;

		private ValueArgument<string> borderColor;

		private BoundedValueArgument<int> borderWidth;

		private FileArgument input;

		private ValueArgument<string> output;

		private BoundedValueArgument<double> scale;

		private ValueArgument<string> shadowAlphaIncrement;

		private BoundedValueArgument<int> shadowWidth;

		/// <summary>
		/// Kept as text and converted by ParseCmdInt in AssignTo. Each fallback in these getters
		/// repeats the DefaultValue set in SetupParser, so the two have to change together.
		/// </summary>
		public string AlphaChannelIncrementationStr
		{
			get
			{
				if (alphaIncrement.Parsed)
				{
					return alphaIncrement.Value;
				}
				return "0";
			}
		}

		public int BlendPercent
		{
			get
			{
				if (blend.Parsed)
				{
					return blend.Value;
				}
				return 0;
			}
		}

		public string FrameColor
		{
			get
			{
				if (borderColor.Parsed)
				{
					return borderColor.Value;
				}
				return "White";
			}
		}

		public int FrameWidth
		{
			get
			{
				if (borderWidth.Parsed)
				{
					return borderWidth.Value;
				}
				return 0;
			}
		}

		/// <summary>
		/// Null when not given, since the input argument is optional.
		/// </summary>
		public FileInfo InputName
		{
			get
			{
				if (input.Parsed)
				{
					return input.Value;
				}
				return null;
			}
		}

		public string ObjectName => "CommandLine.Arguments.Postprocessor.Complete";

		public string OutputName
		{
			get
			{
				if (output.Parsed)
				{
					return output.Value;
				}
				return null;
			}
		}

		public double OutputScaling
		{
			get
			{
				if (scale.Parsed)
				{
					return scale.Value;
				}
				return 1.0;
			}
		}

		public string ShadowIncAlphaStr
		{
			get
			{
				if (shadowAlphaIncrement.Parsed)
				{
					return shadowAlphaIncrement.Value;
				}
				return "-100";
			}
		}

		public int ShadowWidth
		{
			get
			{
				if (shadowWidth.Parsed)
				{
					return shadowWidth.Value;
				}
				return 0;
			}
		}

		public void AssignTo(CompleteRenderConfig config)
		{
			config.OutputName = OutputName;
			config.OutputScaling = OutputScaling;
			// A width of 0, the default, turns the frame off, and any positive width turns it on.
			config.AddFrame = FrameWidth > 0;
			config.FrameWidth = FrameWidth;
			// The color string is tried three ways: as a hex color such as "#FF0000" via
			// SKColor.Parse, then as a decimal integer taken as an ARGB value, then as a
			// case-insensitive name of a static SKColors field. A localized format error reaches
			// the caller only when all three fail.
			try
			{
				config.FrameColor = SKColor.Parse(FrameColor);
			}
			catch(Exception)
			{
				try
				{
					// The int is reinterpreted as unsigned ARGB, so "-16777216" gives 0xFF000000,
					// which is opaque black.
					config.FrameColor = new SKColor((uint)int.Parse(FrameColor));
				}
				catch(Exception)
				{
					// Matches names such as "white" or the default "White" to SKColors.White. A
					// null string skips the lookup and leads to the error below.
					FieldInfo namedColor = FrameColor != null
						? typeof(SKColors).GetField(FrameColor, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase)
						: null;
					if (namedColor == null)
					{
						throw new CommandLineFormatException(LocalizationService.Instance.GetString(ObjectName, "colorParseError", FrameColor));
					}
					config.FrameColor = (SKColor)namedColor.GetValue(null);
				}
			}
			// The alpha strings may arrive quoted, as in "'-100'"; ParseCmdInt strips the quotes,
			// and its result is narrowed to short.
			config.AlphaChannelIncTile = (short)ParseCmdInt(AlphaChannelIncrementationStr);
			config.ShadowIncAlpha = (short)ParseCmdInt(ShadowIncAlphaStr);
			config.ShadowWidth = ShadowWidth;
			// As with the frame, a shadow width of 0 leaves the shadow off.
			config.AddShadow = ShadowWidth > 0;
			config.BlendPercentOriginal = BlendPercent;
		}

		/// <summary>
		/// 从命令行参数构造 <see cref="CompleteRenderConfig"/> 对象。
		/// </summary>
		public CompleteRenderConfig GetCompleteRenderConfig()
		{
			CompleteRenderConfig config = new CompleteRenderConfig();
			AssignTo(config);
			return config;
		}

		/// <summary>
		/// Nothing else in this class is usable until this has run and the parser has parsed the
		/// command line. The bounds set here are blend 0 to 100 percent, both widths 0 to 1000, and
		/// scale 1E-05 to 10000.
		/// </summary>
		public override void SetupParser(CmdParser parser)
		{
			alphaIncrement = new ValueArgument<string>('a', "alpha-increment")
			{
				Optional = true,
				DefaultValue = "0",
				Description = LocalizationService.Instance.GetString(ObjectName, "alphaIncrement")
			};
			blend = new BoundedValueArgument<int>('e', "blend")
			{
				Optional = true,
				DefaultValue = 0,
				MinValue = 0,
				MaxValue = 100,
				Description = LocalizationService.Instance.GetString(ObjectName, "blend")
			};
			borderColor = new ValueArgument<string>('c', "border-color")
			{
				Optional = true,
				DefaultValue = "White",
				Description = LocalizationService.Instance.GetString(ObjectName, "borderColor")
			};
			borderWidth = new BoundedValueArgument<int>('b', "border-width")
			{
				Optional = true,
				MinValue = 0,
				MaxValue = 1000,
				DefaultValue = 0,
				Description = LocalizationService.Instance.GetString(ObjectName, "borderWidth")
			};
			input = new FileArgument('i', "input")
			{
				Optional = true,
				FileMustExist = true,
				Description = LocalizationService.Instance.GetString(ObjectName, "input")
			};
			output = new ValueArgument<string>('o', "output")
			{
				Optional = false,
				Description = LocalizationService.Instance.GetString(ObjectName, "output")
			};
			scale = new BoundedValueArgument<double>('l', "scale")
			{
				Optional = true,
				MinValue = 1E-05,
				MaxValue = 10000.0,
				DefaultValue = 1.0,
				Description = LocalizationService.Instance.GetString(ObjectName, "scale")
			};
			shadowAlphaIncrement = new ValueArgument<string>('n', "shadow-alpha-increment")
			{
				Optional = true,
				DefaultValue = "-100",
				Description = LocalizationService.Instance.GetString(ObjectName, "shadowAlphaIncrement")
			};
			shadowWidth = new BoundedValueArgument<int>('s', "shadow-width")
			{
				Optional = true,
				MinValue = 0,
				MaxValue = 1000,
				DefaultValue = 0,
				Description = LocalizationService.Instance.GetString(ObjectName, "shadowWidth")
			};
			parser.Arguments.Add(input);
			parser.Arguments.Add(output);
			parser.Arguments.Add(blend);
			parser.Arguments.Add(alphaIncrement);
			parser.Arguments.Add(borderWidth);
			parser.Arguments.Add(borderColor);
			parser.Arguments.Add(shadowWidth);
			parser.Arguments.Add(shadowAlphaIncrement);
			parser.Arguments.Add(scale);
			base.SetupParser(parser);
		}

		/// <summary>
		/// Trims backslashes, single and double quotes and spaces from the ends only, so "\"42\""
		/// gives 42 while "4 2" still fails. Any parse failure becomes a CommandLineException that
		/// shows the trimmed text.
		/// </summary>
		private int ParseCmdInt(string value)
		{
			string val = value.Trim('\\', '\'', '"', ' ');
			try
			{
				return int.Parse(val);
			}
			catch(Exception)
			{
				throw new CommandLineException($"Could not parse '{val}' to a numeric value");
			}
		}
	}
}
