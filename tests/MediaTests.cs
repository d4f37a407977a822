using System.IO;
using UnityEngine;
using Xunit;

public class MediaTests
{
    static MediaManager.File Video(int type, string path) { return new MediaManager.File { type = type, path = path, title = "Turntable", body = "720 frames" }; }

    // Waits for the running LoadVideo (the first one from Start too) to finish.
    public static void Finish(MediaManager media)
    {
        Host.Run(10, () => media.loading.alpha == 0);
        Host.Run(1.1f);
    }

    static void Load(MediaManager media, MediaManager.File file)
    {
        media.StartCoroutine(media.LoadVideo(file));
        Finish(media);
    }

    [Fact]
    public void StartPlaysConfiguredVideoLoopingFromCache()
    {
        MediaManager media = Host.Scene();
        int mark = Host.Mark;
        Host.Run(10, () => Host.Since(mark).Contains("ReadyToPlay"));
        Host.Run(1.2f);
        Assert.Equal(LocalSetting.Default.InfoBoxPos.x, media.infoBox.transform.localPosition.x);
        Assert.Single(Directory.GetFiles("VideoCache"));
        Assert.True(media.player.Control.IsPlaying());
        media.player.Control.Seek(28790);
        Host.Run(0.2f);
        Assert.InRange(media.player.Control.GetCurrentTimeMs(), 100, 1000);
    }

    [Fact]
    public void LoadVideoDownloadsReusesAndRefusesFiles()
    {
        MediaManager media = Host.Scene();
        Finish(media);
        Directory.Delete("VideoCache", true);
        media.StartCoroutine(media.LoadVideo(Video(0, Host.Video)));
        Assert.Equal("Turntable downloading...", media.loadingText.text);
        Finish(media);
        Assert.Equal(0, media.loading.alpha);
        Assert.Equal("720 frames", media.body.text);
        Assert.Equal(28800, media.player.Info.GetDurationMs());
        Assert.False(media.player.Control.IsPlaying());
        media.SetFrame(400);
        Host.Run(0.05f);
        Assert.Equal(0, media.player.Control.GetCurrentTimeMs());

        int mark = Host.Mark;
        Load(media, Video(0, Host.Video));
        Assert.DoesNotContain("Requesting!", Host.Since(mark));
        File.WriteAllText(Directory.GetFiles("VideoCache")[0], "broken");
        Load(media, Video(0, Host.Video));
        Assert.Contains("Requesting!", Host.Since(mark));
        Assert.Equal(28800, media.player.Info.GetDurationMs());

        Load(media, Video(1, Host.Server + "/missing.mp4"));
        Assert.Equal(0, media.player.Info.GetDurationMs());
        Assert.Contains("影片下載失敗", Host.Since(mark));
        mark = Host.Mark;
        Load(media, Video(1, Host.Server + "/notes.txt"));
        Assert.Contains(".TXT格式不正確", Host.Since(mark));

        string wget = Application.streamingAssetsPath + "/wget.exe";
        File.Move(wget, wget + ".off");
        try { Load(media, Video(0, Host.Server + "/other.mp4")); }
        finally { File.Move(wget + ".off", wget); }
        Assert.True(media.loading.alpha == 0 && !ExecuteBatch.instance.isSuccess);
    }

    [Fact]
    public void DownloadRunningAtQuitIsKilled()
    {
        Host.Scene();
        System.Net.Sockets.TcpListener silent = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        silent.Start();
        ExecuteBatch.instance.StartCoroutine(ExecuteBatch.instance.DoDownload("Temp.mp4", "http://" + silent.LocalEndpoint + "/"));
        Host.Run(0.5f);
        System.Diagnostics.Process wget = (System.Diagnostics.Process)typeof(ExecuteBatch).GetField("process", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(ExecuteBatch.instance);
        Application.Quit();
        Host.Run(1);
        Assert.True(wget.WaitForExit(2000));
        silent.Stop();
    }
}

public class ControlTests
{
    [Fact]
    public void PlaybackControlsStayWithinSide()
    {
        MediaManager media = Host.Scene();
        RenderHeads.Media.AVProVideo.MediaPlayer player = media.player;
        MediaTests.Finish(media);
        media.StartCoroutine(media.LoadVideo(new MediaManager.File { type = 0, path = Host.Video }));
        MediaTests.Finish(media);
        media.PauseVideo();
        Assert.True(player.Control.IsPlaying() && media.playBtn.texture == media.texture_pause && !media.nextBtn.activeSelf);
        media.PauseVideo();
        Assert.True(!player.Control.IsPlaying() && media.playBtn.texture == media.texture_play && media.preBtn.activeSelf);

        media.SetFrame(0);
        media.NextFrame();
        Assert.Equal(40, player.Control.GetCurrentTimeMs());
        media.CtrlInput(MediaManager.Direction.Left);
        media.PreFrame();
        Assert.Equal(14400, player.Control.GetCurrentTimeMs());
        media.slider.value = 0.5f;
        media.SetVideoProgress();
        Assert.Equal(7210, player.Control.GetCurrentTimeMs());
        Host.Run(0.05f);
        media.SetFrame(100);
        media.SetVideoProgress();
        Assert.Equal(4000, player.Control.GetCurrentTimeMs());

        media.ChangeSide();
        Assert.True(media.side == MediaManager.Side.Y && media.sideBtn.texture == media.texture_x && !media.slider.transform.parent.gameObject.activeSelf);
        Host.Run(5, () => player.Control.GetCurrentTimeMs() > 14440);
        Host.Run(0.05f);
        float ms = player.Control.GetCurrentTimeMs();
        Host.Run(0.5f);
        Assert.InRange(player.Control.GetCurrentTimeMs() - ms, 150, 400);
        media.SetFrame(720);
        Host.Run(0.05f);
        Assert.InRange(player.Control.GetCurrentTimeMs(), 14440, 14500);
        Assert.InRange(media.slider.value, 0, 0.01f);

        media.PauseVideo();
        media.SetFrame(361);
        media.PreFrame();
        Assert.Equal(28760, player.Control.GetCurrentTimeMs());
        media.CtrlInput(MediaManager.Direction.Down);
        media.NextFrame();
        Assert.Equal(14440, player.Control.GetCurrentTimeMs());
        media.CtrlInput(MediaManager.Direction.NoMove);
        Assert.Equal(14440, player.Control.GetCurrentTimeMs());
    }

    [Fact]
    public void PictureLoadsAndCameraAndInfoBoxAnswer()
    {
        MediaManager media = Host.Scene();
        media.SetCameraFov(1);
        media.StartCoroutine(media.LoadPicture(new MediaManager.File { type = 4, path = Host.Server + "/pano.png", title = "Pano", body = "Body" }));
        Assert.True(media.picture.gameObject.activeSelf && !media.video.activeSelf && media.cam.fieldOfView == 60);
        Assert.Equal(8, media.picture.material.mainTexture.width);
        media.CtrlInput(MediaManager.Direction.Right);
        Assert.Equal(Quaternion.Euler(Vector3.up * LocalSetting.Default.CameraAngle).y, media.cam.transform.rotation.y, 3);
        for (int i = 0; i < 20; i++)
            media.SetCameraFov(1);
        Assert.Equal(51, media.cam.fieldOfView);
        for (int i = 0; i < 30; i++)
            media.SetCameraFov(-1);
        Assert.Equal(69, media.cam.fieldOfView);
        media.CameraReset();
        Assert.True(media.cam.fieldOfView == 60 && media.cam.transform.rotation.w == 1);

        media.ShowText();
        Assert.False(media.infoBox.gameObject.activeSelf);
        media.ShowText();
        Assert.True(media.infoBox.gameObject.activeSelf);
        media.HideText();
        Assert.False(media.infoBox.gameObject.activeSelf);
        media.SetText("", "Other");
        Assert.True(media.title.text == "Pano" && media.body.text == "Other");

        media = Host.Scene();
        File.WriteAllText("broken.png", "not a picture");
        int mark = Host.Mark;
        foreach (string path in new[] { "pano.gif", Host.Server + "/missing.png", "broken.png" })
            media.StartCoroutine(media.LoadPicture(new MediaManager.File { type = 4, path = path }));
        Assert.Null(media.picture.material.mainTexture);
        Assert.Matches("(?s)格式不正確.*Can't fetch.*Can't decode", Host.Since(mark));
        media.StartCoroutine(media.LoadPicture(new MediaManager.File { type = 4, path = Host.Media + "/pano.png" }));
        Assert.Equal(4, media.picture.material.mainTexture.height);
    }
}
