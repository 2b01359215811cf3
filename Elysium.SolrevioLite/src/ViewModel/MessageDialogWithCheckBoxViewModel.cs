/*
 * Runs a modal message dialog with a check box and reports both the button pressed and the final
 * check-box state. ShowMessageBox builds the view model and shows it in a topmost
 * MessageDialogWithCheckBox window. The window closes when a button command stores its
 * DialogResult and raises RequestClose. The constructor makes visible only the buttons that match
 * the requested MessageBoxButtons set.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using Elysium.ApplicationBase;
using Elysium.ApplicationBase.Properties;
using Elysium.SolrevioLite.View;

namespace Elysium.SolrevioLite.ViewModel
{
	public sealed class MessageDialogWithCheckBoxViewModel : WorkspaceViewModel
	{
		private CommandViewModel _okCommandViewModel;
		private CommandViewModel _cancelCommandViewModel;
		private CommandViewModel _yesCommandViewModel;
		private CommandViewModel _noCommandViewModel;
		/// <summary>
		/// Stays at None, the enum's zero member, unless a button command ran, for example when the
		/// window is closed some other way.
		/// </summary>
		public DialogResult DialogResult { get; private set; }
		public Visibility OkCommandVisibility { get; set; } = Visibility.Collapsed;
		public Visibility CancelCommandVisibility { get; set; } = Visibility.Collapsed;
		public Visibility YesCommandVisibility { get; set; } = Visibility.Collapsed;
		public Visibility NoCommandVisibility { get; set; } = Visibility.Collapsed;
		public MessageDialogWithCheckBoxViewModel(string title, string dialogMessage, string checkboxMessage, bool isChecked, MessageBoxButtons buttons) : base()
		{
			this.DisplayName = title;
			this.DialogMessage = dialogMessage;
			this.CheckBoxMessage = checkboxMessage;
			this.IsChecked = isChecked;

			// Button sets not listed, such as AbortRetryIgnore, fall to the default and show only
			// OK.
			switch (buttons)
			{
				case MessageBoxButtons.OKCancel:
					OkCommandVisibility = Visibility.Visible;
					CancelCommandVisibility = Visibility.Visible;
					break;
				case MessageBoxButtons.YesNoCancel:
					YesCommandVisibility = Visibility.Visible;
					NoCommandVisibility = Visibility.Visible;
					CancelCommandVisibility = Visibility.Visible;
					break;
				case MessageBoxButtons.YesNo:
					YesCommandVisibility = Visibility.Visible;
					NoCommandVisibility = Visibility.Visible;
					break;
				case MessageBoxButtons.OK:
				default:
					OkCommandVisibility = Visibility.Visible;
					break;
			}
		}

		public static DialogResult ShowMessageBox(string title, string dialogMessage, string checkboxMessage, bool isCheckedInit, MessageBoxButtons buttons, out bool isChecked)
		{
			// The out parameter must be assigned before return; it is overwritten with the
			// dialog's state once the dialog closes.
			isChecked = isCheckedInit;
			MessageDialogWithCheckBoxViewModel content = new MessageDialogWithCheckBoxViewModel(title, dialogMessage, checkboxMessage, isCheckedInit, buttons);
			var window = new MessageDialogWithCheckBox() { DataContext = content, Topmost = true };
			// Closing is driven from the view model, so each button command ends by calling
			// OnRequestClose.
			content.RequestClose += (e, f) => window.Close();

			// The cancel command is passed in even when the Cancel button is hidden, and the
			// manager is disposed as soon as ShowDialog returns.
			using (new NgxConnector.CancelCommandManager(content.CancelCommandViewModel.Command))
			{
				window.ShowDialog();
			}

			// Read back only after ShowDialog returns, so this holds whatever the view wrote to
			// IsChecked while the dialog was open.
			isChecked = content.IsChecked;
			return content.DialogResult;
		}

		public String DialogMessage { get; set; }
		public String CheckBoxMessage { get; set; }
		public Boolean IsChecked { get; set; }
		public CommandViewModel OkCommandViewModel
		{
			get
			{
				// Each command is built on first access and reused. OK and Cancel take their
				// labels from the shared library resources, and Yes and No from this application's
				// resources.
				if (null == _okCommandViewModel)
				{
					_okCommandViewModel = new CommandViewModel(Resources.Ok, new RelayCommand(param =>
					{
						DialogResult = DialogResult.OK;
						OnRequestClose();
					}));
				}
				return _okCommandViewModel;
			}
		}
		public CommandViewModel CancelCommandViewModel
		{
			get
			{
				if (null == _cancelCommandViewModel)
				{
					_cancelCommandViewModel = new CommandViewModel(Resources.Cancel, new RelayCommand(param =>
					{
						DialogResult = DialogResult.Cancel;
						OnRequestClose();
					}));
				}
				return _cancelCommandViewModel;
			}
		}
		public CommandViewModel YesCommandViewModel
		{
			get
			{
				if (null == _yesCommandViewModel)
				{
					_yesCommandViewModel = new CommandViewModel(Elysium.SolrevioLite.Properties.Resources.Yes, new RelayCommand(param =>
					{
						DialogResult = DialogResult.Yes;
						OnRequestClose();
					}));
				}
				return _yesCommandViewModel;
			}
		}
		public CommandViewModel NoCommandViewModel
		{
			get
			{
				if (null == _noCommandViewModel)
				{
					_noCommandViewModel = new CommandViewModel(Elysium.SolrevioLite.Properties.Resources.No, new RelayCommand(param =>
					{
						DialogResult = DialogResult.No;
						OnRequestClose();
					}));
				}
				return _noCommandViewModel;
			}
		}
	}
}
