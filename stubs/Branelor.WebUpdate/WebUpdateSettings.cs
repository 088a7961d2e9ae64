// Stand-in for the settings types of the Branelor.WebUpdate client, which no registry serves.
using System;

namespace Branelor.WebUpdate
{
    public class SoftwareName
    {
        public enum enSoftwareName
        {
            ValveControlSoftware
        }
    }

    public class WebUpdateSettings
    {
        public enum enDialogStyle
        {
            DefaultUIControlledbyXML
        }

        public SoftwareName.enSoftwareName Software { get; }
        public enDialogStyle DialogStyle { get; set; }

        public WebUpdateSettings(SoftwareName.enSoftwareName software)
        {
            Software = software;
        }
    }

    public class VersionInfo
    {
        public enum enUpdateLevel
        {
            None,
            Optional,
            Urgent
        }
    }

    public class FileDownloadFinishedEventArgs : EventArgs
    {
        public string FileName { get; }

        public FileDownloadFinishedEventArgs(string fileName)
        {
            FileName = fileName;
        }
    }

    /// <summary>
    /// Result of an update check: the newest version the feed names against the running one.
    /// </summary>
    public class UpdateInfo
    {
        public Version CurrentVersion { get; }
        public Version NewestVersion { get; }
        public VersionInfo.enUpdateLevel UpdateLevel { get; }
        public string InstallerFile { get; }

        public UpdateInfo(Version currentVersion, Version newestVersion, VersionInfo.enUpdateLevel updateLevel, string installerFile)
        {
            CurrentVersion = currentVersion;
            NewestVersion = newestVersion;
            UpdateLevel = updateLevel;
            InstallerFile = installerFile;
        }

        public bool HasNewerVersion()
        {
            return NewestVersion != null && NewestVersion > CurrentVersion;
        }

        public VersionInfo.enUpdateLevel GetHighestUpdateLevel()
        {
            return HasNewerVersion() ? UpdateLevel : VersionInfo.enUpdateLevel.None;
        }
    }
}
