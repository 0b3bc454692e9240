/*
 * Saves and restores the game window's position on Windows through user32 calls, keeping values in
 * PlayerPrefs under keys prefixed "win_". SaveNow records either a maximized flag or the window's
 * normal bounds. RestoreOrCenter runs after a short delay and, in order of preference, maximizes
 * the window, moves it to the saved top-left, or centres it in the nearest monitor's work area
 * using the outer size derived from the requested client size, then checks the result once more a
 * moment later.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Assets.Scripts.Configuration
{
    public static class WindowPlacement
    {
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOZORDER = 0x0004;
        private const uint SWP_NOACTIVATE = 0x0010;

        private const int SW_MAXIMIZE = 3;
        private const int SW_RESTORE = 9;

        private const int GWL_STYLE = -16;
        private const int GWL_EXSTYLE = -20;
        private const uint MONITOR_DEFAULTTONEAREST = 0x00000002;

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int X;
            public int Y;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WINDOWPLACEMENT
        {
            public int length;
            public int flags;
            public int showCmd;
            public POINT ptMinPosition;
            public POINT ptMaxPosition;
            public RECT rcNormalPosition;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct MONITORINFO
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public int dwFlags;
        }

        [DllImport("user32.dll")] private static extern IntPtr GetActiveWindow();
        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hWnd, out RECT r);
        [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")] private static extern bool IsZoomed(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern bool GetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT lpwndpl);
        [DllImport("user32.dll")] private static extern uint GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll")] private static extern bool AdjustWindowRectEx(ref RECT lpRect, uint dwStyle, bool bMenu, uint dwExStyle);
        [DllImport("user32.dll")] private static extern uint GetDpiForWindow(IntPtr hwnd);
        [DllImport("user32.dll")] private static extern bool AdjustWindowRectExForDpi(ref RECT lpRect, uint dwStyle, bool bMenu, uint dwExStyle, uint dpi);
        [DllImport("user32.dll")] private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);
        [DllImport("user32.dll")] private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

        private static string P(string key) => "win_" + key;

        public static void SaveNow()
        {
            var hWnd = GetActiveWindow();
            if (hWnd == IntPtr.Zero) return;

            // A maximized window records only the flag; the previously saved normal bounds are
            // left as they were.
            if (IsZoomed(hWnd))
            {
                PlayerPrefs.SetInt(P("Max"), 1);
                return;
            }

            // length must hold the struct size before the call, as GetWindowPlacement requires.
            var wp = new WINDOWPLACEMENT { length = Marshal.SizeOf<WINDOWPLACEMENT>() };
            // rcNormalPosition gives the restored bounds even while the window is minimized;
            // GetWindowRect is used only if this call fails.
            if (GetWindowPlacement(hWnd, ref wp))
            {
                PlayerPrefs.SetInt(P("Max"), 0);
                PlayerPrefs.SetInt(P("L"), wp.rcNormalPosition.Left);
                PlayerPrefs.SetInt(P("T"), wp.rcNormalPosition.Top);
                // Width and height are stored as Right − Left and Bottom − Top, e.g. Left 100 and
                // Right 1396 give 1296.
                PlayerPrefs.SetInt(P("W"), wp.rcNormalPosition.Right - wp.rcNormalPosition.Left);
                PlayerPrefs.SetInt(P("H"), wp.rcNormalPosition.Bottom - wp.rcNormalPosition.Top);
            }
            else if (GetWindowRect(hWnd, out var r))
            {
                PlayerPrefs.SetInt(P("Max"), 0);
                PlayerPrefs.SetInt(P("L"), r.Left);
                PlayerPrefs.SetInt(P("T"), r.Top);
                PlayerPrefs.SetInt(P("W"), r.Right - r.Left);
                PlayerPrefs.SetInt(P("H"), r.Bottom - r.Top);
            }
        }

        public static void RestoreOrCenter(int clientW, int clientH)
        {
            // The 0.15 s real-time delay lets a resolution change made just before this call take
            // effect before the window is moved.
            Delayed.Run(0.15f, () =>
            {
                var hWnd = GetActiveWindow();
                // GetActiveWindow returns zero when this thread owns no active window, and then
                // nothing is restored.
                if (hWnd == IntPtr.Zero) return;

                if (PlayerPrefs.GetInt(P("Max"), 0) == 1)
                {
                    ShowWindow(hWnd, SW_MAXIMIZE);
                    return;
                }

                int L = PlayerPrefs.GetInt(P("L"), int.MinValue);
                int T = PlayerPrefs.GetInt(P("T"), int.MinValue);
                int W = PlayerPrefs.GetInt(P("W"), 0);
                int H = PlayerPrefs.GetInt(P("H"), 0);

                // Saved bounds count only when L and T were actually stored (int.MinValue marks
                // absent) and W and H are positive; SWP_NOSIZE applies just the position, so the
                // size comes from the earlier resolution change.
                if (L != int.MinValue && T != int.MinValue && W > 0 && H > 0)
                {
                    ShowWindow(hWnd, SW_RESTORE);
                    SetWindowPos(hWnd, IntPtr.Zero, L, T, 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
                    return;
                }

                uint style = GetWindowLong(hWnd, GWL_STYLE);
                uint exStyle = GetWindowLong(hWnd, GWL_EXSTYLE);
                // The requested client size is grown to the outer window size, borders and caption
                // included, so centring uses the real footprint.
                var rc = new RECT { Left = 0, Top = 0, Right = clientW, Bottom = clientH };

                // If GetDpiForWindow or AdjustWindowRectExForDpi is missing from user32, the call
                // throws and the DPI-unaware version is used instead.
                try
                {
                    uint dpi = GetDpiForWindow(hWnd);
                    AdjustWindowRectExForDpi(ref rc, style, false, exStyle, dpi);
                }
                catch
                {
                    AdjustWindowRectEx(ref rc, style, false, exStyle);
                }

                int totalW = rc.Right - rc.Left;
                int totalH = rc.Bottom - rc.Top;

                var hMonitor = MonitorFromWindow(hWnd, MONITOR_DEFAULTTONEAREST);
                var mi = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
                if (!GetMonitorInfo(hMonitor, ref mi)) return;

                int workW = mi.rcWork.Right - mi.rcWork.Left;
                int workH = mi.rcWork.Bottom - mi.rcWork.Top;

                // Example: a 1920×1040 work area at (0,0) and a 1296×807 window give x = 312, y =
                // 116; a window larger than the work area is pinned to its top-left by Math.Max.
                int x = mi.rcWork.Left + Math.Max(0, (workW - totalW) / 2);
                int y = mi.rcWork.Top + Math.Max(0, (workH - totalH) / 2);

                ShowWindow(hWnd, SW_RESTORE);
                SetWindowPos(hWnd, IntPtr.Zero, x, y, 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);

                // A second pass 50 ms later measures the actual window and re-centres it in the
                // same work area if the first estimate was off.
                Delayed.Run(0.05f, () =>
                {
                    if (!GetWindowRect(hWnd, out var r2)) return;

                    int winW = r2.Right - r2.Left;
                    int winH = r2.Bottom - r2.Top;

                    int cx = mi.rcWork.Left + Math.Max(0, (workW - winW) / 2);
                    int cy = mi.rcWork.Top + Math.Max(0, (workH - winH) / 2);

                    if (cx != r2.Left || cy != r2.Top)
                        SetWindowPos(hWnd, IntPtr.Zero, cx, cy, 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
                });
            });
        }
    }
}
