/*
 * Hosts the learning site in a WebView2 control inside a Windows Forms window and enforces the
 * shell's rules on it. InitWeb, started from OnShown, creates the browser, wires navigation,
 * download, permission, message and key handlers, injects Logic.BootScript and loads the site. A
 * four-second timer polls running processes. When the detected recorder name changes, Guard mutes
 * audio and calls the page's __eaGuard to show or remove the overlay, and NavigationCompleted
 * repeats this so each new page gets the current state. CheckUpdate runs once after start and may
 * replace the app through an MSI.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace GarviVik
{
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Created asynchronously in InitWeb, so both stay null until then; the Resize handler and
        /// Guard check for that.
        /// </summary>
        private CoreWebView2Controller ctl;
        private CoreWebView2 web;
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread, so CheckRecorders can touch the browser
        /// directly.
        /// </summary>
        private readonly Timer recTimer = new Timer { Interval = 4000 };
        /// <summary>
        /// Name of the recorder currently causing the block, empty when playback is allowed; kept
        /// so only changes trigger Guard.
        /// </summary>
        private string blockedBy = string.Empty;
        /// <summary>
        /// Last allowed URL that began navigating; the offline page's retry returns here.
        /// </summary>
        private string lastUrl = Logic.Site;
        /// <summary>
        /// Saved when entering full screen and restored when leaving it.
        /// </summary>
        private FormWindowState prevState;
        private FormBorderStyle prevBorder;

        public MainForm()
        {
            Text = "منصة التعلم";
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            BackColor = Color.FromArgb(10, 26, 64);
            StartPosition = FormStartPosition.CenterScreen;
            var screen = Screen.PrimaryScreen.WorkingArea;
            Size = new Size(Math.Min(1280, screen.Width), Math.Min(820, screen.Height));
            MinimumSize = new Size(800, 560);
            // Small screens start maximized instead of at the clamped default size.
            if (screen.Width <= 1366) WindowState = FormWindowState.Maximized;

            recTimer.Tick += delegate { CheckRecorders(); };
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Runs for every handle creation, so a recreated handle is excluded from capture as
            // well.
            Native.ProtectFromCapture(Handle);
        }

        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Any failure creating the environment or controller shows the message and closes the
            // window, which ends Application.Run.
            try { await InitWeb(); }
            catch (Exception ex)
            {
                Ask.Error("تعذّر تشغيل المنصة.\n" + ex.Message);
                Close();
            }
        }

        private async Task InitWeb()
        {
            // The autoplay flag lets media start without a user gesture.
            var opts = new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required --disable-features=msSmartScreenProtection msWebOOUI msPdfOOUI");
            // Browser profile data such as cookies lives under AppDir\data, so the site session
            // persists between runs.
            var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Program.AppDir, "data"), opts);
            ctl = await env.CreateCoreWebView2ControllerAsync(Handle);
            ctl.Bounds = ClientRectangle;
            ctl.DefaultBackgroundColor = Color.FromArgb(255, 10, 26, 64);
            Resize += delegate { if (ctl != null) ctl.Bounds = ClientRectangle; };

            web = ctl.CoreWebView2;
            var s = web.Settings;
            s.AreDefaultContextMenusEnabled = false;
            s.AreDefaultScriptDialogsEnabled = true;
            s.AreDevToolsEnabled = false;
            s.IsBuiltInErrorPageEnabled = false;
            s.IsPasswordAutosaveEnabled = false;
            s.IsGeneralAutofillEnabled = false;
            s.IsZoomControlEnabled = true;
            s.IsNonClientRegionSupportEnabled = true;
            s.IsSwipeNavigationEnabled = false;
            s.IsWebMessageEnabled = true;

            web.NavigationStarting += delegate(object o, CoreWebView2NavigationStartingEventArgs a)
            {
                // data: and about: navigations pass without being recorded in lastUrl, so retry
                // never targets them.
                if (a.Uri.StartsWith("data:", StringComparison.Ordinal) || a.Uri.StartsWith("about:", StringComparison.Ordinal)) return;
                if (!Logic.IsAllowed(a.Uri))
                {
                    // Every navigation off the allowed hosts is cancelled; permitted schemes open
                    // in the default handler instead.
                    a.Cancel = true;
                    if (Logic.IsExternalOk(a.Uri)) Native.Open(a.Uri);
                    return;
                }
                lastUrl = a.Uri;
            };
            web.NewWindowRequested += delegate(object o, CoreWebView2NewWindowRequestedEventArgs a)
            {
                // Popups never open a second window: allowed targets load in this view, other
                // permitted schemes go to the system handler, and the rest are dropped.
                a.Handled = true;
                if (Logic.IsAllowed(a.Uri)) web.Navigate(a.Uri);
                else if (Logic.IsExternalOk(a.Uri)) Native.Open(a.Uri);
            };
            web.PermissionRequested += delegate(object o, CoreWebView2PermissionRequestedEventArgs a)
            {
                // Only clipboard read is granted; every other permission kind is denied.
                a.State = a.PermissionKind == CoreWebView2PermissionKind.ClipboardRead
                    ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
            };
            web.DownloadStarting += delegate(object o, CoreWebView2DownloadStartingEventArgs a)
            {
                var uri = a.DownloadOperation.Uri ?? string.Empty;
                // Downloads must come from an allowed host or be blob: or data: content produced
                // by the page.
                if (!Logic.IsAllowed(uri) && !uri.StartsWith("blob:", StringComparison.Ordinal) && !uri.StartsWith("data:", StringComparison.Ordinal))
                    a.Cancel = true;
            };
            web.ContainsFullScreenElementChanged += delegate { SetFullScreen(web.ContainsFullScreenElement); };
            web.NavigationCompleted += delegate(object o, CoreWebView2NavigationCompletedEventArgs a)
            {
                // Real failures replace the page with OfflineHtml; cancelled navigations,
                // including those cancelled in NavigationStarting, and Unknown status are ignored.
                if (!a.IsSuccess && a.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled && a.WebErrorStatus != CoreWebView2WebErrorStatus.Unknown) { web.NavigateToString(Logic.OfflineHtml); return; }
                // A completed page is a fresh document without the overlay, so an active block is
                // sent again.
                if (blockedBy != string.Empty) Guard();
            };
            web.WebMessageReceived += delegate(object o, CoreWebView2WebMessageReceivedEventArgs a)
            {
                string msg = null;
                try { msg = a.TryGetWebMessageAsString(); } catch { }
                // Only the exact string retry is acted on; a non-string message makes
                // TryGetWebMessageAsString throw and is ignored.
                if (msg == "retry") web.Navigate(lastUrl);
            };
            ctl.AcceleratorKeyPressed += delegate(object o, CoreWebView2AcceleratorKeyPressedEventArgs a)
            {
                if (a.KeyEventKind != CoreWebView2KeyEventKind.KeyDown && a.KeyEventKind != CoreWebView2KeyEventKind.SystemKeyDown) return;
                var key = (Keys)a.VirtualKey;
                // The Control state is read from the form's ModifierKeys.
                var ctrl = (ModifierKeys & Keys.Control) != 0;
                if (key == Keys.F5 || (ctrl && key == Keys.R))
                {
                    a.Handled = true;
                    web.Reload();
                }
                else if (key == Keys.F11)
                {
                    a.Handled = true;
                    // Acts as a toggle: a borderless window counts as already full screen.
                    SetFullScreen(FormBorderStyle != FormBorderStyle.None);
                }
            };

            // Registered before the first Navigate so every document gets the guard before the
            // site's own scripts, with Program.Version filled into the page-visible marker.
            await web.AddScriptToExecuteOnDocumentCreatedAsync(Logic.BootScript.Replace("__VER__", Program.Version));
            web.Navigate(Logic.Site);

            recTimer.Start();
            // Checks at once so a recorder that is already running is caught without waiting for
            // the first tick.
            CheckRecorders();
            CheckUpdate();
        }

        private void SetFullScreen(bool on)
        {
            // The border test prevents a second entry from overwriting the saved state with
            // full-screen values.
            if (on && FormBorderStyle != FormBorderStyle.None)
            {
                prevState = WindowState;
                prevBorder = FormBorderStyle;
                FormBorderStyle = FormBorderStyle.None;
                // Passing through Normal before Maximized makes the window maximize again now that
                // it has no border.
                WindowState = FormWindowState.Normal;
                WindowState = FormWindowState.Maximized;
            }
            else if (!on && FormBorderStyle == FormBorderStyle.None)
            {
                FormBorderStyle = prevBorder;
                WindowState = prevState;
            }
        }

        private void CheckRecorders()
        {
            string found;
            // A process that exits or refuses access mid-enumeration contributes an empty name; if
            // enumeration itself fails, the check waits for the next tick.
            try { found = Logic.MatchRecorder(Process.GetProcesses().Select(delegate(Process p) { try { return p.ProcessName; } catch { return string.Empty; } })); }
            catch { return; }
            // Only a change reaches Guard, so the page is not scripted every four seconds.
            if (found == blockedBy) return;
            blockedBy = found;
            Guard();
        }

        private void Guard()
        {
            if (web == null) return;
            try { web.IsMuted = blockedBy != string.Empty; } catch { }
            // The existence test keeps the call harmless on documents without the guard, such as
            // the offline page; an empty name makes the page remove its overlay.
            web.ExecuteScriptAsync("window.__eaGuard && window.__eaGuard(" + Logic.JsString(blockedBy) + ")");
        }

        private async void CheckUpdate()
        {
            try
            {
                using (var c = new WebClient { Encoding = System.Text.Encoding.UTF8 })
                {
                    c.Headers[HttpRequestHeader.UserAgent] = "GarviVik-Desktop/" + Program.Version;
                    var json = await c.DownloadStringTaskAsync(Logic.UpdateUrl);
                    var latest = Logic.JsonString(json, "version");
                    var url = Logic.JsonString(json, "download");
                    // An update is offered only when a version is present, the download is on an
                    // allowed HTTPS host and the version is numerically newer.
                    if (latest.Length == 0 || !Logic.IsAllowed(url) || !Logic.Newer(latest, Program.Version)) return;
                    if (!Ask.YesNo("في نسخة جديدة من البرنامج (" + latest + ").\nتثبّت التحديث دلوقتي؟ البرنامج وحقوق حساباتك هتفضل زي ما هي.", this)) return;
                    var dir = Path.Combine(Program.AppDir, "updates");
                    Directory.CreateDirectory(dir);
                    var msi = Path.Combine(dir, "garvivik.msi");
                    await c.DownloadFileTaskAsync(url, msi);
                    // /qn runs the installer without its UI, and this window then closes.
                    Process.Start("msiexec.exe", "/i \"" + msi + "\" /qn");
                    Close();
                }
            }
            catch { }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            recTimer.Stop();
            // Closes the embedded browser along with the window.
            if (ctl != null) ctl.Close();
            base.OnFormClosed(e);
        }
    }
}
