// Stand-in for the engine's video module (UnityEngine.Video): a VideoPlayer that decodes nothing.
// Playing a url whose file is missing raises errorReceived on the next frame; a playing video
// reaches its loop point after 10 seconds of unscaled time (every clip counts as 10 s long), and
// then stops. A MonoBehaviour here so the loop gives it frames.
using System;
using System.IO;

namespace UnityEngine.Video
{
    public class VideoPlayer : MonoBehaviour
    {
        private const float ClipSeconds = 10f;

        public delegate void EventHandler(VideoPlayer source);

        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        public event EventHandler loopPointReached;

        public event ErrorEventHandler errorReceived;

        private bool playing;
        private bool failed;
        private float playedSeconds;

        public string url { get; set; }

        public void Play()
        {
            failed = !File.Exists(LocalPath(url));
            playing = !failed;
        }

        public void Pause() => playing = false;

        public void Stop()
        {
            playing = failed = false;
            playedSeconds = 0f;
        }

        private void Update()
        {
            if (failed)
            {
                failed = false;
                errorReceived?.Invoke(this, "Cannot read file " + url);
                return;
            }
            if (!playing) return;
            playedSeconds += Time.unscaledDeltaTime;
            if (playedSeconds < ClipSeconds) return;
            Stop();
            loopPointReached?.Invoke(this);
        }

        private static string LocalPath(string url)
        {
            if (string.IsNullOrEmpty(url)) return "";
            return Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && uri.IsFile ? uri.LocalPath : url;
        }
    }
}
