namespace lorrira.Utils.Progress.Win7;

/// <summary>
/// COM result code returned by the taskbar interface.
/// </summary>
internal enum HResult : int
{
	Ok = 0,
	False = 1
}
