// Stand-in for the Unity engine, which can't be had here: only the members that the project's scripts
// and the start call. PlayerLoop is the host's side of it: what Unity's player does each frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using StbImageSharp;

namespace UnityEngine;

public class Object
{
    public static T FindObjectOfType<T>() where T : Object
    {
        // Searches every registered object, inactive ones too, where Unity's FindObjectOfType
        // skips inactive objects by default.
        return PlayerLoop.objects.SelectMany(o => o.components).OfType<T>().FirstOrDefault();
    }

    public static void DontDestroyOnLoad(Object target) { } // one scene: nothing is unloaded
}

public class GameObject : Object
{
    public string name;
    internal readonly List<Component> components = new List<Component>();
    public Transform transform { get; }
    public bool activeSelf { get; private set; } = true;

    public GameObject(string name)
    {
        this.name = name;
        transform = AddComponent<Transform>();
        PlayerLoop.objects.Add(this);
    }

    public void SetActive(bool value) => activeSelf = value;

    public T AddComponent<T>() where T : Component, new()
    {
        T component = new T { gameObject = this };
        components.Add(component);
        (component as MonoBehaviour)?.Send("Awake");
        return component;
    }

    public T GetComponent<T>() where T : Component { return components.OfType<T>().FirstOrDefault(); }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
}

public class Behaviour : Component { }

public class Transform : Component
{
    public Vector3 localPosition;
    public Quaternion rotation = Quaternion.identity;
    public Transform parent;

    public void Rotate(Vector3 eulers) => rotation = rotation * Quaternion.Euler(eulers);
}

public class MonoBehaviour : Behaviour
{
    internal bool started;

    public static void print(object message) => Debug.Log(message);

    public Coroutine StartCoroutine(IEnumerator routine)
    {
        // Starts the routine on an inactive object too, where Unity logs an error and doesn't
        // start it.
        Coroutine coroutine = new Coroutine { owner = this, routine = routine };
        PlayerLoop.coroutines.Add(coroutine);
        coroutine.Step();
        return coroutine;
    }

    public void StopAllCoroutines()
    {
        foreach (Coroutine coroutine in PlayerLoop.coroutines.Where(c => c.owner == this))
            coroutine.done = true;
    }

    public void Invoke(string methodName, float time) => InvokeRepeating(methodName, time, 0);

    public void InvokeRepeating(string methodName, float time, float repeatRate)
    {
        PlayerLoop.invokes.Add(new Invocation { owner = this, name = methodName, at = Time.time + time, rate = repeatRate });
    }

    public bool IsInvoking(string methodName) => PlayerLoop.invokes.Exists(i => i.owner == this && i.name == methodName);

    public void CancelInvoke(string methodName) { PlayerLoop.invokes.RemoveAll(i => i.owner == this && i.name == methodName); }

    // Calls a message or invoked method by name, private ones too; an exception ends only that call.
    internal void Send(string message, params object[] args)
    {
        MethodInfo method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        try { method?.Invoke(this, args); }
        catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
    }
}

public class YieldInstruction { }

public sealed class WaitForSeconds : YieldInstruction
{
    internal readonly float seconds;
    public WaitForSeconds(float seconds) => this.seconds = seconds;
}

public sealed class Coroutine : YieldInstruction
{
    internal MonoBehaviour owner;
    internal IEnumerator routine;
    internal bool done;
    object wait;
    float resumeAt;
    int steppedIn;

    internal bool Ready
    {
        get { return PlayerLoop.frame > steppedIn && Time.time >= resumeAt && !(wait is Coroutine c && !c.done); }
    }

    internal void Step()
    {
        steppedIn = PlayerLoop.frame;
        try
        {
            if (!routine.MoveNext()) { done = true; return; }
            wait = routine.Current;
            resumeAt = wait is WaitForSeconds w ? Time.time + w.seconds : 0;
        }
        catch (Exception e)
        {
            done = true;
            Debug.LogError(e);
        }
    }
}

class Invocation
{
    internal MonoBehaviour owner;
    internal string name;
    internal float at, rate;
}

public static class PlayerLoop
{
    internal static readonly List<GameObject> objects = new List<GameObject>();
    internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
    internal static readonly List<Invocation> invokes = new List<Invocation>();
    internal static int frame;
    internal static bool quitting;

    // Unloads the scene, as before another is built.
    public static void Clear()
    {
        objects.Clear();
        coroutines.Clear();
        invokes.Clear();
        frame = 0;
        quitting = false;
        Cursor.visible = true;
    }

    static List<MonoBehaviour> Behaviours()
    {
        // Only the GameObject's active flag is checked. These behaviours have no enabled flag, so
        // none can be switched off on its own as in Unity.
        return objects.Where(o => o.activeSelf).SelectMany(o => o.components).OfType<MonoBehaviour>().ToList();
    }

    static void Broadcast(string message, params object[] args)
    {
        foreach (MonoBehaviour behaviour in Behaviours())
            behaviour.Send(message, args);
    }

    // Runs one frame; returns false once Application.Quit was called and OnApplicationQuit and OnDisable went out.
    public static bool Frame()
    {
        frame++;
        Input.NextFrame();
        foreach (MonoBehaviour behaviour in Behaviours().Where(b => !b.started))
        {
            behaviour.started = true;
            behaviour.Send("Start");
        }
        if (frame == 1)
            Broadcast("OnApplicationFocus", true);
        Broadcast("Update");
        foreach (Invocation invocation in invokes.ToArray())
        {
            if (!invokes.Contains(invocation) || Time.time < invocation.at)
                continue;
            if (invocation.rate > 0)
                invocation.at += invocation.rate;
            else
                invokes.Remove(invocation);
            invocation.owner.Send(invocation.name);
        }
        foreach (Coroutine coroutine in coroutines.ToArray())
        {
            if (!coroutine.done && coroutine.Ready)
                coroutine.Step();
        }
        coroutines.RemoveAll(c => c.done);
        if (!quitting)
            return true;
        Broadcast("OnApplicationQuit");
        // OnDestroy, which Unity sends after OnDisable at quit, is not sent here.
        Broadcast("OnDisable");
        return false;
    }
}

public static class Time
{
    static readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// Read live from a stopwatch, so it changes within a frame. Unity's Time.time is fixed for the
    /// frame and follows timeScale.
    /// </summary>
    public static float time => (float)clock.Elapsed.TotalSeconds;
}

public enum KeyCode { Escape, F11, F12 }

public static class Input
{
    static readonly HashSet<KeyCode> released = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();

    // The host releases a key: GetKeyUp is true for it during the next frame.
    public static void ReleaseKey(KeyCode key) => released.Add(key);

    internal static void NextFrame()
    {
        up.Clear();
        up.UnionWith(released);
        released.Clear();
    }

    public static bool GetKeyUp(KeyCode key) => up.Contains(key);
}

public static class Cursor { public static bool visible = true; }

public static class Screen
{
    /// <summary>
    /// A fixed size whatever the window, where Unity reports the current resolution.
    /// </summary>
    public static int width => 1920;
    public static int height => 1080;
}

public static class PlayerPrefs
{
    public static void DeleteAll() { } // the stand-in keeps no prefs
}

public static class Debug
{
    public static void Log(object message) => Console.WriteLine(message);
    public static void LogError(object message) => Console.Error.WriteLine(message);
}

public static class Application
{
    public static string dataPath => Path.Combine(AppContext.BaseDirectory, "Data");
    public static string streamingAssetsPath => dataPath + "/StreamingAssets";
    public static void Quit() => PlayerLoop.quitting = true;
}

public static class Mathf
{
    public static float Lerp(float a, float b, float t) => a + (b - a) * Math.Clamp(t, 0f, 1f);
    public static float InverseLerp(float a, float b, float value) => a != b ? Math.Clamp((value - a) / (b - a), 0f, 1f) : 0f;
}

public struct Vector2
{
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
}

public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public static Vector3 zero => new Vector3(0, 0, 0);
    public static Vector3 left => new Vector3(-1, 0, 0);
    public static Vector3 right => new Vector3(1, 0, 0);
    public static Vector3 up => new Vector3(0, 1, 0);
    public static Vector3 down => new Vector3(0, -1, 0);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
}

public struct Quaternion
{
    public float x, y, z, w;
    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public static Quaternion identity => new Quaternion(0, 0, 0, 1);

    // Degrees, turned about z, then x, then y, as in Unity.
    public static Quaternion Euler(Vector3 euler)
    {
        Vector3 h = euler * (MathF.PI / 360);
        return new Quaternion(0, MathF.Sin(h.y), 0, MathF.Cos(h.y)) * new Quaternion(MathF.Sin(h.x), 0, 0, MathF.Cos(h.x)) * new Quaternion(0, 0, MathF.Sin(h.z), MathF.Cos(h.z));
    }

    public static Quaternion operator *(Quaternion a, Quaternion b)
    {
        return new Quaternion(a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
    }
}

public struct Rect
{
    public float x, y, width, height;
    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
}

public class TooltipAttribute : Attribute
{
    public TooltipAttribute(string tooltip) { }
}

public class Camera : Behaviour
{
    public float fieldOfView = 60, aspect;
}

public class CanvasGroup : Behaviour
{
    public float alpha = 1;
}

public class Texture : Object
{
    public int width, height;
}

public class Texture2D : Texture
{
    public Texture2D(int width, int height) { this.width = width; this.height = height; }

    /// <summary>
    /// Keeps only the decoded width and height, while Unity also stores the pixels in the texture.
    /// </summary>
    public bool LoadImage(byte[] data)
    {
        try
        {
            ImageResult image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            width = image.Width;
            height = image.Height;
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}

public class Material : Object
{
    public Texture mainTexture;
}

public class MeshRenderer : Component
{
    /// <summary>
    /// A plain field, where Unity's renderer.material makes a copy of the material for this
    /// renderer on first access.
    /// </summary>
    public Material material = new Material();
}
