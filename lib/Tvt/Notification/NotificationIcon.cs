using System;
using System.Windows.Forms;

namespace Tvt.Notification
{
    /// <summary>
    /// A tray icon with balloon tips. Its hidden target window, titled
    /// "Hidden NotifyIconTarget Window", turns the tray message another kernel instance sends to
    /// it into a click on the icon.
    /// </summary>
    public class NotificationIcon : IDisposable
    {
        /// <summary>
        /// The title of the hidden window a second kernel start looks for.
        /// </summary>
        private const string TargetWindowTitle = "Hidden NotifyIconTarget Window";

        /// <summary>
        /// The callback message of the icon (WM_USER).
        /// </summary>
        private const int WM_NOTIFYICON = 0x400;

        /// <summary>
        /// WM_LBUTTONUP, carried in lParam of the callback message.
        /// </summary>
        private const int WM_LBUTTONUP = 0x0202;

        /// <summary>
        /// The id of this icon, carried in wParam of the callback message.
        /// </summary>
        private const int IconId = 1;

        private readonly NotifyIcon notifyIcon = new NotifyIcon();
        private readonly TargetWindow targetWindow;

        /// <summary>
        /// The icons a balloon tip can show.
        /// </summary>
        public enum NotifyInfoFlags
        {
            /// <summary>
            /// Information icon.
            /// </summary>
            Info = (int)ToolTipIcon.Info
        }

        /// <summary>
        /// Creates the (hidden) icon and its target window on the calling thread, whose message
        /// loop then serves both.
        /// </summary>
        public NotificationIcon()
        {
            notifyIcon.Click += (sender, e) => OnEvent(Click);
            notifyIcon.DoubleClick += (sender, e) => OnEvent(DoubleClick);
            notifyIcon.BalloonTipClicked += (sender, e) => OnEvent(BalloonClick);
            targetWindow = new TargetWindow(this);
        }

        /// <summary>
        /// Raised when the icon is clicked, or when another instance sends the tray message.
        /// </summary>
        public event EventHandler Click;

        /// <summary>
        /// Raised when the icon is double-clicked.
        /// </summary>
        public event EventHandler DoubleClick;

        /// <summary>
        /// Raised when a balloon tip is clicked.
        /// </summary>
        public event EventHandler BalloonClick;

        /// <summary>
        /// The tooltip text of the icon.
        /// </summary>
        public string Text
        {
            get { return notifyIcon.Text; }
            set { notifyIcon.Text = value; }
        }

        /// <summary>
        /// The icon shown in the tray.
        /// </summary>
        public System.Drawing.Icon Icon
        {
            get { return notifyIcon.Icon; }
            set { notifyIcon.Icon = value; }
        }

        /// <summary>
        /// Whether the icon is shown in the tray.
        /// </summary>
        public bool Visible
        {
            get { return notifyIcon.Visible; }
            set { notifyIcon.Visible = value; }
        }

        /// <summary>
        /// The menu shown on a right click.
        /// </summary>
        public ContextMenu ContextMenu
        {
            get { return notifyIcon.ContextMenu; }
            set { notifyIcon.ContextMenu = value; }
        }

        /// <summary>
        /// Shows a balloon tip over the icon for timeoutMs milliseconds.
        /// </summary>
        public void ShowBalloon(string title, string text, NotifyInfoFlags icon, int timeoutMs)
        {
            notifyIcon.ShowBalloonTip(timeoutMs, title, text, (ToolTipIcon)icon);
        }

        /// <summary>
        /// Removes the icon from the tray and destroys the target window.
        /// </summary>
        public void Dispose()
        {
            notifyIcon.Visible = false;
            notifyIcon.Dispose();
            targetWindow.DestroyHandle();
        }

        private void OnEvent(EventHandler handler)
        {
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The hidden window that receives the tray callback message (wParam = icon id,
        /// lParam = mouse message).
        /// </summary>
        private class TargetWindow : NativeWindow
        {
            private readonly NotificationIcon owner;

            public TargetWindow(NotificationIcon owner)
            {
                this.owner = owner;
                CreateParams cp = new CreateParams();
                cp.Caption = TargetWindowTitle;
                CreateHandle(cp);
            }

            protected override void WndProc(ref Message m)
            {
                if (m.Msg == WM_NOTIFYICON && m.WParam.ToInt64() == IconId && m.LParam.ToInt64() == WM_LBUTTONUP)
                {
                    owner.OnEvent(owner.Click);
                    return;
                }
                base.WndProc(ref m);
            }
        }
    }
}
