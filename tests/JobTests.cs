using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarviVik.Tests
{
    // The main window as Program.Run prepares and shows it, its browser the WebView2 stand-in.
    public sealed class JobTests : IDisposable
    {
        /// <summary>
        /// A fresh temporary folder for each test instance serves as the app folder, and Dispose
        /// deletes it.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "garvivik-" + Guid.NewGuid().ToString("N"));
        private readonly MainForm form;
        private readonly CoreWebView2 web;
        private readonly List<string> shown = new List<string>();
        private TextBox box;

        public JobTests()
        {
            Program.AppDir = dir;
            typeof(Program).GetMethod("PrepareLoader", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            form = new MainForm();
            form.ControlAdded += delegate(object s, ControlEventArgs e)
            {
                box = (TextBox)e.Control;
                box.TextChanged += delegate { shown.Add(box.Text); };
            };
            form.Show();
            // Waits for the web field and for the offline page to appear, so each test starts
            // after the first load has settled.
            Until(delegate { return Web() != null && shown.Contains(Logic.OfflineHtml); });
            web = Web();
        }

        public void Dispose()
        {
            form.Close();
            form.Dispose();
            Directory.Delete(dir, true);
        }

        private CoreWebView2 Web()
        {
            return (CoreWebView2)typeof(MainForm).GetField("web", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        /// <summary>
        /// Polls done every 20 ms for up to ms milliseconds (8 s by default), pumping messages in
        /// between. It returns one final check, so a condition met on the last turn still counts.
        /// </summary>
        private static bool Until(Func<bool> done, int ms = 8000)
        {
            var t = Stopwatch.StartNew();
            while (!done() && t.ElapsedMilliseconds < ms)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return done();
        }

        private void Key(Keys k)
        {
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(box, new object[] { new KeyEventArgs(k) });
        }

        [Fact]
        public void StartPreparesLoaderAndDataThroughEmbeddedCore()
        {
            var app = Path.Combine(dir, "app");
            Directory.CreateDirectory(app);
            foreach (var f in new[] { "GarviVik.exe", "libuser32.so" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, f), Path.Combine(app, f));
            // Runs the copied program under mono with XDG_DATA_HOME redirected into the temporary
            // folder. Mono resolves local application data there, so home is the folder the test
            // inspects.
            var si = new ProcessStartInfo("mono", "GarviVik.exe") { WorkingDirectory = app, UseShellExecute = false };
            si.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(dir, "local");
            var home = Path.Combine(dir, "local", "GarviVik");
            using (var p = Process.Start(si))
            {
                var ok = Until(delegate { return Directory.Exists(Path.Combine(home, "data")); }, 30000);
                // The process is killed before the assertion, once data appears or after 30 s, so
                // a failed test does not leave it running.
                p.Kill();
                Assert.True(ok);
            }
            Assert.True(File.Exists(Path.Combine(home, "bin", "1.0.0", "WebView2Loader.dll")));
        }

        [Fact]
        public void MainWindowOpensSiteWithBootScriptAndFillsClientArea()
        {
            Assert.StartsWith(Logic.Site + Environment.NewLine, shown[0]);
            Assert.Equal(Logic.BootScript.Replace("__VER__", Program.Version), web.Scripts[0]);
            form.WindowState = FormWindowState.Normal;
            form.Size = new System.Drawing.Size(900, 600);
            Until(delegate { return box.Bounds == form.ClientRectangle; }, 2000);
            Assert.Equal(form.ClientRectangle, box.Bounds);
        }

        [Fact]
        public void NavigationKeepsInsideAllowedHosts()
        {
            var before = web.Source;
            // This address is expected to be cancelled in NavigationStarting, and a cancelled
            // Start leaves Source unchanged.
            web.Navigate("file:///etc/passwd");
            Assert.Equal(before, web.Source);
            web.Navigate("https://www.learning-platform.example/courses");
            Assert.Equal("https://www.learning-platform.example/courses", web.Source);
            // OpenWindow returns Handled. A result of true together with a changed Source means
            // the allowed address opened in this same view.
            Assert.True(web.OpenWindow("https://learning-platform.example/lesson/1"));
            Assert.Equal("https://learning-platform.example/lesson/1", web.Source);
        }

        [Fact]
        public void OnlyClipboardReadIsAllowed()
        {
            Assert.Equal(CoreWebView2PermissionState.Allow, web.AskPermission(CoreWebView2PermissionKind.ClipboardRead));
            Assert.Equal(CoreWebView2PermissionState.Deny, web.AskPermission(CoreWebView2PermissionKind.Camera));
        }

        [Fact]
        public void DownloadsOnlyFromAllowedSources()
        {
            // StartDownload returns the negation of Cancel, so false means the handler refused the
            // download.
            Assert.False(web.StartDownload("https://files.example/setup.exe"));
            Assert.True(web.StartDownload("blob:https://learning-platform.example/7c1e"));
        }

        [Fact]
        public void FullScreenAndKeys()
        {
            var screen = Screen.PrimaryScreen.Bounds.Size;
            web.SetFullScreenElement(true);
            Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
            // Going full screen drops the border and grows the form to the primary screen's size,
            // which can take several message-loop turns, hence the wait.
            Assert.True(Until(delegate { return form.Size == screen; }, 3000));
            web.SetFullScreenElement(false);
            Assert.Equal(FormBorderStyle.Sizable, form.FormBorderStyle);

            Key(Keys.F11);
            Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
            Key(Keys.F11);
            Assert.Equal(FormBorderStyle.Sizable, form.FormBorderStyle);

            var reloads = 0;
            // F5 is expected to reach Reload, which reruns the last navigation and so raises
            // NavigationStarting exactly once.
            web.NavigationStarting += delegate { reloads++; };
            Key(Keys.F5);
            Assert.Equal(1, reloads);
        }

        [Fact]
        public void OfflinePageRetriesLastAddress()
        {
            const string url = "https://learning-platform.example:1/";
            web.Navigate(url);
            shown.Clear();
            Assert.True(Until(delegate { return shown.Contains(Logic.OfflineHtml); }));
            // Showing the offline page set Source to the data address, so the retry message must
            // bring back the last real address.
            web.PostWebMessage("retry");
            Assert.Equal(url, web.Source);
        }

        [Fact]
        public void RecorderMutesAndCoversPage()
        {
            var rec = Path.Combine(dir, "obs64");
            // A copy of sleep named obs64 gives a process with that name that runs for 30 s, and
            // chmod makes the copy executable.
            File.Copy("/bin/sleep", rec);
            Process.Start("chmod", "+x " + rec).WaitForExit();
            using (var p = Process.Start(rec, "30"))
            {
                Assert.True(Until(delegate { return web.IsMuted; }, 6000));
                // The guard call carries the matched name as a JavaScript string, and an empty
                // string once no recorder is running.
                Assert.Equal("window.__eaGuard && window.__eaGuard(\"obs64\")", web.Executed[web.Executed.Count - 1]);
                p.Kill();
            }
            Assert.True(Until(delegate { return !web.IsMuted; }, 6000));
            Assert.Equal("window.__eaGuard && window.__eaGuard(\"\")", web.Executed[web.Executed.Count - 1]);
        }

        [Fact]
        public void UpdateFeedIsReadAndCompared()
        {
            const string json = "{\"version\": \"1.0.10\", \"download\": \"https:\\/\\/learning-platform.example\\/desktop\\/g.msi\"}";
            Assert.Equal("1.0.10", Logic.JsonString(json, "version"));
            Assert.Equal("https://learning-platform.example/desktop/g.msi", Logic.JsonString(json, "download"));
            Assert.Equal(string.Empty, Logic.JsonString(json, "notes"));
            // Version parts compare as numbers: 10 > 9 gives true even though 1.0.10 sorts before
            // 1.0.9 as text. 1.0 against 1.0.0 is not newer, and a non-numeric part gives false.
            Assert.True(Logic.Newer("1.0.10", "1.0.9"));
            Assert.False(Logic.Newer("1.0", "1.0.0"));
            Assert.False(Logic.Newer("1.0.x", "1.0.0"));
            Assert.False(Logic.Newer("0.9.9", Program.Version));
        }
    }

    public class RuleTests
    {
        [Fact]
        public void IsAllowedTakesHttpsOnTheTwoHostsOnly()
        {
            Assert.True(Logic.IsAllowed("https://learning-platform.example/a?b=1"));
            Assert.True(Logic.IsAllowed("https://WWW.Learning-Platform.example/"));
            Assert.False(Logic.IsAllowed("http://learning-platform.example/"));
            // A host that only begins with an allowed name, or an allowed name placed in the
            // query, is rejected.
            Assert.False(Logic.IsAllowed("https://learning-platform.example.evil.example/"));
            Assert.False(Logic.IsAllowed("https://evil.example/?learning-platform.example"));
            Assert.False(Logic.IsAllowed("not a url"));
            Assert.False(Logic.IsAllowed(""));
            Assert.False(Logic.IsAllowed(null));
        }

        [Fact]
        public void IsExternalOkTakesSixSchemes()
        {
            foreach (var u in new[] { "https://a.example/", "http://a.example/", "mailto:x@a.example", "tel:+201000", "whatsapp://send?phone=1", "tg://resolve?domain=x" })
                Assert.True(Logic.IsExternalOk(u), u);
            Assert.False(Logic.IsExternalOk("javascript:alert(1)"));
            Assert.False(Logic.IsExternalOk("file:///etc/passwd"));
            Assert.False(Logic.IsExternalOk(null));
        }

        [Fact]
        public void MatchRecorderTrimsExeCaseAndSpaces()
        {
            // Names are trimmed, lower-cased and stripped of .exe before matching. Null entries
            // are skipped, and obsidian does not count, so the match is not by prefix.
            Assert.Equal("obs64", Logic.MatchRecorder(new[] { "explorer", " OBS64.EXE " }));
            Assert.Equal(string.Empty, Logic.MatchRecorder(new[] { "explorer", null, "obsidian" }));
        }

        [Fact]
        public void JsStringEscapesForScriptAndHtml()
        {
            Assert.Equal("\"a\\\"b\\\\c\"", Logic.JsString("a\"b\\c"));
            Assert.Equal("\"\\u003c/script\\u003e\\u0026\\u000a\\u2028\"", Logic.JsString("</script>&\n\u2028"));
            Assert.Equal("\"\"", Logic.JsString(null));
        }
    }
}
