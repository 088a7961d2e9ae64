using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using MahApps.Metro.Controls;
using MaterialDesignThemes.Wpf;
using Branelor.ValveControl.Models;
using Branelor.ValveControl.ViewModels;
using Branelor.Tools;
using Microsoft.Win32;
using Branelor.WebUpdate;
using Branelor.WebUpdate.Dialog;
using WpfTools.MVVM;
using ErrorEventArgs = Branelor.ValveControl.Models.ErrorEventArgs;

namespace ValveControl.ViewModels
{
    sealed class MainWindowViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Set to true by CheckForUpdate once a newer version is found; nothing in this class
        /// resets it.
        /// </summary>
        private bool hasSoftwareUpdate;
        private bool openAbout;
        private MainViewViewModel mainViewModel;

        public IUpdateView View { get; set; }

        public MainViewViewModel MainViewModel
        {
            get => mainViewModel;
            set
            {
                mainViewModel = value;
                OnChanged(nameof(MainViewModel));
            }
        }

        public ErrorViewModel ErrorViewModel { get; }
        /// <summary>
        /// Derived from ErrorViewModel, which does not notify this object, so OnError raises the
        /// change for HasError itself.
        /// </summary>
        public bool HasError => ErrorViewModel.HasContent;
        public bool HasSoftwareUpdate
        {
            get => hasSoftwareUpdate;
            set
            {
                hasSoftwareUpdate = value;
                OnChanged(nameof(HasSoftwareUpdate));
            }
        }

        public bool OpenAbout
        {
            get => openAbout;
            set
            {
                openAbout = value;
                OnChanged(nameof(OpenAbout));
            }
        }

        public string SoftwareName { get; set; }
        public string SoftwareVersion { get; set; }
        public string Company { get; set; }
        public string Copyright { get; set; }

        /// <summary>
        /// Every EnqueueMessage call goes through this queue; the constructor gives each message
        /// five seconds on screen, and Dispose releases it.
        /// </summary>
        public SnackbarMessageQueue MessageQueue { get; }
        public ICommand CmdOpenAbout { get; set; }
        public ICommand CmdOpenWebsite { get; set; }
        public ICommand CmdShowHelp { get; set; }
        public ICommand CmdCheckForUpdate { get; set; }


        public MainWindowViewModel()
        {
            ErrorViewModel = new ErrorViewModel();
            MessageQueue = new SnackbarMessageQueue(TimeSpan.FromSeconds(5));

            CmdOpenAbout = new ActionCommand(CmdOpenAboutExecute, CmdOpenAboutCanExecute);
            CmdOpenWebsite = new ActionCommand(CmdOpenWebsiteExecute, CmdOpenWebsiteCanExecute);
            CmdShowHelp = new ActionCommand(CmdShowHelpExecute, CmdShowHelpCanExecute);
            CmdCheckForUpdate = new ActionCommand(CmdCheckForUpdateExecute, CmdCheckForUpdateCanExecute);

            ReadOutSoftwareInfo();
        }

        private void CmdOpenWebsiteExecute(object obj)
        {
            string webSiteUrl = "https://www.valve-partner.example/product/485";
            try
            {
                string path = GetDefaultBrowserPath();
                // The URL is quoted so it reaches the browser as a single argument; failure to
                // find or start the browser is reported in the snackbar instead of thrown.
                Process.Start(path, $"\"{webSiteUrl}\"");
            }
            catch (Exception ex)
            {
                EnqueueMessage("Error opening web page: " + ex.Message);
            }
        }

        private bool CmdOpenWebsiteCanExecute(object arg)
        {
            return true;
        }

        private void CmdShowHelpExecute(object obj)
        {
            ShowHelp();
        }

        private bool CmdShowHelpCanExecute(object arg)
        {
            return true;
        }

        private void CmdCheckForUpdateExecute(object obj)
        {
            try
            {
                var settings = new WebUpdateSettings(Branelor.WebUpdate.SoftwareName.enSoftwareName.ValveControlSoftware)
                {
                    DialogStyle = WebUpdateSettings.enDialogStyle.DefaultUIControlledbyXML
                };

                // Unlike the startup check in CheckForUpdate, this path passes true and opens the
                // dialog itself via ShowDialogAndCheck, with completed downloads routed to
                // OnDownloadUpdateFinished.
                var update = new WebUpdate(settings, GetVersionString(), true);
                update.EvtDownloadFinished += OnDownloadUpdateFinished;
                update.ShowDialogAndCheck(null);
            }
            catch (Exception ex)
            {
                EnqueueMessage("Error checking for update: " + ex.Message);
            }
        }

        private bool CmdCheckForUpdateCanExecute(object arg)
        {
            return true;
        }

        private void CmdOpenAboutExecute(object obj)
        {
            // Flips OpenAbout, so the same command both opens and closes whatever is bound to it.
            OpenAbout = !OpenAbout;
        }

        private bool CmdOpenAboutCanExecute(object arg)
        {
            return true;
        }

        /// <summary>
        /// Tries the online manual first and falls back to a copy under the application folder;
        /// every failure path ends in a snackbar message rather than an exception.
        /// </summary>
        private async Task ShowHelp()
        {
            string helpFileUrl = @"http://download.device-maker.example/download_data/software/Valve-Control/Valve%20Control%20System_Manual.pdf";

            // Check if the help file exists
            ResultTuple fileExists = await Task.Run(() => CheckRemoteHelpExists(helpFileUrl));

            // The HEAD request ran on a pool thread so the UI thread was not blocked waiting for
            // the server; only a successful check leads to launching the browser.
            if (fileExists.IsOK())
            {
                try
                {
                    // Default browser
                    string path = GetDefaultBrowserPath();
                    Process.Start(path, $"\"{helpFileUrl}\"");
                    return;
                }
                catch (Exception)
                {
                    // Fall back to the local manual
                }
            }

            // If online help did not open also open local help (for event that internet is unavailable)
            EnqueueMessage("Error opening online manual!");

            // GetDirectoryName drops the trailing separator of BaseDirectory, so C:\App\ becomes
            // C:\App and the path continues with \Manual\ and the file name.
            string helpPath = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory) + @"\Manual\Multiwell-MEA-System_Manual.pdf";
            if (File.Exists(helpPath))
            {
                try
                {
                    // Open the local manual in the default browser
                    Process.Start(GetDefaultBrowserPath(), "\"file:///" + helpPath + "\"");
                }
                catch (Exception)
                {
                    // Default browser could not be started
                    EnqueueMessage("Error opening local manual!");
                }
            }
            else
            {
                // The full path is shown so the user can see where the manual was expected.
                EnqueueMessage("Help file at location " + helpPath + " not found!");
            }
        }

        /// <summary>
        /// With neverConsiderToBeDuplicate false the queue may drop a message identical to one it
        /// just showed; OnMessage passes true so repeated main-view messages all appear.
        /// </summary>
        internal void EnqueueMessage(string message, bool neverConsiderToBeDuplicate = false)
        {
            MessageQueue.Enqueue(message, neverConsiderToBeDuplicate);
        }

        /// <summary>
        /// Adds a button with the given label that runs the action; CheckForUpdate uses it for the
        /// SHOW button that reopens the update dialog.
        /// </summary>
        internal void EnqueueMessage(string message, string label, Action action)
        {
            MessageQueue.Enqueue(message, label, action);
        }

        /// <summary>
        /// Sends a HEAD request so only headers are fetched; any response that does not throw
        /// counts as present, while a WebException, which also covers error status codes such as
        /// 404, yields a fail tuple carrying its message.
        /// </summary>
        private ResultTuple CheckRemoteHelpExists(string url)
        {
            HttpWebResponse response = null;
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "HEAD";

            try
            {
                response = (HttpWebResponse)request.GetResponse();
                return ResultTuple.CreateOkTuple();
            }
            catch (WebException ex)
            {
                Console.WriteLine("Error getting online help: " + ex.Message);
                return ResultTuple.CreateFailTuple(ex.Message);
            }
            finally
            {
                // Releases the connection on success; after a failure response is still null and
                // nothing is closed.
                response?.Close();
            }
        }

        /// <summary>
        /// Resolves a browser executable in two steps: the machine-wide HTTP handler under
        /// HKEY_CLASSES_ROOT as a fallback, then the per-user choice under HKEY_CURRENT_USER, which
        /// wins when its ProgId and command can be read.
        /// </summary>
        private static string GetDefaultBrowserPath()
        {
            string defaultBrowser = "";
            string keyStartPath = @"HTTP\shell\open\command";

            // A value like "C:\Browser\b.exe" "%1" splits on the quote character into an empty
            // first element and the path, so index 1 is the unquoted executable path.
            using (var key = Registry.ClassesRoot.OpenSubKey(keyStartPath, false))
            {
                // Get default webbrowser
                defaultBrowser = ((string)key.GetValue(null, null)).Split('"')[1];
            }

            const string userChoice = @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice";

            using (var userChoiceKey = Registry.CurrentUser.OpenSubKey(userChoice))
            {
                // No per-user choice is recorded, so the machine-wide handler is used.
                if (userChoiceKey == null)
                {
                    return defaultBrowser;
                }

                // Get http handler
                string progId = userChoiceKey.GetValue("Progid").ToString();
                // The ProgId names a class key whose shell\open\command holds the launch command
                // for the chosen browser.
                string classesKeyPath = progId + @"\shell\open\command";

                using (var classesKey = Registry.ClassesRoot.OpenSubKey(classesKeyPath))
                {
                    if (classesKey == null)
                    {
                        return defaultBrowser;
                    }

                    try
                    {
                        // Ensure it only uses exe path
                        string path = classesKey.GetValue(null).ToString().ToLower().Replace("\"", "");

                        // After quotes are removed and the text lowercased, "C:\App\x.exe" --url
                        // "%1" becomes c:\app\x.exe --url %1, and cutting after the last .exe
                        // leaves c:\app\x.exe.
                        if (!path.EndsWith(".exe"))
                        {
                            path = path.Substring(0, path.LastIndexOf(".exe", StringComparison.Ordinal) + ".exe".Length);
                        }

                        return path;
                    }
                    catch
                    {
                        // Any failure while reading or trimming the per-user command falls back to
                        // the machine-wide browser.
                        return defaultBrowser;
                    }
                }
            }
        }


        /// <summary>
        /// Must be called after MainViewModel is set, or the error and message events are never
        /// subscribed; View is assigned before the check starts because CheckForUpdate calls it.
        /// </summary>
        public void Initialize(IUpdateView view)
        {
            if (MainViewModel != null)
            {
                MainViewModel.EvtError += OnError;
                MainViewModel.EvtMessage += OnMessage;
            }

            View = view;
            // The update check runs on a pool thread, which is why the view's update methods
            // marshal their work to the dispatcher.
            Task.Run(CheckForUpdate);
        }

        private void OnMessage(object sender, MessageEventArgs e)
        {
            // Messages carrying an action get a button; plain ones are forced through even when
            // identical to a recent message.
            if (e.HasAction)
            {
                EnqueueMessage(e.Message, e.ActionLabel, e.Action);
            }
            else
            {
                EnqueueMessage(e.Message, true);
            }
        }

        /// <summary>
        /// Only the latest error is kept, since SetError overwrites both message and details.
        /// </summary>
        private void OnError(object sender, ErrorEventArgs e)
        {
            ErrorViewModel.SetError(e.Message, e.Details);
            OnChanged(nameof(HasError));
        }

        private string GetVersionString()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// Checks silently at startup and decides by update level: an urgent update shows the
        /// dialog and shuts the application down if the dialog returns false, while an optional one
        /// only shows the dialog. Any newer version also leaves a snackbar with a SHOW button and
        /// sets HasSoftwareUpdate. Failures are written to the console only, so startup goes on
        /// normally.
        /// </summary>
        private async Task CheckForUpdate()
        {
            try
            {
                var settings = new WebUpdateSettings(Branelor.WebUpdate.SoftwareName.enSoftwareName.ValveControlSoftware)
                {
                    DialogStyle = WebUpdateSettings.enDialogStyle.DefaultUIControlledbyXML
                };

                string version = GetVersionString();
                var update = new WebUpdate(settings, version, false);
                update.EvtDownloadFinished += OnDownloadUpdateFinished;
                var result = await update.CheckForUpdate();

                if (result.HasNewerVersion())
                {
                    var level = result.GetHighestUpdateLevel();
                    if (level == VersionInfo.enUpdateLevel.Urgent)
                    {
                        if (!View.ShowUpdateDialog(update, result))
                        {
                            View.ForceShutdown();
                        }
                    }
                    else if (level == VersionInfo.enUpdateLevel.Optional)
                    {
                        View.ShowUpdateDialog(update, result);
                    }

                    // The lambda captures update and result, so the SHOW button reopens the dialog
                    // for this same check result later.
                    EnqueueMessage("Software update available", "SHOW", () => View.ShowUpdateDialog(update, result));
                    HasSoftwareUpdate = true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error checking for update! " + ex.Message);
            }
        }

        /// <summary>
        /// Runs when a download completes; nothing happens if the file is missing, and a running
        /// protocol blocks the automatic install with a message box instead.
        /// </summary>
        private void OnDownloadUpdateFinished(object sender, FileDownloadFinishedEventArgs e)
        {
            if (File.Exists(e.FileName))
            {
                if (MainViewModel.IsProtocolRunning)
                {
                    MessageBox.Show(
                        "Automatic update not possible because the protocol is still running.\r\n\r\nPlease close Valve Control and update manually.", "Download Finished", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                else
                {
                    // The sender is treated as the update dialog: it is detached from this handler
                    // and closed before the view asks to install and shut down.
                    var dialog = (IUpdateCheckDialog) sender;
                    dialog.EvtFileDownloadFinished -= OnDownloadUpdateFinished;
                    dialog.Close();
                    View.PerformUpdate(e.FileName);
                }
            }
        }

        private void ReadOutSoftwareInfo()
        {
            Assembly assembly = Assembly.GetEntryAssembly();
            SoftwareName = assembly.GetName().Name;

            if (SoftwareName == "ValveControl")
            {
                SoftwareName = "Valve Control";
            }

            SoftwareVersion = assembly.GetName().Version.ToString();

            // GetCustomAttributes(false) returns the assembly-level attributes; the switch picks
            // the two it needs by type and ignores the rest.
            foreach (var o in assembly.GetCustomAttributes(false))
            {
                switch (o)
                {
                    case AssemblyCopyrightAttribute assemblyCopyrightAttribute:
                        Copyright = assemblyCopyrightAttribute.Copyright;
                        break;
                    case AssemblyCompanyAttribute assemblyCompanyAttribute:
                        Company = assemblyCompanyAttribute.Company;
                        break;
                }
            }
        }


        /// <summary>
        /// Only the snackbar queue is released; the event subscriptions made in Initialize stay in
        /// place.
        /// </summary>
        public void Dispose()
        {
            MessageQueue.Dispose();
        }
    }
}
