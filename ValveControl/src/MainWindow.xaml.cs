/*
 * Code-behind for the main window: it hands the embedded main view's view model to the window view
 * model, initializes both, refuses to close while the main view cannot finish, and implements
 * IUpdateView. The update methods wrap their work in Dispatcher.Invoke because the window view
 * model calls them from a background update check, and each call waits until the UI thread has run
 * it.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using Branelor.Tools;
using Branelor.ValveControl.ViewModels;
using Branelor.WebUpdate;
using ValveControl.ViewModels;

namespace ValveControl
{
    public partial class MainWindow : IUpdateView
    {
        public MainWindow()
        {
            InitializeComponent();

            if (DataContext is MainWindowViewModel viewModel)
            {
                // The assignment has to come before Initialize, which subscribes to the main view
                // model's events only when one is present.
                viewModel.MainViewModel = (MainViewViewModel)MainView.DataContext;
                viewModel.Initialize(this);
                MainView.Initialize();
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Finish runs only once closing is allowed; otherwise e.Cancel keeps the window open
            // and a snackbar explains why.
            if (MainView.CanFinish().IsOK())
            {
                base.OnClosing(e);
                MainView.Finish();
                return;
            }

            e.Cancel = true;
            if (DataContext is MainWindowViewModel viewModel)
            {
                viewModel.EnqueueMessage("Please stop the running protocol before closing the software!");
            }
        }

        private void OnDismissError(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainWindowViewModel viewModel)
            {
                viewModel.ErrorViewModel.ClearError();
            }
        }

        public bool ShowUpdateDialog(WebUpdate update, UpdateInfo result)
        {
            // Blocks the calling thread until the dialog returns, so the caller gets the user's
            // answer; CheckForUpdate treats false on an urgent update as the signal to shut down.
            return Dispatcher.Invoke(() => update.ShowDialogWithCheckResult(result, true, null));
        }

        public void ForceShutdown()
        {
            Dispatcher.Invoke(() => Application.Current.Shutdown());
        }

        public void PerformUpdate(string fileName)
        {
            Dispatcher.Invoke(() =>
            {
                if (MessageBox.Show("Close Software and install update?", "Update Available", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // On Yes the downloaded file is started directly, hidden and without the
                    // shell, and the application shuts down right after; on No nothing happens.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = fileName,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        CreateNoWindow = true,
                        UseShellExecute = false
                    });
                    ForceShutdown();
                }
            });
        }
    }
}
