/*
 * Wraps user32 and shell32 calls that move and minimize the Unity player window, show or set the
 * taskbar, toggle the cursor and list monitors. Both windows are looked up by class name on every
 * use. MoveWindow records the requested rectangle in a static shared by all callers, and
 * CheckWindowPos moves the window back whenever it differs from that rectangle, doing nothing
 * before the first move. MoveWindowToScreen indexes the list GetDisplays builds in
 * EnumDisplayMonitors order.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace WindowManager
{
    public enum MoveWindowOperation
    {
        ByScreenIndex,
        ByPosition
    }

    public static class WindowsAPI
    {
        /// <summary>
        /// Flags that SetTaskbarState places in APPBARDATA.lParam for ABM_SETSTATE.
        /// </summary>
        public enum AppBarStates
        {
            AutoHide = 0x01,
            AlwaysVisible = 0x02
        }

        /// <summary>
        /// Field order matches the Win32 RECT that the calls fill. Right and bottom lie just past
        /// the area, so right - left is the width.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int left, top, right, bottom;
        }

        /// <summary>
        /// Sequential layout mirrors the shell's APPBARDATA. cbSize must hold its marshalled size,
        /// as SetTaskbarState sets it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct APPBARDATA
        {
            public int cbSize;
            public IntPtr hWnd;
            public uint uCallbackMessage, uEdge;
            public RECT rc;
            public IntPtr lParam;
        }

        /// <summary>
        /// CharSet.Auto here and on GetMonitorInfo keeps szDevice's character width matched.
        /// Setting cbSize to this struct's size asks for the device name besides the rectangles.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct MONITORINFOEX
        {
            public int cbSize;
            public RECT rcMonitor, rcWork;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szDevice;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CURSORINFO
        {
            public int cbSize, flags;
            public IntPtr hCursor;
            /// <summary>
            /// x and y lay out like the two ints of a Win32 POINT.
            /// </summary>
            public int x, y;
        }

        public class DisplayInfo
        {
            public string DeviceName;
            public uint Flags;
            public RECT MonitorArea;
            public int ScreenWidth, ScreenHeight;
        }

        public class DisplayInfoCollection : List<DisplayInfo> { }

        public delegate bool MonitorEnumDelegate(IntPtr hMonitor, IntPtr hdcMonitor, ref RECT lprcMonitor, IntPtr dwData);

        /// <summary>
        /// SW_ values are ShowWindow commands, ABM_ values are SHAppBarMessage messages, and
        /// CURSOR_SHOWING is a bit of CURSORINFO.flags.
        /// </summary>
        public const int GWLP_WNDPROC = -4, SW_HIDE = 0, SW_SHOW = 5, SW_MINIMIZE = 6, CURSOR_SHOWING = 1, ABM_GETSTATE = 4, ABM_SETSTATE = 10;

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        [DllImport("user32.dll")]
        public static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);
        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);
        [DllImport("user32.dll")]
        public static extern int ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")]
        public static extern int ShowCursor(bool bShow);
        [DllImport("user32.dll")]
        public static extern bool GetCursorInfo(ref CURSORINFO pci);
        [DllImport("user32.dll")]
        public static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip, MonitorEnumDelegate lpfnEnum, IntPtr dwData);
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFOEX lpmi);
        [DllImport("user32.dll")]
        public static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);
        [DllImport("user32.dll")]
        public static extern IntPtr CallWindowProc(IntPtr lpPrevWndFunc, IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
        [DllImport("shell32.dll")]
        public static extern IntPtr SHAppBarMessage(uint dwMessage, ref APPBARDATA pData);

        private static RECT? lastPosition;

        public static IntPtr UnityMainWindow
        {
            // FindWindow returns IntPtr.Zero when no window has this class, and callers pass that
            // handle on unchanged.
            get { return FindWindow("UnityWndClass", null); }
        }

        public static IntPtr TaskBar
        {
            get { return FindWindow("Shell_TrayWnd", null); }
        }

        public static void MoveWindow(int x, int y, int width, int height)
        {
            // Stored before the move, so CheckWindowPos keeps asking for it even if this move
            // fails. For example, (100, 50, 800, 600) is kept as left 100, top 50, right 900,
            // bottom 650.
            lastPosition = new RECT { left = x, top = y, right = x + width, bottom = y + height };
            MoveWindow(UnityMainWindow, x, y, width, height, true);
        }

        public static void MoveWindowToScreen(int index)
        {
            // Monitors are enumerated anew on each call, and an index past the end throws
            // ArgumentOutOfRangeException.
            RECT area = GetDisplays()[index].MonitorArea;
            MoveWindow(area.left, area.top, area.right - area.left, area.bottom - area.top);
        }

        public static void CheckWindowPos()
        {
            RECT current;
            // RECT.Equals is the default comparison of all four fields by value, so any move or
            // resize away from the stored rectangle triggers a move back.
            if (lastPosition == null || !GetWindowRect(UnityMainWindow, out current) || current.Equals(lastPosition.Value))
                return;
            RECT place = lastPosition.Value;
            MoveWindow(place.left, place.top, place.right - place.left, place.bottom - place.top);
        }

        public static void ShowTaskBar(bool visible)
        {
            ShowWindow(TaskBar, visible ? SW_SHOW : SW_HIDE);
        }

        public static void SetTaskbarState(AppBarStates state)
        {
            APPBARDATA data = new APPBARDATA { cbSize = Marshal.SizeOf<APPBARDATA>(), hWnd = TaskBar, lParam = (IntPtr)state };
            SHAppBarMessage(ABM_SETSTATE, ref data);
        }

        public static void MinimizeUnityMainWindow()
        {
            ShowWindow(UnityMainWindow, SW_MINIMIZE);
        }

        public static void ToggleCursorVisible()
        {
            CURSORINFO info = new CURSORINFO { cbSize = Marshal.SizeOf<CURSORINFO>() };
            GetCursorInfo(ref info);
            // Asks to show a hidden cursor and hide a shown one. ShowCursor moves a display
            // counter by one, and the cursor shows while the counter is zero or more, so one call
            // flips it only from 0 or -1.
            ShowCursor((info.flags & CURSOR_SHOWING) == 0);
        }

        public static DisplayInfoCollection GetDisplays()
        {
            DisplayInfoCollection displays = new DisplayInfoCollection();
            // The callback runs during EnumDisplayMonitors, so the list is complete when it
            // returns. A monitor whose GetMonitorInfo fails is left out, which shifts the later
            // indexes.
            EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, delegate (IntPtr hMonitor, IntPtr hdcMonitor, ref RECT lprcMonitor, IntPtr dwData)
            {
                MONITORINFOEX info = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
                if (GetMonitorInfo(hMonitor, ref info))
                {
                    displays.Add(new DisplayInfo
                    {
                        DeviceName = info.szDevice,
                        Flags = info.dwFlags,
                        MonitorArea = info.rcMonitor,
                        ScreenWidth = info.rcMonitor.right - info.rcMonitor.left,
                        ScreenHeight = info.rcMonitor.bottom - info.rcMonitor.top
                    });
                }
                return true;
            }, IntPtr.Zero);
            return displays;
        }
    }
}
