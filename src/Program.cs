/*
 * Starts the app. A named mutex keeps a single instance, DPI awareness is set, and the WebView2
 * managed assembly and native loader are supplied from embedded resources before MainForm runs.
 * Run is kept separate and non-inlined so the WebView2 types are not needed until the
 * AssemblyResolve handler is in place.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace GarviVik
{
    internal static class Program
    {
        public const string Version = "1.0.0";
        /// <summary>
        /// Per-user folder under LocalApplicationData, assigned in Run before PrepareLoader and
        /// MainForm use it.
        /// </summary>
        public static string AppDir;

        [STAThread]
        private static void Main()
        {
            bool first;
            // The using block holds the mutex for the whole run; a second launch only focuses the
            // first window by title and exits.
            using (new Mutex(true, @"GarviVik.Desktop.SingleInstance", out first))
            {
                if (!first)
                {
                    Native.FocusExisting("منصة التعلم");
                    return;
                }
                Native.DpiAware();
                AppDomain.CurrentDomain.AssemblyResolve += delegate(object s, ResolveEventArgs e)
                {
                    var n = new AssemblyName(e.Name).Name;
                    // Any other unresolved assembly is left to the default failure.
                    return n == "Microsoft.Web.WebView2.Core" ? Assembly.Load(Resource("EA.Core.dll")) : null;
                };
                Run();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Run()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Adds TLS 1.2 to the enabled protocols used by the update check's WebClient.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            AppDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarviVik");
            try
            {
                PrepareLoader();
            }
            catch (Exception e)
            {
                Ask.Error("تعذّر تجهيز البرنامج على الجهاز.\n" + e.Message);
                return;
            }
            if (!RuntimeReady()) return;
            Application.Run(new MainForm());
        }

        public static byte[] Resource(string name)
        {
            // A missing resource gives a null stream, so CopyTo throws.
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            using (var m = new MemoryStream())
            {
                s.CopyTo(m);
                return m.ToArray();
            }
        }

        private static void PrepareLoader()
        {
            // The folder is per version, so each release writes its own loader copy.
            var dir = Path.Combine(AppDir, "bin", Version);
            Directory.CreateDirectory(dir);
            var target = Path.Combine(dir, "WebView2Loader.dll");
            var bytes = Resource("EA.WebView2Loader.dll");
            // The file is rewritten only when it is missing or differs in size; contents of equal
            // length are not compared.
            if (!File.Exists(target) || new FileInfo(target).Length != bytes.Length)
                File.WriteAllBytes(target, bytes);
            SetLoader(dir);
        }

        private static void SetLoader(string dir) { CoreWebView2Environment.SetLoaderDllFolderPath(dir); }

        private static bool RuntimeReady()
        {
            // Null asks for the installed runtime; an exception is taken to mean none is found,
            // and the user is offered the download page.
            try { return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString(null)); }
            catch (Exception)
            {
                if (Ask.YesNo("البرنامج محتاج «Microsoft Edge WebView2» وهو مش موجود على الجهاز ده.\n\nتحب تفتح صفحة تحميله من مايكروسوفت؟ بعد التثبيت افتح البرنامج تاني."))
                    Native.Open("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
                // Returning false ends Run without showing the window.
                return false;
            }
        }
    }
}
