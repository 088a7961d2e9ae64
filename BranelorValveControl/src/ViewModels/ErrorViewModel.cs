/*
 * Holds one error message with optional details for display and lets the user save them to a text
 * file. SetError fills both texts and enables saving through HasContent; ClearError empties
 * everything and disables saving.
 */
using System;
using System.IO;
using System.Windows.Input;
using Microsoft.Win32;
using WpfTools.MVVM;

namespace Branelor.ValveControl.ViewModels
{
    class ErrorViewModel : ViewModelBase
    {
        private string message;
        private string details;
        private bool hasContent;

        #region public properties
        public string Message { get => message; private set { message = value; OnChanged("Message"); } }
        /// <summary>
        /// Also announces HasDetails, since that getter is derived from the details field and has
        /// no setter of its own.
        /// </summary>
        public string Details { get => details; private set { details = value; OnChanged("Details"); OnChanged("HasDetails"); } }
        public bool HasDetails => !String.IsNullOrEmpty(details);
        public bool HasContent { get => hasContent; private set { hasContent = value; OnChanged("HasContent"); } }

        #region commands
        public ICommand CmdSaveToFile { get; set; }
        #endregion commands
        #endregion public properties

        #region constructors
        public ErrorViewModel()
        {
            Message = String.Empty;
            Details = String.Empty;
            HasContent = false;

            CmdSaveToFile = new ActionCommand(CmdSaveToFileExecute, CmdSaveToFileCanExecute);
        }

        private void CmdSaveToFileExecute(object obj)
        {
            var saveFileDialog = new SaveFileDialog();
            saveFileDialog.Title = "Select file to store error message";
            saveFileDialog.Filter = "Text files (*.txt)|*.txt";
            if (saveFileDialog.ShowDialog() == true)
            {
                // The saved text is the message alone, or the message, a dashed separator line and
                // the details, with a blank line between each block.
                var text = Message;
                if (HasDetails)
                {
                    text += Environment.NewLine + Environment.NewLine;
                    text += "-----------------------------------------";
                    text += Environment.NewLine + Environment.NewLine;
                    text += Details;
                }

                // WriteAllText replaces any existing file at the chosen path.
                File.WriteAllText(saveFileDialog.FileName, text);
            }
        }

        private bool CmdSaveToFileCanExecute(object arg)
        {
            // Saving stays disabled until SetError runs, and is enabled afterwards even if the
            // message is empty.
            return HasContent;
        }
        #endregion constructors

        /// <summary>
        /// Details defaults to empty, in which case a save writes only the message, without
        /// separator or details.
        /// </summary>
        public void SetError(string message, string details = "")
        {
            Message = message;
            Details = details;
            HasContent = true;
        }

        public void ClearError()
        {
            Message = String.Empty;
            Details = String.Empty;
            HasContent = false;
        }
    }
}
