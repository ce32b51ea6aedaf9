using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace lorrira.Utils.Progress.Win7;

/// <summary>
/// Members follow the vtable order of ITaskbarList through ITaskbarList4; COM calls by slot, so
/// reordering, inserting or removing any member calls the wrong native method.
/// </summary>
[ComImport]
[Guid("c43dc798-95d1-4bea-9030-bb99e2983a1a")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface ITaskbarList4
{
	// ITaskbarList

	[MethodImpl(MethodImplOptions.PreserveSig)]
	void HrInit();

	[MethodImpl(MethodImplOptions.PreserveSig)]
	void AddTab(IntPtr hwnd);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	void DeleteTab(IntPtr hwnd);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	void ActivateTab(IntPtr hwnd);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	void SetActiveAlt(IntPtr hwnd);

	// ITaskbarList2

	[MethodImpl(MethodImplOptions.PreserveSig)]
	void MarkFullscreenWindow(
		IntPtr hwnd,
		[MarshalAs(UnmanagedType.Bool)] bool fFullscreen
	);

	// ITaskbarList3

	[MethodImpl(MethodImplOptions.PreserveSig)]
	void SetProgressValue(IntPtr hwnd, UInt64 ullCompleted, UInt64 ullTotal);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	void SetProgressState(IntPtr hwnd, TaskbarProgressBarStatus tbpFlags);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	void RegisterTab(IntPtr hwndTab, IntPtr hwndMDI);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	void UnregisterTab(IntPtr hwndTab);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	void SetTabOrder(IntPtr hwndTab, IntPtr hwndInsertBefore);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	void SetTabActive(IntPtr hwndTab, IntPtr hwndInsertBefore, uint dwReserved);

	/// <summary>
	/// cButtons must equal the length of pButtons, since the native side reads that many entries
	/// from the marshalled array.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig)]
	HResult ThumbBarAddButtons(
		IntPtr hwnd,
		UInt32 cButtons,
		[MarshalAs(UnmanagedType.LPArray)] ThumbButton[] pButtons
	);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	HResult ThumbBarUpdateButtons(
		IntPtr hwnd,
		UInt32 cButtons,
		[MarshalAs(UnmanagedType.LPArray)] ThumbButton[] pButtons
	);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	void ThumbBarSetImageList(IntPtr hwnd, IntPtr himl);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	void SetOverlayIcon(
		IntPtr hwnd,
		IntPtr hIcon,
		[MarshalAs(UnmanagedType.LPWStr)] string pszDescription
	);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	void SetThumbnailTooltip(
		IntPtr hwnd,
		[MarshalAs(UnmanagedType.LPWStr)] string pszTip
	);

	/// <summary>
	/// prcClip is a raw pointer to a native rectangle, so the caller owns that memory and must keep
	/// it valid for the call.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig)]
	void SetThumbnailClip(IntPtr hwnd, IntPtr prcClip);

	// ITaskbarList4

	void SetTabProperties(IntPtr hwndTab, SetTabPropertiesOption stpFlags);
}

/// <summary>
/// Values are bit flags combined by the shell; keep them as powers of two.
/// </summary>
enum SetTabPropertiesOption
{
	None = 0,
	UseAppThumbnailAlways = 0x1,
	UseAppThumbnailWhenActive = 0x2,
	UseAppPeekAlways = 0x4,
	UseAppPeekWhenActive = 0x8
}

enum TaskbarActiveTabSetting
{
	UseMdiThumbnail = 0x1,
	UseMdiLivePreview = 0x2
}

/// <summary>
/// Values match the native progress flags and are passed through unchanged, so they must not be
/// renumbered.
/// </summary>
enum TaskbarProgressBarStatus
{
	NoProgress = 0,
	Indeterminate = 0x1,
	Normal = 0x2,
	Error = 0x4,
	Paused = 0x8
}

/// <summary>
/// Public copy of the internal status values with the same numbers, so a cast between the two keeps
/// the meaning.
/// </summary>
public enum TaskbarProgressBarState
{
	NoProgress = 0x0,
	Indeterminate = 0x1,
	Normal = 0x2,
	Error = 0x4,
	Paused = 0x8
}

/// <summary>
/// Layout must match the native button struct field for field; CharSet.Auto marshals Tip as UTF-16
/// on Windows.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
struct ThumbButton
{
	/// <summary>
	/// Specifies that the button has been clicked by the user.
	/// </summary>
	internal const Int32 Clicked = 0x1800;

	[MarshalAs(UnmanagedType.U4)]
	internal ThumbButtonMask Mask;
	internal UInt32 Id;
	internal UInt32 Bitmap;
	internal IntPtr Icon;
	/// <summary>
	/// The tooltip is a fixed inline buffer of 260 characters; longer text is cut to fit.
	/// </summary>
	[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] internal string Tip;
	[MarshalAs(UnmanagedType.U4)]
	internal ThumbButtonOptions Flags;
}

/// <summary>
/// Mask tells the shell which fields of ThumbButton to read; fields with no bit set are ignored.
/// </summary>
enum ThumbButtonMask
{
	Bitmap = 0x1,
	Icon = 0x2,
	Tooltip = 0x4,
	THB_FLAGS = 0x8
}

[Flags]
enum ThumbButtonOptions
{
	/// <summary>
	/// The button is enabled.
	/// </summary>
	Enabled = 0x00000000,
	/// <summary>
	/// The button is disabled.
	/// </summary>
	Disabled = 0x00000001,
	/// <summary>
	/// The taskbar button's flyout closes immediately upon selection.
	/// </summary>
	DismissOnClick = 0x00000002,
	/// <summary>
	/// Do not draw a button border, use only the image.
	/// </summary>
	NoBackground = 0x00000004,
	/// <summary>
	/// The button is not shown to the user.
	/// </summary>
	Hidden = 0x00000008,
	/// <summary>
	/// The toolbar is a non-interactive status display.
	/// The toolbar buttons with this flag do not receive keyboard focus.
	/// </summary>
	NonInteractive = 0x00000010
}
