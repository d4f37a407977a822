/*
 * Plays downloaded videos and panoramic pictures on one display, and turns remote-control input
 * into playback steps or camera rotation. LoadVideo caches each video in a VideoCache folder,
 * downloading a missing one through ExecuteBatch first, then opens it in the AVProVideo player;
 * LoadPicture hands image paths to PanoLoader instead. Point-cloud and 3D videos are treated as
 * 720 frames split into two halves. The side field picks which half CheckVideoState keeps playback
 * and the slider within. ChangeSide fast-forwards to the other half through CheckVideoSide, and
 * StopAllCoroutines is called before each new checking loop so an old loop stops.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

public class MediaManager : MonoBehaviour
{
    private static MediaManager instance;
    public RenderHeads.Media.AVProVideo.MediaPlayer player;
    public GameObject video;
    public MeshRenderer picture;

    #region Enums
    /// Enums
    

    public enum Side {
        X = 0,
        Y = 361
    }

    /// <summary>
    /// The numeric values match File.type, which LoadVideo and LoadPicture cast straight to this
    /// enum.
    /// </summary>
    public enum FileType
    {
        PointCloud = 0,
        Video_3D = 1,
        Video_360 = 2,
        Video_VR = 3,
        Picture = 4
    }

    public enum Direction {
        NoMove = 0,
        Up = 1,
        Down = 2,
        Left = 3,
        Right = 4
    };

    /// <summary>
    /// Describes one media item. type holds a FileType value as a plain int, and an empty title or
    /// body leaves the current info text unchanged (see SetText).
    /// </summary>
    public class File {
        public int type;
        public string title = "", thumb = "", path = "", body = "", execute_path = "";
    }

    public class CtrlOrder {
        public Direction dir;
        public bool playOrPause = false;
        public bool changeSide = false;
        public bool showInfo = false;
        public bool syncFrame = false;
        public int frame;
    }

    public Side side;

    /// <summary>
    /// Set after a video opens, with msPerFrame = videoLength / 720. For example, a 72000 ms video
    /// gives 100 ms per frame, so side X covers 0 to 36000 ms and side Y starts at 36100 ms.
    /// </summary>
    public float videoLength, msPerFrame;
    private float currentFrame;
    public const int FrameCount = 720;
    /// <summary>
    /// CameraRot adds to this and rebuilds the rotation from it, and CameraReset zeroes it together
    /// with the camera.
    /// </summary>
    private Vector3 camRot = Vector3.zero;
   

    public Slider slider;
    public RawImage sideBtn, playBtn;

    public GameObject nextBtn, preBtn;

    public Texture2D texture_play, texture_pause, texture_x, texture_y;

    #endregion

    #region Singleton
    //確保類別中只有實例
    public static MediaManager Instance {
        // Falls back to a scene search on first use; if none is found it only prints a message and
        // returns null.
        get {
            if (instance == null) {
                instance = FindObjectOfType<MediaManager>();
                if (instance == null)
                    print("請設定VideoManager程式碼");
            }
            return instance;
        }
    }

    #endregion

    public FileType fileType;

    float progress;
    public Camera cam;

    public Image infoBox;
    public TMPro.TextMeshProUGUI title, body;

    public CanvasGroup loading;
    public Text loadingText;

    /// <summary>
    /// Starts with a fixed Video_360 item (type 2) from the media server, so something plays before
    /// any input arrives.
    /// </summary>
    void Start () {
        infoBox.transform.localPosition = LocalSetting.Default.InfoBoxPos;
        player.Events.AddListener(OnMediaPlayerEvent);
        File firstVideo = new File();
        firstVideo.type = 2;
        firstVideo.path = LocalSetting.Default.MediaServer + "/system/vr_materials/videos/000/000/249/original/1.mp4";
        StartCoroutine(LoadVideo(firstVideo));
    }
    
    void Update () {

    }
    /// <summary>
    /// Runs every frame until StopAllCoroutines is called. On side X, playing past frame 361
    /// rewinds to the start; on side Y, reaching the end seeks back to frame 361, so each half
    /// loops on its own. progress mirrors the slider so SetVideoProgress can tell these updates
    /// from the user's.
    /// </summary>
    IEnumerator CheckVideoState(){
        while (true) {
            float ms = player.Control.GetCurrentTimeMs();
            switch (side) {
                case Side.X:
                    if (ms > (int)Side.Y * msPerFrame)
                        player.Rewind(false);
                    slider.value = progress = Mathf.InverseLerp(0, 360 * msPerFrame, ms);
                    break;
                case Side.Y:
                    if (ms >= videoLength)
                        SetFrame((int)Side.Y);
                    slider.value = progress = Mathf.InverseLerp((int)Side.Y * msPerFrame, videoLength, ms);
                    break;
            }
            yield return 0;
        }
    }
    IEnumerator WaitAndCheckVideoState() {
        yield return new WaitForSeconds (1f);
        videoLength = player.Info.GetDurationMs();
        msPerFrame = videoLength / FrameCount;
        StartCoroutine(CheckVideoState());
    }

    /// <summary>
    /// Order matters: the camera is reset and the player stopped before the file is opened, and the
    /// duration is read only after a one-second wait that follows opening.
    /// </summary>
    public IEnumerator LoadVideo(File fo) {
        CameraReset();
        fileType = (FileType)fo.type;
        player.Stop();

        video.SetActive(true);
        picture.gameObject.SetActive(false);

        string extension = System.IO.Path.GetExtension(fo.path);
        extension = extension.ToUpper();
        if (extension == ".MOV" || extension == ".AVI" || extension == ".MP4")
        {
            // A relative path, so the cache sits under the process's working directory.
            System.IO.DirectoryInfo cache = new System.IO.DirectoryInfo("VideoCache");
            if (!cache.Exists)
            {
                cache.Create();
            }
            // The cache key is the whole source path made into a file name, so the same path
            // always maps to the same cached file. The download goes to a per-extension Temp file
            // and is moved into place only on success.
            string filename = cache.FullName + "/" + MakeValidFileName(fo.path);
            string tempFile = cache.FullName + "/Temp" + extension;
            bool fileExist = System.IO.File.Exists(filename);

            bool openFileResult = false;

            if (fileExist)
            {
                // A cached file that the player cannot open is treated as missing and downloaded
                // again.
                openFileResult = player.OpenVideoFromFile(RenderHeads.Media.AVProVideo.MediaPlayer.FileLocation.AbsolutePathOrURL, new System.IO.FileInfo(filename).FullName, false);
                if (!openFileResult)
                {
                    print("影片已存在但無法開啟，嘗試重新下載影片...");
                    fileExist = false;
                }
            }
                
            if (!fileExist)
            {
                // Both files are removed first; File.Move throws if filename already exists.
                if (System.IO.File.Exists(tempFile))
                {
                    System.IO.File.Delete(tempFile);
                }
                if (System.IO.File.Exists(filename))
                {
                    System.IO.File.Delete(filename);
                }
                loadingText.text = fo.title + " downloading...";
                loading.alpha = 1;
                Debug.Log("Requesting!" + filename);
                // Waits for the wget process to finish; isSuccess is read only after this yield,
                // so it reflects this download.
                yield return StartCoroutine(ExecuteBatch.instance.DoDownload(tempFile, fo.path));
                if (ExecuteBatch.instance.isSuccess)
                {
                    System.IO.File.Move(tempFile, filename);
                }
                else
                {
                    print("影片下載失敗");
                }
                Debug.Log("Request finished!");
            }
            else
            {
                Debug.Log(filename + " exist!");
            }
            // Point-cloud and 3D videos open without autoplay at the PlayBack rate; 360 and VR
            // videos start playing at PlayBackVR.
            if (fileType == FileType.PointCloud || fileType == FileType.Video_3D)
            {
                player.OpenVideoFromFile(RenderHeads.Media.AVProVideo.MediaPlayer.FileLocation.AbsolutePathOrURL, new System.IO.FileInfo(filename).FullName, false);
                player.Control.SetPlaybackRate(LocalSetting.Default.PlayBack);
            }
            else
            {
                player.OpenVideoFromFile(RenderHeads.Media.AVProVideo.MediaPlayer.FileLocation.AbsolutePathOrURL, new System.IO.FileInfo(filename).FullName, true);
                player.Control.SetPlaybackRate(LocalSetting.Default.PlayBackVR);
            }
            loading.alpha = 0;
        }
        else
        {
            print(extension + "格式不正確");
        }
        SetText(fo.title, fo.body);
        yield return new WaitForSeconds(1);
        // Stops any checking loop left from the previous media before a new one is started.
        StopAllCoroutines();
        // Read after the one-second wait, once the player has had time to open the file.
        videoLength = player.Info.GetDurationMs();
        msPerFrame = videoLength / FrameCount;
        // Only frame-based videos get the half-looping CheckVideoState with player looping off;
        // 360 and VR videos loop as a whole.
        if (fileType == FileType.Video_3D || fileType == FileType.PointCloud)
        {
            StartCoroutine(CheckVideoState());
            player.Control.SetLooping(false);
        }
        else
        {
            player.Control.SetLooping(true);
        }

        yield return 0;
    }

    /// <summary>
    /// Replaces each run of characters that are invalid in a file name, and trailing dots, with a
    /// single underscore; on Windows "a:b/c.mp4" becomes "a_b_c.mp4".
    /// </summary>
    private static string MakeValidFileName(string name)
    {
        string invalidChars = System.Text.RegularExpressions.Regex.Escape(new string(
                                  System.IO.Path.GetInvalidFileNameChars()));
        string invalidRegStr = string.Format(@"([{0}]*\.+$)|([{0}]+)", invalidChars);

        return System.Text.RegularExpressions.Regex.Replace(name, invalidRegStr, "_");
    }

    /// <summary>
    /// Also stops the checking coroutines and the player, because a picture hides the video object.
    /// Only JPG, PNG and BMP paths are passed to PanoLoader.
    /// </summary>
    public IEnumerator LoadPicture(File fo) {
        CameraReset();
        fileType = (FileType)fo.type;
        StopAllCoroutines();
        player.Stop();

        video.SetActive(false);
        picture.gameObject.SetActive(true);

        string extension = System.IO.Path.GetExtension(fo.path);
        extension = extension.ToUpper();
        if (extension == ".JPG" || extension == ".PNG" || extension == ".BMP") {
            PanoLoader.RequestImage(fo.path, picture);
        } else {
            print("格式不正確");
        }

        SetText(fo.title, fo.body);
        yield return new WaitForSeconds (1f);
        yield return 0;
    }

    /// <summary>
    /// Called when the slider changes. A value equal to progress came from the checking loops, so
    /// nothing is sought. Otherwise the slider maps into the current half, is floored to a whole
    /// frame and offset a quarter frame in: with 100 ms per frame on side X, 0.5 gives 18000 ms,
    /// frame 180, and a seek to 18025 ms.
    /// </summary>
    public void SetVideoProgress () {
        if (slider.value == progress) return;
        float ms = 0;
        switch (side) {
            case Side.X:
                ms = Mathf.Lerp(0, 360 * msPerFrame, slider.value);
                break;
            case Side.Y:
                ms = Mathf.Lerp((int)Side.Y * msPerFrame, videoLength, slider.value);
                break;
        }
        ms = (int)(ms / msPerFrame);
        ms = ms * msPerFrame + (msPerFrame / 4);
        player.Control.Seek(ms);
    }

    /// <summary>
    /// Frame numbers follow Side: 0 to 360 for X, 361 and up for Y.
    /// </summary>
    public void SetFrame (int frame) {
        player.Control.Seek(frame * msPerFrame);
    }

    /// <summary>
    /// The side button shows the side you can switch to. Playback runs at 10 times speed, with the
    /// slider and frame buttons hidden, until CheckVideoSide sees that the new half has been
    /// reached.
    /// </summary>
    public void ChangeSide () {
        if (side == Side.X) {
            side = Side.Y;
            sideBtn.texture = texture_x;
        } else {
            side = Side.X;
            sideBtn.texture = texture_y;
        }
        StopAllCoroutines();
        StartCoroutine(CheckVideoSide());
        slider.transform.parent.gameObject.SetActive(false);
        player.Play();
        nextBtn.SetActive(false);
        preBtn.SetActive(false);
        playBtn.texture = texture_pause;
        player.Control.SetPlaybackRate(10);
    }

    /// <summary>
    /// Waits for playback to enter the chosen half. For X, fast-forwarding from side Y runs to the
    /// end and is rewound to 0; for Y, it passes once the time exceeds frame 361. It then hands
    /// over to CheckVideoState and restores the normal rate for the file type.
    /// </summary>
    IEnumerator CheckVideoSide () {

        bool pass = false; 
        while (!pass) {
            float ms = player.Control.GetCurrentTimeMs ();
            switch (side) {
                case Side.X :
                    if (ms < 360 * msPerFrame)
                        pass = true;
                    if (ms >= videoLength) player.Rewind (false);
                    slider.value = progress = Mathf.InverseLerp(0, 360 * msPerFrame, ms);
                    break;

                case Side.Y :
                    if (ms > (int)Side.Y * msPerFrame)
                        pass = true;
                    slider.value = progress = Mathf.InverseLerp((int)Side.Y * msPerFrame, videoLength, ms);
                    break;
            }
            yield return 0;
        }
        StartCoroutine(CheckVideoState());
        if (fileType == FileType.PointCloud || fileType == FileType.Video_3D)
        {
            player.Control.SetPlaybackRate(LocalSetting.Default.PlayBack);
        }
        else
        {
                player.Control.SetPlaybackRate(LocalSetting.Default.PlayBackVR);
        }
    }

    /// <summary>
    /// Returns to a level view at a 60-degree field of view, which SetCameraFov then moves one
    /// degree at a time.
    /// </summary>
    public void CameraReset () {
        cam.transform.rotation = Quaternion.identity;
        camRot = Vector3.zero;
        cam.fieldOfView = 60;
    }

    public void CameraRot (Vector3 rot) {
        camRot += rot;
        cam.transform.rotation = Quaternion.Euler(camRot);
    }

    /// <summary>
    /// Only the sign of fov is used: a negative value widens the view and a positive one narrows it
    /// by one degree. Starting from 60, the bounds keep it between 51 and 69.
    /// </summary>
    public void SetCameraFov (float fov) {
        if (fov < 0 && cam.fieldOfView + 1 < 70)
        {
            cam.fieldOfView += 1;
        }
        if (fov > 0 && cam.fieldOfView - 1 > 50)
        {
            cam.fieldOfView -= 1;
        }
    }

    public void ShowText () {
        if (infoBox.gameObject.activeSelf) {
            HideText();
            return;
        }
        infoBox.gameObject.SetActive(true);
    }

    /// <summary>
    /// Empty strings keep the current text, so callers can update the title or the body alone.
    /// </summary>
    public void SetText (string t, string i)
    {
        if (t != "")
            title.text = t;
        if (i != "")
            body.text = i;
    }

    public void HideText () {
        infoBox.gameObject.SetActive(false);
    }

    /// <summary>
    /// Frame-based videos step frames (up and left go back, down and right go forward); 360, VR and
    /// picture modes rotate the camera by CameraAngle degrees instead.
    /// </summary>
    public void CtrlInput(Direction dir) {
        if (fileType == FileType.PointCloud || fileType == FileType.Video_3D) {
            switch (dir) {
                case Direction.NoMove:
                    break;
                case Direction.Up:
                    PreFrame();
                    break;
                case Direction.Down:
                    NextFrame();
                    break;
                case Direction.Left:
                    PreFrame();
                    break;
                case Direction.Right:
                    NextFrame();
                    break;
            }
        }
        if(fileType == FileType.Video_360 || fileType == FileType.Video_VR|| fileType == FileType.Picture)
        {
            switch (dir)
            {
                case Direction.NoMove:
                    break;
                case Direction.Up:
                    CameraRot(Vector3.left * LocalSetting.Default.CameraAngle);
                    break;
                case Direction.Down:
                    CameraRot(Vector3.right * LocalSetting.Default.CameraAngle);
                    break;
                case Direction.Left:
                    CameraRot(Vector3.down * LocalSetting.Default.CameraAngle);
                    break;
                case Direction.Right:
                    CameraRot(Vector3.up * LocalSetting.Default.CameraAngle);
                    break;
            }
        }
    }


    /// <summary>
    /// The frame-step buttons are shown only while paused.
    /// </summary>
    public void PauseVideo () {
        if (player.Control.IsPlaying()) {
            player.Pause();
            playBtn.texture = texture_play;
            nextBtn.SetActive(true);
            preBtn.SetActive(true);
        } else {
            player.Play();
            playBtn.texture = texture_pause;
            nextBtn.SetActive(false);
            preBtn.SetActive(false);
        }
    }

    /// <summary>
    /// Wraps within the current half: on X, stepping past frame 361 returns to 0; on Y, stepping
    /// past the end returns to frame 361.
    /// </summary>
    public void NextFrame () {
        float ms = player.Control.GetCurrentTimeMs();
        ms += msPerFrame;
        switch (side) {
            case Side.X :
                if (ms > (int)Side.Y * msPerFrame)
                    ms = 0;
                break;

            case Side.Y :
                if (ms > videoLength)
                    ms = (int)Side.Y * msPerFrame;
                break;
        }
        player.Control.Seek(ms);
    }

    /// <summary>
    /// Wraps backwards within the half: going below 0 on X lands on frame 360, and going below
    /// frame 361 on Y lands 40 ms before the end.
    /// </summary>
    public void PreFrame () {
        float ms = player.Control.GetCurrentTimeMs ();
        ms -= msPerFrame;
        switch (side) {
            case Side.X :
                if (ms < 0 )
                    ms = 360 * msPerFrame;
                break;

            case Side.Y :
                if (ms < (int)Side.Y * msPerFrame)
                    ms = videoLength - 40;
                break;
        }
        player.Control.Seek(ms);
    }


    IEnumerator FadeOrder (bool isIn) {
        yield return 0;
    }

    /// <summary>
    /// Only logs ReadyToPlay; other player events are ignored.
    /// </summary>
    public void OnMediaPlayerEvent(RenderHeads.Media.AVProVideo.MediaPlayer mp, RenderHeads.Media.AVProVideo.MediaPlayerEvent.EventType et, RenderHeads.Media.AVProVideo.ErrorCode errorCode)
    {
        if (et == RenderHeads.Media.AVProVideo.MediaPlayerEvent.EventType.ReadyToPlay)
        {
            print("ReadyToPlay");
        }
    }

}
