/*
 * Places the Unity player window on screen, hides the cursor and taskbar while the app runs, and
 * restores them on exit. Start reads the window rectangle and content size from LocalSetting. A
 * coroutine then waits DelayTimeToMoveWindow seconds before MoveWindow applies them through
 * WindowsAPI, either by screen index or by position. When CreateWindowsMessageWatcher is on,
 * device and display change messages start a repeated window-position check that stops itself
 * after 15 seconds.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using WindowManager;

public class WindowManagerObject : MonoBehaviour
{
    /// <summary>
    /// Instance finds or creates this, and Awake registers the component if none is set yet.
    /// </summary>
    private static WindowManagerObject _instance;

    [Tooltip("是否保留至其他場景?")]
    public bool DontDestroy = true;

    [Tooltip("開啟視窗設定")]
    public Rect Position = new Rect(0, 0, 1024, 768);

    [Tooltip("解析度，與視窗不符合會自動拉伸至視窗大小")]
    public Vector2 ContentSize = new Vector2(1920, 1080);

    public MoveWindowOperation Operation;

    public int ScreenIndex;

    [Tooltip("啟動後多久執行動作?")]
    public float DelayTimeToMoveWindow = 1f;

    [Tooltip("是否強制關閉工具列?")]
    public bool ForceToHideTaskBar = false;

    public bool CreateWindowsMessageWatcher = false;

    public Camera[] _cameras;

    /// <summary>
    /// Created with the component, but only started by LaunchWindowsMessageWatcher.
    /// </summary>
    private WindowsMessageWatcher wmw = new WindowsMessageWatcher();

    /// <summary>
    /// Time.time when the current run of position checks began; CheckWindowPos ends the run more
    /// than 15 seconds after it.
    /// </summary>
    float checkingStartTime = 0f;
    #region Delegates

    public delegate void OnWindowMovedEventHandler();

    #endregion

    #region Event Handlers

    public event OnWindowMovedEventHandler OnWindowMovedEvent;

    #endregion

    #region Properties

    /// <summary>
    /// Never returns null: if the scene has no instance, it creates a GameObject named
    /// WindowManager and adds one.
    /// </summary>
    public static WindowManagerObject Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = FindObjectOfType<WindowManagerObject>();
                if (_instance == null)
                {
                    _instance = new GameObject("WindowManager").AddComponent<WindowManagerObject>();
                }
            }
            return _instance;
        }
    }

    #endregion

    void Awake()
    {
        // With DontDestroy set, the object survives scene loads; _instance is only assigned if
        // nothing registered earlier.
        if (DontDestroy)
        {
            DontDestroyOnLoad(this.gameObject);
        }

        if (_instance == null)
        {
            _instance = this.gameObject.GetComponent<WindowManagerObject>();
        }
    }

    void Start()
    {
        ShowCursor(false);

        if (ForceToHideTaskBar)
            ShowTaskBar(false);
        else
            AutoHideTaskBar(false);

        // set size
        ContentSize = LocalSetting.Default.ContentSize;

        // The inspector values of ContentSize and Position are overwritten here from LocalSetting,
        // so scene edits to them have no effect once Start runs.
        Position.x = LocalSetting.Default.WindowRectangle.X;
        Position.y = LocalSetting.Default.WindowRectangle.Y;
        Position.width = LocalSetting.Default.WindowRectangle.Width;
        Position.height = LocalSetting.Default.WindowRectangle.Height;

        // The move is delayed, while the camera aspect is set straight away.
        StartCoroutine(DelayMoveWindow());

        SetCameraAspect();
    }

    /// <summary>
    /// The aspect comes from ContentSize, not from the window, so 1920 by 1080 gives about 1.78 in
    /// any window and the image is stretched to fit; null entries are skipped.
    /// </summary>
    public void SetCameraAspect()
    {
        for (int count = 0; count < _cameras.Length; count++)
        {
            if (_cameras[count] != null)
            {
                _cameras[count].aspect = ContentSize.x / ContentSize.y;
            }
        }
    }

    public void MoveWindow()
    {
        if (Operation == MoveWindowOperation.ByScreenIndex)
        {
            MoveWindowToScreen(ScreenIndex);

            if (CreateWindowsMessageWatcher)
            {
                // Invoked by name, so renaming LaunchWindowsMessageWatcher breaks this without an
                // error. The watcher starts five seconds after the move, and only in ByScreenIndex
                // mode.
                Invoke("LaunchWindowsMessageWatcher", 5);
            }

            if (OnWindowMovedEvent != null)
                OnWindowMovedEvent();
        }
        else if (Operation == MoveWindowOperation.ByPosition)
        {
            MoveWindow((int)Position.x, (int)Position.y, (int)Position.width, (int)Position.height);
            if (OnWindowMovedEvent != null)
                OnWindowMovedEvent();
        }
    }

    private IEnumerator DelayMoveWindow()
    {
        yield return new WaitForSeconds(DelayTimeToMoveWindow);

        MoveWindow();
    }

    void Update()
    {
        if (Input.GetKeyUp(KeyCode.Escape))
        {
            Debug.Log("Escape");
            // Restores the cursor and taskbar before quitting.
            FinalProcedures();
            QuitApplication();
        }

        if (Input.GetKeyUp(KeyCode.F12))
        {
            ToggleCursorVisible();
        }

        // F11 minimizes the window and gives the desktop its cursor and taskbar back; regaining
        // focus hides the taskbar again in OnApplicationFocus.
        if (Input.GetKeyUp(KeyCode.F11))
        {
            MinimizeUnityMainWindow();
            ShowCursor(true);
            if (ForceToHideTaskBar)
                ShowTaskBar(true);
            else
                AutoHideTaskBar(true);
        }
    }

    void OnApplicationFocus(bool focusStatus)
    {
        if (focusStatus)
        {
            if (ForceToHideTaskBar)
                ShowTaskBar(false);
            else
                AutoHideTaskBar(false);

            if (CreateWindowsMessageWatcher)
            {
                StartCheckingWindowPos();
            }
        }
    }

    void OnApplicationPause(bool pauseStatus)
    {
        // Pausing stops the position checks, and regaining focus starts them again.
        if (pauseStatus && CreateWindowsMessageWatcher)
        {
            StopCheckingWindowPos();
        }
    }

    public void OnApplicationQuit()
    {
        FinalProcedures();
    }

    void FinalProcedures()
    {
        if (CreateWindowsMessageWatcher)
        {
            StopWindowsMessageWatcher();
        }

        if (ForceToHideTaskBar)
            ShowTaskBar(true);
        else
            AutoHideTaskBar(true);
        ShowCursor(true);
    }

    void QuitApplication()
    {
        Application.Quit();
    }

    void MoveWindowToScreen(int screenIndex)
    {
        WindowsAPI.MoveWindowToScreen(screenIndex);
    }

    void MoveWindow(int x, int y, int width, int height)
    {
        WindowsAPI.MoveWindow(x, y, width, height);
    }

    void ShowTaskBar(bool visible)
    {
        WindowsAPI.ShowTaskBar(visible);
    }

    /// <summary>
    /// The parameter means visible: true keeps the taskbar always shown, and false switches it to
    /// auto-hide.
    /// </summary>
    void AutoHideTaskBar(bool visible)
    {
        if (visible)
            WindowsAPI.SetTaskbarState(WindowsAPI.AppBarStates.AlwaysVisible);
        else
            WindowsAPI.SetTaskbarState(WindowsAPI.AppBarStates.AutoHide);
    }

    void ShowCursor(bool visible)
    {
        Cursor.visible = visible;
    }

    void MinimizeUnityMainWindow()
    {
        WindowsAPI.MinimizeUnityMainWindow();
    }

    void ToggleCursorVisible()
    {
        WindowsAPI.ToggleCursorVisible();
    }

    void DeletePlayerPrefs()
    {
        PlayerPrefs.DeleteAll();
    }

    #region Windows Message Watcher

    public void LaunchWindowsMessageWatcher()
    {
        wmw.OnDeviceRemoveComplete += new WindowsMessageWatcher.DeviceRemoveComplete(Wmw_OnDeviceRemoveComplete);
        wmw.OnDeviceArrival += new WindowsMessageWatcher.DeviceArrival(Wmw_OnDeviceArrival);
        wmw.OnDisplayChange += new WindowsMessageWatcher.DisplayChange(Wmw_OnDisplayChange);
        wmw.Start();
    }

    public void StopWindowsMessageWatcher()
    {
        wmw.Stop();
    }

    void Wmw_OnDeviceRemoveComplete()
    {
        StartCheckingWindowPos();
    }

    void Wmw_OnDeviceArrival()
    {
        StartCheckingWindowPos();
    }

    void Wmw_OnDisplayChange()
    {
        StartCheckingWindowPos();
    }

    /// <summary>
    /// Runs every 0.5 seconds from InvokeRepeating, starting one second after
    /// StartCheckingWindowPos, and cancels itself once more than 15 seconds have passed.
    /// </summary>
    void CheckWindowPos()
    {
        WindowsAPI.CheckWindowPos();
        if (Time.time - checkingStartTime > 15)
        {
            StopCheckingWindowPos();
        }
    }

    /// <summary>
    /// A call during an active run neither restarts it nor resets its 15-second window.
    /// </summary>
    public void StartCheckingWindowPos()
    {
        if (!IsInvoking("CheckWindowPos"))
        {
            checkingStartTime = Time.time;
            InvokeRepeating("CheckWindowPos", 1, 0.5f);
        }
    }

    public void StopCheckingWindowPos()
    {
        if (IsInvoking("CheckWindowPos"))
        {
            CancelInvoke("CheckWindowPos");
        }
    }
    #endregion

    /// <summary>
    /// Lists the Unity screen size and each display's name, flags, origin and size, then logs the
    /// text and returns it.
    /// </summary>
    public string GetDisplayInfo()
    {
        System.Text.StringBuilder logInfo = new System.Text.StringBuilder();

        logInfo.AppendFormat("UnityEngine.Screen: {0} x {1}\r\n", Screen.width, Screen.height);

        WindowManager.WindowsAPI.DisplayInfoCollection displays;

        displays = WindowManager.WindowsAPI.GetDisplays();

        logInfo.AppendFormat("{0} Displays\r\n", displays.Count);
        for (int i = 0; i < displays.Count; i++)
        {
            logInfo.AppendFormat("Display[{0}] {1} {2}", i, displays[i].DeviceName, displays[i].Flags);
            logInfo.AppendFormat(" ({0}, {1}) {2} x {3}\r\n", displays[i].MonitorArea.left, displays[i].MonitorArea.top, displays[i].ScreenWidth, displays[i].ScreenHeight);
        }

        Debug.Log(logInfo);
        return logInfo.ToString();
    }
}
