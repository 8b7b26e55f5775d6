/*
 * Stand-in for Microsoft.Web.WebView2.WinForms.WebView2 (the real control needs the Edge WebView2
 * runtime and crashes under Mono): an empty control over whose screen rectangle a chromium --app
 * window is kept, so the page is typed into and clicked in chromium itself.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        DevTools _dt;
        Task _init;
        Rectangle _placed;
        readonly Timer _follow = new Timer();

        public CoreWebView2CreationProperties CreationProperties { get; set; }
        public CoreWebView2 CoreWebView2 { get; private set; }
        public event EventHandler<CoreWebView2InitializationCompletedEventArgs> CoreWebView2InitializationCompleted;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public WebView2()
        {
            // the browser window follows this control whenever it or its form moves, resizes, shows or hides
            _follow.Interval = 250;
            _follow.Tick += delegate { Follow(); };
            VisibleChanged += delegate { Follow(); };
        }

        public Task EnsureCoreWebView2Async()
        {
            if (_init != null) return _init;
            string folder = CreationProperties != null && !string.IsNullOrEmpty(CreationProperties.UserDataFolder)
                ? CreationProperties.UserDataFolder
                : Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), Path.GetFileName(Application.ExecutablePath) + ".WebView2");
            Rectangle at = Wanted();
            _init = Task.Run(() => {
                DevTools dt = DevTools.Start(folder, at);
                try { return new CoreWebView2(dt, this); } catch { dt.Dispose(); throw; }
            }).ContinueWith(t => {
                Exception error = t.Exception == null ? null : t.Exception.InnerException;
                if (error == null) _dt = t.Result.Connection;
                if (IsDisposed) { if (_dt != null) _dt.Dispose(); return; }
                BeginInvoke((Action)(() => {
                    if (error == null) {
                        CoreWebView2 = t.Result;
                        CoreWebView2.NavigationCompleted += (s, e) => { var h = NavigationCompleted; if (h != null) h(this, e); };
                        _placed = Rectangle.Empty;
                        Follow();
                        _follow.Start();
                    } else _init = null;
                    var init = CoreWebView2InitializationCompleted;
                    if (init != null) init(this, new CoreWebView2InitializationCompletedEventArgs(error));
                }));
            });
            return _init;
        }

        /// <summary>The control's rectangle on screen, or far off screen while it can't be seen.</summary>
        Rectangle Wanted()
        {
            Form f = FindForm();
            if (!IsHandleCreated || !Visible || f == null || !f.Visible || f.WindowState == FormWindowState.Minimized || Width < 2 || Height < 2)
                return new Rectangle(-32000, -32000, Math.Max(Width, 100), Math.Max(Height, 100));
            return RectangleToScreen(ClientRectangle);
        }

        void Follow()
        {
            if (CoreWebView2 == null) return;
            Rectangle r = Wanted();
            if (r == _placed) return;
            _placed = r;
            CoreWebView2.SendBrowser("Browser.setWindowBounds", new {
                windowId = CoreWebView2.WindowId,
                bounds = new { left = r.X, top = r.Y, width = r.Width, height = r.Height, windowState = "normal" }
            });
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) {
                _follow.Dispose();
                // ends chromium, so the next browser on this profile can start
                if (_dt != null) { _dt.Dispose(); _dt = null; }
            }
            base.Dispose(disposing);
        }
    }
}
