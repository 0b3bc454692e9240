/*
 * Replaces the main window's procedure on Windows so the window cannot be resized below a minimum
 * client size, and so window placement and the windowed snapshot are saved when a move or resize
 * ends, when the window closes and when it is destroyed. Awake starts a coroutine that waits for
 * the process's main window handle and then hooks. OnDestroy, OnApplicationQuit and the destroy
 * messages unhook by putting the previous procedure back. Hook state and the delegate are static
 * and shared, while the minimum size comes from the latest instance.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Runtime.InteropServices;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Assets.Scripts.Configuration
{
    public class WindowingMinSize : MonoBehaviour
    {
        // Default client-area logical resolution for the 1280x768 clamp.
        public int MinimumClientWidth = 1280;
        public int MinimumClientHeight = 768;

        // WinAPI constants
        private const int WindowLongWindowProcedure = -4;
        private const int WindowLongStyle = -16;
        private const int WindowLongExtendedStyle = -20;

        /// <summary>
        /// WM_GETMINMAXINFO, the message where the minimum tracking size is raised.
        /// </summary>
        private const uint MessageGetMinMaxInfo = 0x0024;
        private const uint MessageDestroy = 0x0002; // Fallback: some window types do not deliver WM_NCDESTROY to the hooked WndProc.
        private const uint MessageNonClientDestroy = 0x0082; // Standard final-destroy signal for top-level windows.
        private const uint MessageSize = 0x0005;           // Detect Maximize/Restore (user-triggered).
        private const uint MessageExitSizeMove = 0x0232;   // WM_EXITSIZEMOVE
        private const uint MessageClose = 0x0010;          // WM_CLOSE

        private const int SizeMaximized = 2;

        /// <summary>
        /// Signature of the window procedure that native code calls through the installed function
        /// pointer.
        /// </summary>
        private delegate IntPtr WindowProcedureDelegate(IntPtr windowHandle, uint message, IntPtr wParam, IntPtr lParam);

        // Static delegate & hook state
        private static WindowProcedureDelegate windowProcedureDelegateInstance = null;
        /// <summary>
        /// Hook state is static because WindowProcedure is static and receives no instance; it is
        /// shared by every WindowingMinSize in the process.
        /// </summary>
        private static IntPtr previousWindowProcedure = IntPtr.Zero;
        private static IntPtr mainWindowHandle = IntPtr.Zero;
        private static bool isHooked = false;
        /// <summary>
        /// The instance whose minimum client size the window procedure reads.
        /// </summary>
        private static WindowingMinSize instance = null;

        // ---------------------------
        // P/Invoke
        // ---------------------------
        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr", SetLastError = true)]
        private static extern IntPtr SetWindowLongPtr(IntPtr windowHandle, int index, IntPtr newLong);

        /// <summary>
        /// CallWindowProc hands messages on to the replaced procedure so normal window behaviour
        /// continues.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "CallWindowProc", SetLastError = true)]
        private static extern IntPtr CallWindowProc(
            IntPtr previousWindowFunction,
            IntPtr windowHandle,
            uint message,
            IntPtr wParam,
            IntPtr lParam
        );

        [DllImport("user32.dll", EntryPoint = "AdjustWindowRectEx", SetLastError = true)]
        static extern bool AdjustWindowRectEx(ref RectStruct rectangle, uint style, bool hasMenu, uint extendedStyle);

        [DllImport("user32.dll")]
        private static extern uint GetWindowLong(IntPtr windowHandle, int index);

        [StructLayout(LayoutKind.Sequential)]
        struct WINDOWPLACEMENT
        {
            public int length;
            public int flags;
            public int showCmd;
            public PointStruct ptMinPosition;
            public PointStruct ptMaxPosition;
            public RectStruct rcNormalPosition;
        }

        [DllImport("user32.dll")]
        private static extern bool GetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT lpwndpl);

        [DllImport("user32.dll")]
        static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

        [DllImport("user32.dll")]
        static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        struct MONITORINFO
        {
            public Int32 cbSize;
            public RectStruct rcMonitor;
            public RectStruct rcWork;
            public Int32 dwFlags;
        }

        [DllImport("user32.dll")]
        static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

        [StructLayout(LayoutKind.Sequential)]
        private struct PointStruct
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// Field order must match the native MINMAXINFO exactly, since it is read from and written
        /// back to lParam as raw memory.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MinMaxInfo
        {
            public PointStruct Reserved;         // 2 ints = 8 bytes
            public PointStruct MaximumSize;      // 2 ints = 8 bytes
            public PointStruct MaximumPosition;  // 2 ints = 8 bytes
            public PointStruct MinimumTrackSize; // 2 ints = 8 bytes
            public PointStruct MaximumTrackSize; // 2 ints = 8 bytes

            // Total = 40 bytes (10 ints)
        }

        [StructLayout(LayoutKind.Sequential)]
        struct RectStruct
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        // ---------------------------
        // Lifecycle
        // ---------------------------
        private void Awake()
        {
            DontDestroyOnLoad(gameObject);

            // The last instance to run Awake becomes the one whose minimum size is used.
            instance = this;
            // Kept in a static field so the garbage collector cannot reclaim the delegate while
            // native code calls through its function pointer. It is made once, so a later
            // instance's Awake keeps the delegate that an installed hook calls through.
            windowProcedureDelegateInstance ??= new WindowProcedureDelegate(WindowProcedure);

            StartCoroutine(EnsureHookCoroutine());
        }

        private IEnumerator EnsureHookCoroutine()
        {
            // MainWindowHandle can be zero until the window exists, so the loop polls once per
            // frame and hooks as soon as a handle appears.
            while (mainWindowHandle == IntPtr.Zero)
            {
                mainWindowHandle = Process.GetCurrentProcess().MainWindowHandle;
                if (mainWindowHandle == IntPtr.Zero)
                    yield return null; // until the pointer becomes available
            }

            Hook();
        }

        private void OnDestroy()
        {
            // Only the current instance clears the static reference, so destroying an older
            // instance leaves a newer one in place.
            if (instance == this)
                instance = null;

            Unhook();
        }

        private void OnApplicationQuit()
        {
            // Each save is wrapped separately so a failure in one still lets the other run and the
            // hook be removed.
            try { WindowPlacement.SaveNow(); } catch { }
            try { Windowing.SaveWindowedSnapshotNow(); } catch { }
            Unhook();
        }

        // ---------------------------
        // Hook/Unhook
        // ---------------------------
        private static void Hook()
        {
            // A second hook would store this class's own procedure as the previous one, so
            // forwarding would call itself.
            if (isHooked || mainWindowHandle == IntPtr.Zero)
                return;

            // SetWindowLongPtr returns the procedure it replaced; a zero result leaves isHooked
            // false, so Unhook later does nothing.
            previousWindowProcedure = SetWindowLongPtr(
                mainWindowHandle,
                WindowLongWindowProcedure,
                Marshal.GetFunctionPointerForDelegate(windowProcedureDelegateInstance)
            );

            if (previousWindowProcedure != IntPtr.Zero)
                isHooked = true;
        }

        private static void Unhook()
        {
            if (!isHooked || mainWindowHandle == IntPtr.Zero || previousWindowProcedure == IntPtr.Zero)
                return;

            // Restore the previous WndProc and clear state.
            SetWindowLongPtr(
                mainWindowHandle,
                WindowLongWindowProcedure,
                previousWindowProcedure
            );

            isHooked = false;
            previousWindowProcedure = IntPtr.Zero;
            // Clearing the handle makes a later EnsureHookCoroutine look the handle up again
            // before hooking.
            mainWindowHandle = IntPtr.Zero;
        }

        // ---------------------------
        // WndProc
        // ---------------------------
        private static IntPtr WindowProcedure(
            IntPtr windowHandle,
            uint message,
            IntPtr wParam,
            IntPtr lParam
        )
        {
            // Read first, since Unhook below clears it before the message is forwarded.
            var previous = previousWindowProcedure;
            // This message is answered here and not forwarded to the previous procedure.
            if (message == MessageGetMinMaxInfo)
            {
                // Current window style
                uint style = GetWindowLong(windowHandle, WindowLongStyle);
                uint exStyle = GetWindowLong(windowHandle, WindowLongExtendedStyle);

                // Client rect -> full window rect (tamanho total incluindo bordas/menu)
                int clientWidth = InstanceWidth;
                int clientHeight = InstanceHeight;

                var cliente = new RectStruct { Left = 0, Top = 0, Right = clientWidth, Bottom = clientHeight };
                // AdjustWindowRectEx grows the client rectangle by the frame for the current
                // style, e.g. a 1280×768 client with 8-pixel borders and a 31-pixel caption
                // becomes 1296×807.
                AdjustWindowRectEx(ref cliente, style, false, exStyle);

                int requiredWidth = cliente.Right - cliente.Left;
                int requiredHeight = cliente.Bottom - cliente.Top;

                // Read the current MINMAXINFO and raise the minimum track size.
                var minMaxInfo = Marshal.PtrToStructure<MinMaxInfo>(lParam);
                // The minimum is only raised, never lowered, so a larger limit already in the
                // structure stays.
                if (minMaxInfo.MinimumTrackSize.X < requiredWidth)
                    minMaxInfo.MinimumTrackSize.X = requiredWidth;
                if (minMaxInfo.MinimumTrackSize.Y < requiredHeight)
                    minMaxInfo.MinimumTrackSize.Y = requiredHeight;

                // Write the updated structure back.
                Marshal.StructureToPtr(minMaxInfo, lParam, false);

                // For WM_GETMINMAXINFO, return 0.
                return IntPtr.Zero;
            }

            // Save whenever the user exits move/size (drag edge or title bar release).
            if (message == MessageExitSizeMove)
            {
                // Saving at the end of each drag or resize records the placement the user settled
                // on.
                try { WindowPlacement.SaveNow(); } catch { }
                try { Windowing.SaveWindowedSnapshotNow(); } catch { }
            }

            // Save whenever the window is closing (pre-destroy).
            if (message == MessageClose)
            {
                try { WindowPlacement.SaveNow(); } catch { }
                try { Windowing.SaveWindowedSnapshotNow(); } catch { }
            }

            // Canonical final-destroy signal for top-level windows.
            if (message == MessageNonClientDestroy)
            {
                try { WindowPlacement.SaveNow(); } catch { }
                try { Windowing.SaveWindowedSnapshotNow(); } catch { }
                // After unhooking, the message is still forwarded below through the saved previous
                // pointer, so the window finishes its own destroy handling.
                Unhook();
            }

            // Defensive fallback; some window types still funnel destroy via WM_DESTROY.
            if (message == MessageDestroy)
            {
                try { WindowPlacement.SaveNow(); } catch { }
                try { Windowing.SaveWindowedSnapshotNow(); } catch { }
                // WM_DESTROY arrives before WM_NCDESTROY, so unhooking here sends the later
                // message straight to the restored procedure and the saves are not repeated.
                Unhook();
            }

            return CallWindowProc(previous, windowHandle, message, wParam, lParam);
        }

        /// <summary>
        /// Falls back to 1280×768 when no instance is alive.
        /// </summary>
        private static int InstanceWidth =>
            instance != null ? instance.MinimumClientWidth : 1280;

        private static int InstanceHeight =>
            instance != null ? instance.MinimumClientHeight : 768;
    }
}
