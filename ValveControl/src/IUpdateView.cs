/*
 * Describes the window operations the update check relies on: showing the update dialog, closing,
 * shutting down and installing.
 */
using Branelor.WebUpdate;
using System.Windows;

namespace ValveControl
{
    public interface IUpdateView
    {
        Visibility Visibility { get; set; }

        bool ShowUpdateDialog(WebUpdate update, UpdateInfo result);

        void ForceShutdown();

        void Close();

        void PerformUpdate(string fileName);
    }
}
