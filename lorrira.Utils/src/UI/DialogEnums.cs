namespace lorrira.Utils.UI;

/// <summary>
/// Names of this enum are kept unrenamed, so code matching them by name keeps working.
/// </summary>
[ExcludeFromObfucation]
public enum IndependentMessageBoxIcon
{
	/// <summary>
	/// Several names share one value, so converting a value back to a name may yield any alias.
	/// </summary>
	None = 0,
	Error = 0x10,
	Hand = 0x10,
	Stop = 0x10,
	Question = 0x20,
	Exclamation = 0x30,
	Warning = 0x30,
	Information = 0x40,
	Asterisk = 0x40
}

/// <summary>
/// Values match the standard dialog result numbers, allowing a direct cast to the toolkit's own
/// result type.
/// </summary>
public enum IndependentDialogResult
{
	/// <summary>Nothing is returned from the dialog box. This means that the modal dialog continues running.</summary>
	None = 0,
	/// <summary>The dialog box return value is OK (usually sent from a button labeled OK).</summary>
	OK = 1,
	/// <summary>The dialog box return value is Cancel (usually sent from a button labeled Cancel).</summary>
	Cancel = 2,
	/// <summary>The dialog box return value is Abort (usually sent from a button labeled Abort).</summary>
	Abort = 3,
	/// <summary>The dialog box return value is Retry (usually sent from a button labeled Retry).</summary>
	Retry = 4,
	/// <summary>The dialog box return value is Ignore (usually sent from a button labeled Ignore).</summary>
	Ignore = 5,
	/// <summary>The dialog box return value is Yes (usually sent from a button labeled Yes).</summary>
	Yes = 6,
	/// <summary>The dialog box return value is No (usually sent from a button labeled No).</summary>
	No = 7
}

/// <summary>
/// Value 2 is not defined here, so a toolkit value of 2 has no name in this enum.
/// </summary>
public enum IndependentMessageBoxButtons
{
	OK = 0,
	OKCancel = 1,
	YesNoCancel = 3,
	YesNo = 4
}

public enum IndependentProgressBarStyle
{
	Blocks = 0,
	Continuous = 1,
	Marquee = 2
}
