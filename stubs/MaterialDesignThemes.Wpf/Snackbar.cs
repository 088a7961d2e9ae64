// Stand-in for the Snackbar control of MaterialDesignThemes.Wpf, which no registry serves here: a
// bar that shows the messages of its MessageQueue one at a time, with the action button of each.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    public class Snackbar : ContentControl
    {
        public static readonly DependencyProperty MessageQueueProperty = DependencyProperty.Register(
            "MessageQueue", typeof(SnackbarMessageQueue), typeof(Snackbar), new PropertyMetadata(null, OnMessageQueueChanged));

        private readonly TextBlock text = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        private readonly Button action = new Button { Margin = new Thickness(8, 0, 0, 0) };
        private readonly DispatcherTimer timer = new DispatcherTimer();
        private SnackbarMessage current;

        public SnackbarMessageQueue MessageQueue
        {
            get { return (SnackbarMessageQueue)GetValue(MessageQueueProperty); }
            set { SetValue(MessageQueueProperty, value); }
        }

        public Snackbar()
        {
            var panel = new DockPanel { Margin = new Thickness(8) };
            DockPanel.SetDock(action, Dock.Right);
            panel.Children.Add(action);
            panel.Children.Add(text);
            Content = panel;
            Visibility = Visibility.Collapsed;

            timer.Tick += (s, e) => ShowNext();
            action.Click += (s, e) =>
            {
                Action handler = current?.ActionHandler;
                ShowNext();
                handler?.Invoke();
            };
        }

        private static void OnMessageQueueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var snackbar = (Snackbar)d;
            if (e.OldValue is SnackbarMessageQueue oldQueue)
            {
                oldQueue.MessageQueued -= snackbar.OnMessageQueued;
            }

            if (e.NewValue is SnackbarMessageQueue newQueue)
            {
                newQueue.MessageQueued += snackbar.OnMessageQueued;
                snackbar.OnMessageQueued(newQueue, EventArgs.Empty);
            }
        }

        private void OnMessageQueued(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (current == null)
                {
                    ShowNext();
                }
            }));
        }

        /// <summary>
        /// Shows the next waiting message for the queue's duration, or hides the bar when none waits.
        /// </summary>
        private void ShowNext()
        {
            timer.Stop();
            current = null;
            SnackbarMessageQueue queue = MessageQueue;
            if (queue == null || !queue.TryDequeue(out current))
            {
                Visibility = Visibility.Collapsed;
                return;
            }

            text.Text = current.Content?.ToString();
            action.Content = current.ActionContent;
            action.Visibility = current.ActionHandler != null ? Visibility.Visible : Visibility.Collapsed;
            Visibility = Visibility.Visible;
            timer.Interval = queue.MessageDuration;
            timer.Start();
        }
    }
}
