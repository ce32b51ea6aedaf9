/*
 * Declares the UI contracts an updater needs: a download dialog with progress, cancel and
 * lifecycle events, and a dialog announcing a newer version.
 */
using System;
using lorrira.Utils.UI;

namespace lorrira.Utils.Updates
{
	#region User Interface

	public interface IDownloadDialog
	{
		event EventHandler CancelClick;
		event EventHandler DialogClosing;
		event EventHandler DialogLoad;

		#region Properties

		bool CancelButtonEnabled { get; set; }
		IndependentProgressBarStyle ProgressBarStyle { get; set; }
		int ProgressBarValue { get; set; }

		#endregion

		#region Methods

		/// <summary>
		/// Both show methods take an IInvokeable owner rather than a concrete window type, keeping
		/// these contracts free of any UI toolkit.
		/// </summary>
		IndependentDialogResult ShowDownloadDialog(IInvokeable owner);
		void CloseDialog(IndependentDialogResult dialogResult);

		void DoEvents();

		#endregion

	}

	public interface IUpdateNotificationDialog
	{
		#region Properties

		bool RemindButtonVisible { get; set; }

		#endregion

		#region Methods

		/// <param name="owner">Either a Windows Form or the MainWindows</param>
		/// <param name="newVersion">Version 0.0.0.0 format</param>
		/// <param name="currentVersion">Version 0.0.0.0 format</param>
		IndependentDialogResult NotificateAboutNewVersion(IInvokeable owner, string newVersion, string currentVersion);

		#endregion
	}

	#endregion
}
