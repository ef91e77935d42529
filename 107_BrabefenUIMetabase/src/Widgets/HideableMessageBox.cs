/*
 * Shows a modal message dialog that the user can choose to suppress, remembering that choice in an
 * application-scoped configuration variable keyed by the message GUID. Every shorter overload
 * fills in defaults and forwards to the eight-parameter Show. When a stored value matches the
 * requested hidden action, Show returns a result without displaying anything. Otherwise it shows
 * HideableMessageBoxForm and, if the hide option was ticked, stores either the marker "DEFAULT" or
 * the name of the pressed result.
 */
using System;
using System.Windows.Forms;
 using Brabefen.Core;
    namespace Brabefen.UI.Metabase.Widgets
{ 
	public class HideableMessageBox
	{
		/// <summary>
		/// Omitted arguments become a null owner, an empty caption, OK only, the DefaultButton
		/// hidden action, no icon and Button1 as the default.
		/// </summary>
		public static DialogResult Show(Guid messageId, string text)
		{
			return HideableMessageBox.Show(messageId, null, text, string.Empty, MessageBoxButtons.OK, HideableMessageBoxHiddenResult.DefaultButton, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
		}

		public static DialogResult Show(Guid messageId, IWin32Window owner, string text)
		{
			return HideableMessageBox.Show(messageId, owner, text, string.Empty, MessageBoxButtons.OK, HideableMessageBoxHiddenResult.DefaultButton, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
		}

		public static DialogResult Show(Guid messageId, string text, string caption)
		{
			return HideableMessageBox.Show(messageId, null, text, caption, MessageBoxButtons.OK, HideableMessageBoxHiddenResult.DefaultButton, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
		}

		public static DialogResult Show(Guid messageId, IWin32Window owner, string text, string caption)
		{
			return HideableMessageBox.Show(messageId, owner, text, caption, MessageBoxButtons.OK, HideableMessageBoxHiddenResult.DefaultButton, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
		}

		public static DialogResult Show(Guid messageId, string text, string caption, MessageBoxButtons buttons, HideableMessageBoxHiddenResult hiddenAction)
		{
			return HideableMessageBox.Show(messageId, null, text, caption, buttons, hiddenAction, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
		}

		public static DialogResult Show(Guid messageId, IWin32Window owner, string text, string caption, MessageBoxButtons buttons, HideableMessageBoxHiddenResult hiddenAction)
		{
			return HideableMessageBox.Show(messageId, owner, text, caption, buttons, hiddenAction, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
		}

		public static DialogResult Show(Guid messageId, string text, string caption, MessageBoxButtons buttons, HideableMessageBoxHiddenResult hiddenAction, MessageBoxIcon icon)
		{
			return HideableMessageBox.Show(messageId, null, text, caption, buttons, hiddenAction, icon, MessageBoxDefaultButton.Button1);
		}

		public static DialogResult Show(Guid messageId, IWin32Window owner, string text, string caption, MessageBoxButtons buttons, HideableMessageBoxHiddenResult hiddenAction, MessageBoxIcon icon)
		{
			return HideableMessageBox.Show(messageId, owner, text, caption, buttons, hiddenAction, icon, MessageBoxDefaultButton.Button1);
		}

		public static DialogResult Show(Guid messageId, string text, string caption, MessageBoxButtons buttons, HideableMessageBoxHiddenResult hiddenAction, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
		{
			return HideableMessageBox.Show(messageId, null, text, caption, buttons, hiddenAction, icon, defaultButton);
		}

		public static DialogResult Show(Guid messageId, IWin32Window owner, string text, string caption, MessageBoxButtons buttons, HideableMessageBoxHiddenResult hiddenAction, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
		{
			// The "D" format gives the hyphenated 36-character GUID form, so each message id gets
			// its own variable, such as "HideableMessageBoxValue" followed by that string.
			string variableName = "HideableMessageBoxValue" + messageId.ToString("D");
			// Every path that reaches the final return overwrites this value, either with a parsed
			// stored result or with the dialog's result.
			DialogResult dialogResult = DialogResult.Cancel;
			// Registers the variable at application scope with an empty default before it is read;
			// a null or empty value means the message has not been hidden.
			ConfigurationVariables.InitializeConfigurationVariable<string>(ResourceScope.Application, variableName, string.Empty);
			string configurationValue = ConfigurationVariables.GetConfigurationValue<string>(variableName);
			bool storedResultUsed;
			if (string.IsNullOrEmpty(configurationValue))
			{
				storedResultUsed = false;
			}
			else if (hiddenAction == HideableMessageBoxHiddenResult.DefaultButton && configurationValue == "DEFAULT")
			{
				// A stored "DEFAULT" counts only while the caller still requests DefaultButton;
				// the result is the button the dialog would preselect, e.g. YesNoCancel with
				// Button3 returns Cancel.
				switch (buttons)
				{
					case MessageBoxButtons.OK:
					{
						return DialogResult.OK;
					}
					case MessageBoxButtons.OKCancel:
					{
						switch (defaultButton)
						{
							case MessageBoxDefaultButton.Button1:
							{
								return DialogResult.OK;
							}
							case MessageBoxDefaultButton.Button2:
							{
								return DialogResult.Cancel;
							}
						}
						// A default button that this layout lacks, such as Button3 with OKCancel,
						// matches no inner case, so control breaks out and the dialog is shown.
						break;
					}
					case MessageBoxButtons.AbortRetryIgnore:
					{
						switch (defaultButton)
						{
							case MessageBoxDefaultButton.Button1:
							{
								return DialogResult.Abort;
							}
							case MessageBoxDefaultButton.Button2:
							{
								return DialogResult.Retry;
							}
							case MessageBoxDefaultButton.Button3:
							{
								return DialogResult.Ignore;
							}
						}
						break;
					}
					case MessageBoxButtons.YesNoCancel:
					{
						switch (defaultButton)
						{
							case MessageBoxDefaultButton.Button1:
							{
								return DialogResult.Yes;
							}
							case MessageBoxDefaultButton.Button2:
							{
								return DialogResult.No;
							}
							case MessageBoxDefaultButton.Button3:
							{
								return DialogResult.Cancel;
							}
						}
						break;
					}
					case MessageBoxButtons.YesNo:
					{
						switch (defaultButton)
						{
							case MessageBoxDefaultButton.Button1:
							{
								return DialogResult.Yes;
							}
							case MessageBoxDefaultButton.Button2:
							{
								return DialogResult.No;
							}
						}
						break;
					}
					case MessageBoxButtons.RetryCancel:
					{
						switch (defaultButton)
						{
							case MessageBoxDefaultButton.Button1:
							{
								return DialogResult.Retry;
							}
							case MessageBoxDefaultButton.Button2:
							{
								return DialogResult.Cancel;
							}
						}
						break;
					}
				}
				// Reached only when no case above returned, so the stored marker is ignored and
				// the dialog appears.
				storedResultUsed = false;
			}
			else if (hiddenAction == HideableMessageBoxHiddenResult.LastPressedButton)
			{
				try
				{
					// The stored text is a result name written further down, e.g. "Yes" parses
					// back to DialogResult.Yes; text that does not parse, such as "DEFAULT",
					// throws and falls to the catch, and the dialog is shown.
					dialogResult = (DialogResult)Enum.Parse(typeof(DialogResult), configurationValue);
					storedResultUsed = true;
				}
				catch (Exception)
				{
					storedResultUsed = false;
				}
			}
			else
			{
				// Covers stored values that do not fit the requested action, e.g. "Yes" stored
				// earlier when DefaultButton is now requested.
				storedResultUsed = false;
			}
			if (!storedResultUsed)
			{
				HideableMessageBoxForm messageBoxForm = new HideableMessageBoxForm();
				messageBoxForm.SetButtons(buttons, defaultButton);
				messageBoxForm.SetIcon(icon);
				messageBoxForm.SetCaption(caption);
				messageBoxForm.SetText(text);
				// With an owner the modal dialog is shown for that window; otherwise the
				// parameterless ShowDialog is used.
				dialogResult = (owner != null ? messageBoxForm.ShowDialog(owner) : messageBoxForm.ShowDialog());
				// Nothing is stored unless the user ticked the hide option, and a hidden action
				// other than the two below stores nothing either.
				if (messageBoxForm.HideInFutureChecked)
				{
					switch (hiddenAction)
					{
						case HideableMessageBoxHiddenResult.DefaultButton:
						{
							ConfigurationVariables.SetConfigurationValue<string>(variableName, "DEFAULT");
							break;
						}
						case HideableMessageBoxHiddenResult.LastPressedButton:
						{
							ConfigurationVariables.SetConfigurationValue<string>(variableName, dialogResult.ToString());
							break;
						}
					}
				}
				// Forms shown with ShowDialog are not disposed when they close, so the form is
				// disposed explicitly.
				messageBoxForm.Dispose();
			}
			return dialogResult;
		}
    }
}
