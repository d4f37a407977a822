// Stand-in for the AVPro Video plug-in, which can't be had here: only the members that MediaManager calls.
// It draws nothing, but keeps a real media clock over the opened file, whose duration TagLibSharp reads.
using System;
using UnityEngine;

namespace RenderHeads.Media.AVProVideo;

public enum ErrorCode { None }

public class MediaPlayerEvent
{
    public enum EventType { ReadyToPlay }

    Action<MediaPlayer, EventType, ErrorCode> listeners;

    public void AddListener(Action<MediaPlayer, EventType, ErrorCode> listener) { listeners += listener; }

    internal void Invoke(MediaPlayer player, EventType type, ErrorCode code) { listeners?.Invoke(player, type, code); }
}

public class MediaPlayer : MonoBehaviour
{
    public enum FileLocation { AbsolutePathOrURL }

    public MediaPlayerEvent Events = new MediaPlayerEvent();
    // The plug-in's control and info interfaces: here the player answers both itself.
    public MediaPlayer Control { get { return this; } }
    public MediaPlayer Info { get { return this; } }

    float duration, position, rate = 1, since;
    bool playing, looping;

    public bool OpenVideoFromFile(FileLocation location, string path, bool autoPlay = true)
    {
        Stop();
        position = duration = 0;
        try
        {
            using (TagLib.File file = TagLib.File.Create(path))
            {
                if ((file.Properties.MediaTypes & TagLib.MediaTypes.Video) != 0)
                    duration = (float)file.Properties.Duration.TotalMilliseconds;
            }
        }
        catch (Exception e)
        {
            Debug.LogError("AVPro Video: can't open " + path + ": " + e.Message);
        }
        if (duration <= 0)
            return false;
        if (autoPlay)
            Play();
        Events.Invoke(this, MediaPlayerEvent.EventType.ReadyToPlay, ErrorCode.None);
        return true;
    }

    public float GetCurrentTimeMs()
    {
        float now = Time.time;
        if (playing)
        {
            position += (now - since) * 1000 * rate;
            if (position >= duration)
                position = looping ? position % duration : duration;
        }
        since = now;
        return position;
    }

    public float GetDurationMs() { return duration; }
    public bool IsPlaying() { return playing; }
    public void SetLooping(bool looping) { this.looping = looping; }

    public void SetPlaybackRate(float rate)
    {
        GetCurrentTimeMs();
        this.rate = rate;
    }

    public void Seek(float timeMs)
    {
        GetCurrentTimeMs();
        position = Math.Clamp(timeMs, 0, duration);
    }

    public void Play()
    {
        GetCurrentTimeMs();
        playing = duration > 0;
    }

    public void Pause()
    {
        GetCurrentTimeMs();
        playing = false;
    }

    public void Stop() { Pause(); }

    public void Rewind(bool pause)
    {
        if (pause)
            Pause();
        Seek(0);
    }
}
