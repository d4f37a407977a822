// The start: does Unity's part and no more. It builds the scene that the scripts' fields expect, runs the
// player loop, and turns each typed line into the user's input, printing what the screen would show.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading;
using RenderHeads.Media.AVProVideo;
using UnityEngine;
using UnityEngine.UI;
using WindowManager;

/// <summary>
/// Build must run first: Type, Call and Show read the fields it fills.
/// </summary>
public static class Scene
{
    /// <summary>
    /// Each component gets its own GameObject, whose constructor registers it with the player loop.
    /// </summary>
    static T Add<T>(string name) where T : Component, new() { return new GameObject(name).AddComponent<T>(); }

    public static MediaManager Build()
    {
        // Empties the loop's lists so that a second Build doesn't leave the old objects for
        // FindObjectOfType, which takes the first match.
        PlayerLoop.Clear();
        Camera cam = Add<Camera>("Main Camera");
        WindowManagerObject windowManager = Add<WindowManagerObject>("WindowManager");
        windowManager._cameras = new[] { cam };
        windowManager.Operation = MoveWindowOperation.ByPosition;
        Add<ExecuteBatch>("ExecuteBatch");
        MediaManager media = Add<MediaManager>("MediaManager");
        media.player = Add<MediaPlayer>("MediaPlayer");
        media.video = new GameObject("Video");
        media.picture = Add<MeshRenderer>("Picture");
        media.slider = Add<Slider>("Slider");
        media.slider.transform.parent = new GameObject("SliderBar").transform;
        media.sideBtn = Add<RawImage>("SideButton");
        media.playBtn = Add<RawImage>("PlayButton");
        media.nextBtn = new GameObject("NextButton");
        media.preBtn = new GameObject("PreButton");
        media.texture_play = new Texture2D(1, 1);
        media.texture_pause = new Texture2D(1, 1);
        media.texture_x = new Texture2D(1, 1);
        media.texture_y = new Texture2D(1, 1);
        media.cam = cam;
        media.infoBox = Add<Image>("InfoBox");
        media.title = Add<TMPro.TextMeshProUGUI>("Title");
        media.body = Add<TMPro.TextMeshProUGUI>("Body");
        media.loading = Add<CanvasGroup>("Loading");
        media.loadingText = Add<Text>("LoadingText");
        return media;
    }

    // What the user's line does: a key, the slider, a load, or a button's call on the component that has it.
    public static string Type(MediaManager media, string line)
    {
        // At most three words, and the third keeps its inner spaces: "LoadVideo 1 C:/my
        // clips/a.mp4" gives LoadVideo, 1 and "C:/my clips/a.mp4". A blank line splits into no
        // words and does nothing.
        string[] words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        KeyCode key;
        if (words.Length == 0)
            return null;
        // Enum.TryParse is case-sensitive and also takes numbers, so "F12" and "2" both release
        // F12, while "f12" falls through to Call.
        if (words.Length == 1 && Enum.TryParse(words[0], out key))
            Input.ReleaseKey(key);
        else if (words[0] == "Slider" && words.Length == 2)
        {
            // The Slider here is a plain field with no change event, so SetVideoProgress is called
            // by hand. A bad number throws, and Main reports it.
            media.slider.value = float.Parse(words[1]);
            media.SetVideoProgress();
        }
        else if (words[0] == "LoadVideo" && words.Length == 3)
            media.StartCoroutine(media.LoadVideo(new MediaManager.File { type = int.Parse(words[1]), path = words[2], title = words[2] }));
        else if (words[0] == "LoadPicture" && words.Length == 2)
            media.StartCoroutine(media.LoadPicture(new MediaManager.File { type = 4, path = words[1], title = words[1] }));
        else
            return Call(words);
        return null;
    }

    static string Call(string[] words)
    {
        // The window manager is searched before MediaManager.Instance, so a method name found on
        // both runs only on the window manager.
        foreach (MonoBehaviour component in new MonoBehaviour[] { UnityEngine.Object.FindObjectOfType<WindowManagerObject>(), MediaManager.Instance })
        {
            // DeclaredOnly keeps inherited calls such as StartCoroutine out of reach. Of the
            // non-public methods, only OnApplication messages can be typed, and the number of
            // words after the name must equal the parameter count.
            MethodInfo method = component.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .FirstOrDefault(m => m.Name == words[0] && (m.IsPublic || m.Name.StartsWith("OnApplication")) && m.GetParameters().Length == words.Length - 1);
            if (method == null)
                continue;
            Type type = method.GetParameters().Select(p => p.ParameterType).FirstOrDefault();
            // Only the first parameter is filled, from the second word: enums by member name,
            // other types through Convert.ChangeType, so "OnApplicationFocus false" passes the
            // bool false.
            object[] args = type == null ? new object[0] : new[] { type.IsEnum ? Enum.Parse(type, words[1]) : Convert.ChangeType(words[1], type) };
            method.Invoke(component, args);
            return null;
        }
        return "Can't use: " + string.Join(" ", words);
    }

    public static string Show(MediaManager media)
    {
        MediaPlayer player = media.player;
        Quaternion rot = media.cam.transform.rotation;
        return string.Format("[screen] {0:F2} / {1:F2} s {2}, side {3}, slider {4:F2}, fov {5}, rotation ({6:F3}, {7:F3}, {8:F3}, {9:F3}), info {10} \"{11}\"",
            player.Control.GetCurrentTimeMs() / 1000, player.Info.GetDurationMs() / 1000, player.Control.IsPlaying() ? "playing" : "paused",
            media.side, media.slider.value, media.cam.fieldOfView, rot.x, rot.y, rot.z, rot.w, media.infoBox.gameObject.activeSelf ? "shown" : "hidden", media.title.text);
    }
}

static class Program
{
    static void Main()
    {
        MediaManager media = Scene.Build();
        BlockingCollection<string> lines = new BlockingCollection<string>();
        // Console.ReadLine blocks, so a background thread fills the queue while frames keep
        // running. CompleteAdding at the end of input lets the loop see IsCompleted.
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
                lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();
        Console.WriteLine("Type a key (Escape, F11, F12), Slider 0.5, LoadVideo TYPE URL, LoadPicture PATH or a button's call such as PauseVideo.");
        string typed = null;
        // Frame returns false only after Application.Quit, which is called here once input has
        // ended and the queue is empty.
        while (PlayerLoop.Frame())
        {
            // The line taken in the previous pass has had one more frame run by now, so its key
            // release, Update and any due coroutines show in the printed state.
            if (typed != null)
                Console.WriteLine(Scene.Show(media));
            typed = null;
            // Waits up to 16 ms for a line, which paces idle frames at about 60 a second.
            if (lines.TryTake(out typed, 16))
            {
                try
                {
                    string answer = Scene.Type(media, typed);
                    if (answer != null)
                        Console.WriteLine(answer);
                }
                catch (Exception e) { Console.WriteLine("Can't use: " + typed + " (" + e.GetBaseException().Message + ")"); }
            }
            else if (lines.IsCompleted)
                Application.Quit();
        }
    }
}
