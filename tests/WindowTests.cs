using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using WindowManager;
using Xunit;
using static WindowManager.WindowsAPI;

public class WindowTests
{
    static RECT Window()
    {
        RECT rect;
        GetWindowRect(UnityMainWindow, out rect);
        return rect;
    }

    static long TaskbarState()
    {
        APPBARDATA data = new APPBARDATA();
        return (long)SHAppBarMessage(ABM_GETSTATE, ref data);
    }

    static bool CursorShown()
    {
        CURSORINFO info = new CURSORINFO();
        GetCursorInfo(ref info);
        return info.flags == CURSOR_SHOWING;
    }

    [Fact]
    public void SettingsAreWrittenWithDefaultsBackedUpAndRecovered()
    {
        FieldInfo cached = typeof(LocalSetting).GetField("_defaultInstance", BindingFlags.NonPublic | BindingFlags.Static);
        string path = Path.Combine(Application.dataPath, "localSetting.xml"), backup = Path.ChangeExtension(path, "bak");
        File.Delete(path);
        File.Delete(backup);
        cached.SetValue(null, null);
        Assert.Equal(5, LocalSetting.Default.CameraAngle);
        Assert.Equal(9120, LocalSetting.Default.WindowRectangle.Width);
        Assert.True(File.Exists(backup));

        File.WriteAllText(path, File.ReadAllText(path).Replace(">5<", ">7<"));
        cached.SetValue(null, null);
        Assert.Equal(7, LocalSetting.Default.CameraAngle);

        File.WriteAllText(path, "not xml");
        cached.SetValue(null, null);
        Assert.Equal(7, LocalSetting.Default.CameraAngle);
        Assert.Contains(">7<", File.ReadAllText(path));
    }

    [Fact]
    public void StartMovesWindowAndKeysRestoreAndQuit()
    {
        ShowWindow(UnityMainWindow, SW_SHOW); // the user restores what F11 minimised before
        MediaManager media = Host.Scene();
        WindowManagerObject manager = UnityEngine.Object.FindObjectOfType<WindowManagerObject>();
        bool moved = false;
        manager.OnWindowMovedEvent += () => moved = true;
        Host.Run(3, () => moved);
        LocalSetting.Rectangle place = LocalSetting.Default.WindowRectangle;
        Assert.Equal(new RECT { left = place.X, top = place.Y, right = place.X + place.Width, bottom = place.Y + place.Height }, Window());
        Assert.False(Cursor.visible);
        Assert.Equal((long)AppBarStates.AutoHide, TaskbarState());
        Assert.Equal(LocalSetting.Default.ContentSize.x / LocalSetting.Default.ContentSize.y, media.cam.aspect);
        Assert.Contains(@"Display[1] \\.\DISPLAY2 0 (1920, 0) 1920 x 1080", manager.GetDisplayInfo());

        bool shown = CursorShown();
        Input.ReleaseKey(KeyCode.F12);
        Host.Run(0.05f);
        Assert.NotEqual(shown, CursorShown());

        Input.ReleaseKey(KeyCode.F11);
        Host.Run(0.05f);
        Assert.Equal(-32000, Window().left);
        Assert.True(Cursor.visible);
        Assert.Equal((long)AppBarStates.AlwaysVisible, TaskbarState());
        Scene.Type(media, "OnApplicationFocus true");
        Assert.Equal((long)AppBarStates.AutoHide, TaskbarState());

        Cursor.visible = false;
        Input.ReleaseKey(KeyCode.Escape);
        Assert.False(Host.Run(1));
        Assert.True(Cursor.visible);
        Assert.Equal((long)AppBarStates.AlwaysVisible, TaskbarState());
    }

    [Fact]
    public void WatcherPutsWindowBackOnScreenAfterDisplayOrDeviceChanges()
    {
        ShowWindow(UnityMainWindow, SW_SHOW);
        MediaManager media = Host.Scene();
        WindowManagerObject manager = UnityEngine.Object.FindObjectOfType<WindowManagerObject>();
        manager.Operation = MoveWindowOperation.ByScreenIndex;
        manager.ScreenIndex = 1;
        manager.ForceToHideTaskBar = true;
        manager.CreateWindowsMessageWatcher = true;
        float start = Time.time;
        Host.Run(1);
        Assert.Equal(0, ShowWindow(TaskBar, SW_HIDE));
        Assert.True(manager.IsInvoking("CheckWindowPos"));
        Host.Run(20, () => !manager.IsInvoking("CheckWindowPos"));
        Assert.InRange(Time.time - start, 15, 17);
        RECT screen = new RECT { left = 1920, top = 0, right = 3840, bottom = 1080 };
        Assert.Equal(screen, Window());

        MoveWindow(UnityMainWindow, 10, 10, 640, 480, true);
        SendMessage(UnityMainWindow, WindowsMessageWatcher.WM_DISPLAYCHANGE, IntPtr.Zero, IntPtr.Zero);
        Host.Run(1.6f);
        Assert.Equal(screen, Window());
        Scene.Type(media, "OnApplicationPause true");
        Assert.False(manager.IsInvoking("CheckWindowPos"));
        foreach (int device in new[] { WindowsMessageWatcher.DBT_DEVICEARRIVAL, WindowsMessageWatcher.DBT_DEVICEREMOVECOMPLETE })
        {
            SendMessage(UnityMainWindow, WindowsMessageWatcher.WM_DEVICECHANGE, (IntPtr)device, IntPtr.Zero);
            Assert.True(manager.IsInvoking("CheckWindowPos"));
            manager.StopCheckingWindowPos();
        }

        Input.ReleaseKey(KeyCode.F11);
        Host.Run(0.05f);
        Assert.NotEqual(0, ShowWindow(TaskBar, SW_SHOW));
        Application.Quit();
        Assert.False(Host.Run(1));
        SendMessage(UnityMainWindow, WindowsMessageWatcher.WM_DISPLAYCHANGE, IntPtr.Zero, IntPtr.Zero);
        Assert.False(manager.IsInvoking("CheckWindowPos"));
    }
}
