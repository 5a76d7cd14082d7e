using System.Windows.Threading;

namespace Tvsukernel
{
    /// <summary>
    /// The WPF application of a GUI run; made on the thread that runs the GUI.
    /// </summary>
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Processes the work pending on the current dispatcher (drawing included), then returns.
        /// </summary>
        public static void DoEvents()
        {
            DispatcherFrame frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new DispatcherOperationCallback(ExitFrame), frame);
            Dispatcher.PushFrame(frame);
        }

        private static object ExitFrame(object frame)
        {
            ((DispatcherFrame)frame).Continue = false;
            return null;
        }
    }
}
