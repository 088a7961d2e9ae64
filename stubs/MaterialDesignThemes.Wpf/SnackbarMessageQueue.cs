// Stand-in for the snackbar message queue of MaterialDesignThemes.Wpf, which no registry serves
// here. Messages may be queued from any thread; a Snackbar shows them one after another, each for
// the queue's message duration.
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace MaterialDesignThemes.Wpf
{
    internal sealed class SnackbarMessage
    {
        internal object Content { get; }
        internal object ActionContent { get; }
        internal Action ActionHandler { get; }

        internal SnackbarMessage(object content, object actionContent, Action actionHandler)
        {
            Content = content;
            ActionContent = actionContent;
            ActionHandler = actionHandler;
        }
    }

    public class SnackbarMessageQueue : IDisposable
    {
        private readonly ConcurrentQueue<SnackbarMessage> pending = new ConcurrentQueue<SnackbarMessage>();
        private bool isDisposed;

        internal TimeSpan MessageDuration { get; }

        internal event EventHandler MessageQueued;

        public SnackbarMessageQueue(TimeSpan messageDuration)
        {
            MessageDuration = messageDuration;
        }

        /// <summary>
        /// Unless neverConsiderToBeDuplicate is set, a message equal to one still waiting is dropped.
        /// </summary>
        public void Enqueue(object content, bool neverConsiderToBeDuplicate)
        {
            if (!neverConsiderToBeDuplicate && pending.Any(m => Equals(m.Content, content)))
            {
                return;
            }

            Add(new SnackbarMessage(content, null, null));
        }

        /// <summary>
        /// Queues a message with an action button; the handler runs when the button is pressed.
        /// </summary>
        public void Enqueue(object content, object actionContent, Action actionHandler)
        {
            Add(new SnackbarMessage(content, actionContent, actionHandler));
        }

        internal bool TryDequeue(out SnackbarMessage message)
        {
            return pending.TryDequeue(out message);
        }

        private void Add(SnackbarMessage message)
        {
            if (isDisposed)
            {
                return;
            }

            pending.Enqueue(message);
            MessageQueued?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            isDisposed = true;
            pending.Clear();
            MessageQueued = null;
        }
    }
}
