/*
 * Wraps the Win32 calls and message boxes used across the app. Ask shows right-to-left error and
 * yes/no dialogs under a fixed caption. Native excludes a window from screen capture, sets DPI
 * awareness before any window exists, brings an already running instance to the front, and opens
 * URLs through the shell.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace GarviVik
{
    internal static class Ask
    {
        /// <summary>
        /// Combined so Arabic text reads and aligns right to left.
        /// </summary>
        private const MessageBoxOptions Rtl = MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign;

        public static void Error(string msg)
        {
            MessageBox.Show(msg, "منصة التعلم", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, Rtl);
        }

        public static bool YesNo(string msg, IWin32Window owner = null)
        {
            // With an owner, the dialog is modal to that window, as for the update prompt; without
            // one, it can be shown before any form exists.
            return (owner == null
                ? MessageBox.Show(msg, "منصة التعلم", MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, Rtl)
                : MessageBox.Show(owner, msg, "منصة التعلم", MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, Rtl)) == DialogResult.Yes;
        }
    }

    internal static class Native
    {
        [DllImport("user32.dll")]
        private static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint affinity);

        // Per-monitor v2, falls back to machine wide awareness.
        [DllImport("user32.dll")]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr value);

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string cls, string title);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr h);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr h, int cmd);

        private const uint WDA_MONITOR = 0x1;
        private const uint WDA_EXCLUDEFROMCAPTURE = 0x11;

        public static void ProtectFromCapture(IntPtr h)
        {
            // WDA_EXCLUDEFROMCAPTURE removes the window from captures; if that call fails,
            // WDA_MONITOR is tried so the content shows only on the monitor itself.
            if (!SetWindowDisplayAffinity(h, WDA_EXCLUDEFROMCAPTURE))
                SetWindowDisplayAffinity(h, WDA_MONITOR);
        }

        public static void DpiAware()
        {
            // -4 is the per-monitor v2 context; if the function is missing or returns false, the
            // older system-wide call is used.
            try { if (SetProcessDpiAwarenessContext(new IntPtr(-4))) return; } catch { }
            try { SetProcessDPIAware(); } catch { }
        }

        public static void FocusExisting(string title)
        {
            // Looks the window up by exact title, so the title Program passes must match
            // MainForm's Text.
            var h = FindWindow(null, title);
            if (h != IntPtr.Zero)
            {
                // 9 is SW_RESTORE, which un-minimizes the window before it is brought forward.
                ShowWindow(h, 9);
                SetForegroundWindow(h);
            }
        }

        public static void Open(string url)
        {
            // Launch errors, such as no handler registered for the scheme, are swallowed.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }
    }
}
