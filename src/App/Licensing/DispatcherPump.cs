/*
 * Lets pending WPF dispatcher work run synchronously. It pushes a nested frame that ends when a
 * Render-priority callback runs.
 */
using System.Windows.Threading;

namespace App.Licensing
{
    internal static class DispatcherPump
    {
        internal static void PumpMessages()
        {
            Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
            if (dispatcher == null || dispatcher.HasShutdownStarted)
            {
                return;
            }

            DispatcherFrame frame = new DispatcherFrame();
            dispatcher.BeginInvoke(
                DispatcherPriority.Render,
                new DispatcherOperationCallback(state =>
                {
                    frame.Continue = false;
                    return null;
                }),
                null);
            // Blocks here while the dispatcher processes its queue. Operations queued earlier at
            // Render priority or higher run before the callback clears Continue and the frame
            // exits.
            Dispatcher.PushFrame(frame);
        }
    }
}
