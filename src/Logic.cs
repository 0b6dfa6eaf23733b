/*
 * Holds the pure rules the shell applies: which URLs stay inside the embedded browser and which go
 * to the system handler, which running process names count as screen recorders, how dotted
 * versions compare, and how a string value is pulled from the update JSON. It also carries two
 * page assets. The first is a script injected into every document that installs a blocking overlay
 * reachable as window.__eaGuard. The second is a static offline page whose button posts retry back
 * to the host. Nothing here holds mutable state, so MainForm calls these members freely from event
 * handlers and the timer.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace GarviVik
{
    public static class Logic
    {
        /// <summary>
        /// Start page, and the initial retry target before any allowed navigation is recorded; its
        /// host must be in AllowedHosts or IsAllowed would refuse the very first navigation.
        /// </summary>
        public const string Site = "https://learning-platform.example/";
        /// <summary>
        /// Fetched once per start by MainForm.CheckUpdate, which reads the string fields version
        /// and download from the reply.
        /// </summary>
        public const string UpdateUrl = "https://learning-platform.example/desktop/latest.json";

        /// <summary>
        /// Compared exactly against Uri.Host ignoring case, so any other subdomain of the site is
        /// refused.
        /// </summary>
        public static readonly string[] AllowedHosts = { "learning-platform.example", "www.learning-platform.example" };

        // Screen-recording / casting software. Playback is blocked while any of these run.
        public static readonly HashSet<string> Recorders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "obs", "obs32", "obs64", "obs-browser-page",
            "bdcam", "bandicam", "bdcam_nonadmin",
            "camtasia", "camtasiastudio", "camrecorder", "camtasiarecorder",
            "sharex", "fbrecorder", "flashbackrecorder", "flashbackplayer",
            "apowerrec", "apowersoft", "screenrec", "icecreamscreenrecorder", "recmaster",
            "xsplit.core", "xsplit.broadcaster", "xsplitbroadcaster",
            "action", "actionrecorder", "ezvid", "debut", "screenpresso",
            "snagit32", "snagiteditor", "snagitcapture", "loom", "streamlabs obs", "streamlabs",
            "movavi.screen.recorder", "screenrecorder", "aiscreenrecorder",
            "hypercam", "hypercam2", "hypercam3", "fraps", "dxtory", "mirillis",
            "wondershare democreator", "democreator", "filmora_scrn",
            "screencast-o-matic", "som", "vokoscreen", "simplescreenrecorder", "kazam",
        };

        // Page content is hidden (not unloaded, so the live session survives). Runs before site JS.
        public const string BootScript = @"(function(){
  if (window.__eaGuard) return;
  try { Object.defineProperty(window, 'eaDesktop', { value: Object.freeze({ isDesktop: true, version: '__VER__' }) }); } catch (e) {}
  var current = '';
  function show(name){
    current = name || '';
    var o = document.getElementById('ea-rec-guard');
    if (!current) { if (o) o.remove(); return; }
    document.querySelectorAll('video,audio').forEach(function(m){ try { m.pause(); } catch (e) {} });
    if (!o) {
      o = document.createElement('div'); o.id = 'ea-rec-guard'; o.setAttribute('role','alertdialog');
      o.style.cssText = 'position:fixed;inset:0;z-index:2147483647;background:#050A1F;color:#fff;display:flex;flex-direction:column;align-items:center;justify-content:center;gap:14px;text-align:center;padding:24px;direction:rtl;font-family:Cairo,""Segoe UI"",Tahoma,sans-serif';
      var ic = document.createElement('div'); ic.textContent = '⛔'; ic.style.fontSize = '54px';
      var h = document.createElement('h2'); h.textContent = 'تم إيقاف العرض'; h.style.cssText = 'margin:0;font-size:26px';
      var p = document.createElement('p'); p.style.cssText = 'margin:0;max-width:520px;line-height:1.9;font-size:17px;color:#cdd6ee';
      var b = document.createElement('b'); b.style.cssText = 'color:#F5B700;direction:ltr;unicode-bidi:isolate';
      p.append('اكتشفنا برنامج تسجيل أو بث للشاشة شغال على جهازك: ', b, '. اقفل البرنامج ده خالص والعرض هيرجع لوحده خلال ثواني.');
      o.append(ic, h, p);
    }
    o.querySelector('b').textContent = current;
    (document.body || document.documentElement).appendChild(o);
  }
  Object.defineProperty(window, '__eaGuard', { value: function(n){ if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', function(){ show(n); }, { once: true }); else show(n); } });
  document.addEventListener('play', function(e){ if (current && e.target && e.target.pause) e.target.pause(); }, true);
})();";

        /// <summary>
        /// Loaded with NavigateToString after a failed navigation; the button and the browser's
        /// online event both post the string retry, which MainForm answers by navigating to its
        /// last allowed URL.
        /// </summary>
        public const string OfflineHtml = "<!doctype html><html lang='ar' dir='rtl'><head><meta charset='utf-8'><title>منصة التعلم</title><style>\nhtml,body{height:100%;margin:0}body{background:#0A1A40;color:#fff;font-family:Cairo,'Segoe UI',Tahoma,sans-serif;display:flex;align-items:center;justify-content:center;text-align:center;padding:24px;box-sizing:border-box}\n.box{max-width:460px;display:flex;flex-direction:column;align-items:center;gap:14px}h1{margin:0;font-size:24px}p{margin:0;color:#cdd6ee;line-height:1.9}\nbutton{margin-top:6px;border:0;border-radius:12px;padding:12px 28px;font:800 16px 'Segoe UI',Tahoma,sans-serif;background:#F5B700;color:#0A1A40;cursor:pointer}</style></head>\n<body><div class='box'><div style='font-size:52px'>📡</div><h1>مفيش اتصال بالمنصة</h1><p>اتأكد إن الإنترنت شغال، وبعدين دوس «حاول تاني».</p>\n<button type='button' onclick=\"chrome.webview.postMessage('retry')\">حاول تاني</button></div>\n<script>addEventListener('online',function(){chrome.webview.postMessage('retry')})</script></body></html>";

        // The shell only ever navigates on the allowed hosts over HTTPS. Everything else stays out.
        public static bool IsAllowed(string url)
        {
            Uri u;
            // Null, empty and relative URLs fail to parse and are refused.
            if (!Uri.TryCreate(url ?? string.Empty, UriKind.Absolute, out u)) return false;
            // The scheme is checked before the host, so http on an allowed host is still refused.
            if (u.Scheme != Uri.UriSchemeHttps) return false;
            foreach (var host in AllowedHosts)
                if (string.Equals(u.Host, host, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Decides whether a URL already refused by IsAllowed may be handed to the operating
        /// system; only the listed schemes pass, so javascript:, file: and other schemes are
        /// dropped. The exact-case switch works because Uri normalizes the scheme to lowercase.
        /// </summary>
        public static bool IsExternalOk(string url)
        {
            Uri u;
            if (!Uri.TryCreate(url ?? string.Empty, UriKind.Absolute, out u)) return false;
            switch (u.Scheme)
            {
                case "https": case "http": case "mailto": case "tel": case "whatsapp": case "tg":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns the first matching recorder name, lowercased, or an empty string when none
        /// match; MainForm treats that empty string as not blocked. Names are trimmed and one
        /// trailing .exe is removed, so " OBS64.exe " yields obs64.
        /// </summary>
        public static string MatchRecorder(IEnumerable<string> processNames)
        {
            foreach (var name in processNames)
            {
                var n = (name ?? string.Empty).Trim();
                if (n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) n = n.Substring(0, n.Length - 4);
                if (Recorders.Contains(n)) return n.ToLowerInvariant();
            }
            return string.Empty;
        }

        // Dotted versions compared numerically, missing or non-numeric parts count as zero.
        public static bool Newer(string candidate, string current)
        {
            var a = (candidate ?? string.Empty).Split('.');
            var b = (current ?? string.Empty).Split('.');
            for (var i = 0; i < 3; i++)
            {
                int x = 0, y = 0;
                // A failed parse leaves 0 in the out variable, so 1.0.x compares equal to 1.0.0.
                if (i < a.Length) int.TryParse(a[i], out x);
                if (i < b.Length) int.TryParse(b[i], out y);
                if (x != y) return x > y;
            }
            return false;
        }

        public static string JsonString(string json, string key)
        {
            // Finds the first "key": "value" pair anywhere in the text with a regex, not a JSON
            // parser, so nesting is ignored and a number or missing key yields an empty string.
            // The capture accepts backslash escapes, which Regex.Unescape then turns back into
            // characters.
            var m = Regex.Match(json ?? string.Empty, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            return m.Success ? Regex.Unescape(m.Groups[1].Value) : string.Empty;
        }

        // A quoted, HTML-safe JavaScript literal of arbitrary text.
        public static string JsString(string s)
        {
            // The result is spliced into script by MainForm.Guard, so it must be a complete
            // literal including both quotes.
            var sb = new StringBuilder("\"");
            foreach (var ch in s ?? string.Empty)
            {
                if (ch == '"' || ch == '\\') sb.Append('\\').Append(ch);
                else if (ch < 0x20 || ch == '<' || ch == '>' || ch == '&' || ch == '\u2028' || ch == '\u2029') sb.AppendFormat("\\u{0:x4}", (int)ch);
                else sb.Append(ch);
            }
            return sb.Append('"').ToString();
        }
    }
}
