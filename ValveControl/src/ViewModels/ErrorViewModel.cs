/*
 * Holds the single error shown in the error panel: SetError fills the message and optional details
 * and marks content as present, while ClearError empties both and clears the flag. HasDetails is
 * derived from details, which is why the Details setter also raises it. The save command is meant
 * to act only while HasContent is true and writes the message, then a separator and the details
 * when there are any, to a text file the user picks.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using WpfTools.MVVM;

namespace ValveControl.ViewModels
{
    class ErrorViewModel : ViewModelBase
    {
        private string message;
        private string details;
        private bool hasContent;

        public string Message
        {
            get => message;
            set
            {
                message = value;
                OnChanged(nameof(Message));
            }
        }

        public string Details
        {
            get => details;
            set
            {
                details = value;
                OnChanged(nameof(Details));
                // HasDetails has no setter of its own, so its change is announced here.
                OnChanged(nameof(HasDetails));
            }
        }

        public bool HasDetails => !string.IsNullOrEmpty(details);

        public bool HasContent
        {
            get => hasContent;
            private set
            {
                hasContent = value;
                OnChanged(nameof(HasContent));
            }
        }

        public ICommand CmdSaveToFile { get; set; }

        public ErrorViewModel()
        {
            Message = string.Empty;
            Details = string.Empty;
            // Starting with empty strings keeps HasDetails false and the saved text empty until
            // SetError runs.
            HasContent = false;

            CmdSaveToFile = new ActionCommand(CmdSaveToFileExecute, CmdSaveToFileCanExecute);
        }

        private void CmdSaveToFileExecute(object obj)
        {
            var dialog = new SaveFileDialog {Title = "Select file to store error message", Filter = "Text files (*.txt)|*.txt"};

            if (dialog.ShowDialog() == true)
            {
                string content = Message;
                // For example, message A and details B give A, a blank line, the dashed separator,
                // a blank line, then B; with no details only A is written.
                if (HasDetails)
                {
                    content += Environment.NewLine + Environment.NewLine;
                    content += "-----------------------------------------";
                    content += Environment.NewLine + Environment.NewLine;
                    content += Details;
                }

                // WriteAllText overwrites an existing file, so picking one in the dialog replaces
                // its contents.
                File.WriteAllText(dialog.FileName, content);
            }
        }

        private bool CmdSaveToFileCanExecute(object arg)
        {
            return HasContent;
        }

        /// <summary>
        /// details defaults to empty, which leaves HasDetails false for errors without extra text.
        /// </summary>
        public void SetError(string message, string details = "")
        {
            Message = message;
            Details = details;
            HasContent = true;
        }

        public void ClearError()
        {
            Message = string.Empty;
            Details = string.Empty;
            HasContent = false;
        }
    }
}
