using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// Runs the scene as the start does, against the media server stand-in on 127.0.0.1, and keeps the console's log.
static class Host
{
    public static readonly string Media, Server, Video;
    static readonly StringWriter log = new StringWriter();
    static readonly TextWriter writer = TextWriter.Synchronized(log);

    static Host()
    {
        Console.SetOut(writer);
        Console.SetError(writer);
        string root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs")))
            root = Path.GetDirectoryName(root.TrimEnd('/'));
        Media = Path.Combine(root, "stubs", "media");
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        Process server = Process.Start(new ProcessStartInfo("python3", $"-m http.server {port} --bind 127.0.0.1 --directory \"{Media}\"") { RedirectStandardError = true, RedirectStandardOutput = true });
        server.BeginErrorReadLine();
        AppDomain.CurrentDomain.ProcessExit += (s, e) => server.Kill();
        Server = "http://127.0.0.1:" + port;
        Video = Server + "/system/vr_materials/videos/000/000/249/original/1.mp4";
        for (int i = 0; i < 100 && !Listening(port); i++)
            Thread.Sleep(100);
    }

    static bool Listening(int port)
    {
        try { new TcpClient("127.0.0.1", port).Dispose(); return true; }
        catch (SocketException) { return false; }
    }

    public static MediaManager Scene()
    {
        LocalSetting.Default.MediaServer = Server;
        if (Directory.Exists("VideoCache"))
            Directory.Delete("VideoCache", true);
        return global::Scene.Build();
    }

    // Runs frames for that many seconds, or until the condition holds; false when the loop quit.
    public static bool Run(float seconds, Func<bool> until = null)
    {
        float end = Time.time + seconds;
        while (Time.time < end && (until == null || !until()))
        {
            if (!PlayerLoop.Frame())
                return false;
            Thread.Sleep(5);
        }
        return true;
    }

    public static int Mark { get { return Since(0).Length; } }
    public static string Since(int mark) { lock (writer) return log.ToString().Substring(mark); }
}
