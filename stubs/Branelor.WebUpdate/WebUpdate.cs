// Stand-in for the Branelor.WebUpdate client, which no registry serves; its update server is not
// rebuilt. The check reads an update feed, an XML file such as
//   <UpdateFeed><Version>2.0.0</Version><UpdateLevel>Optional</UpdateLevel><Installer>Setup.exe</Installer></UpdateFeed>
// from the path in the environment variable VALVECONTROL_UPDATE_FEED; the installer path is taken
// relative to the feed's folder. With no feed set, no newer version is found.
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Linq;
using Branelor.WebUpdate.Dialog;

namespace Branelor.WebUpdate
{
    public class WebUpdate
    {
        public const string FeedVariable = "VALVECONTROL_UPDATE_FEED";

        private readonly Version currentVersion;
        private readonly bool userInitiated;
        private EventHandler<FileDownloadFinishedEventArgs> downloadFinished;

        /// <summary>
        /// Raised by the update dialog, as its sender, once the installer is downloaded.
        /// </summary>
        public event EventHandler<FileDownloadFinishedEventArgs> EvtDownloadFinished
        {
            add { downloadFinished += value; }
            remove { downloadFinished -= value; }
        }

        public WebUpdate(WebUpdateSettings settings, string currentVersion, bool userInitiated)
        {
            this.currentVersion = Version.Parse(currentVersion);
            this.userInitiated = userInitiated;
        }

        public Task<UpdateInfo> CheckForUpdate()
        {
            return Task.Run(ReadFeed);
        }

        /// <summary>
        /// Checks, then shows the result in the update dialog.
        /// </summary>
        public void ShowDialogAndCheck(Window owner)
        {
            ShowDialogWithCheckResult(ReadFeed(), true, owner);
        }

        /// <summary>
        /// Shows the result in the update dialog and returns whether the installer was downloaded
        /// (modal: before the dialog closed).
        /// </summary>
        public bool ShowDialogWithCheckResult(UpdateInfo result, bool modal, Window owner)
        {
            var dialog = new UpdateCheckDialog(result, userInitiated) { Owner = owner };
            dialog.EvtFileDownloadFinished += downloadFinished;
            if (modal)
            {
                dialog.ShowDialog();
            }
            else
            {
                dialog.Show();
            }

            return dialog.Downloaded;
        }

        private UpdateInfo ReadFeed()
        {
            string feed = Environment.GetEnvironmentVariable(FeedVariable);
            if (string.IsNullOrEmpty(feed))
            {
                return new UpdateInfo(currentVersion, null, VersionInfo.enUpdateLevel.None, null);
            }

            XElement root = XDocument.Load(feed).Root;
            string installer = (string)root.Element("Installer");
            return new UpdateInfo(
                currentVersion,
                Version.Parse((string)root.Element("Version")),
                Enum.Parse<VersionInfo.enUpdateLevel>((string)root.Element("UpdateLevel") ?? "Optional"),
                installer == null ? null : Path.Combine(Path.GetDirectoryName(Path.GetFullPath(feed)), installer));
        }
    }
}
