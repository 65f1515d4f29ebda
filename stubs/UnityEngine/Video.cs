// Stand-in for the Unity engine's VideoPlayer (no decoding, no rendering): Prepare reads the video's own
// width and height from the MP4 file's track header and completes on a later frame; Play advances frame
// with the player loop.
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Video
{
    public enum VideoAudioOutputMode { None, AudioSource, Direct, APIOnly }
    public enum VideoRenderMode { CameraFarPlane, CameraNearPlane, RenderTexture, MaterialOverride, APIOnly }

    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);
        public event EventHandler prepareCompleted;
        public event ErrorEventHandler errorReceived;

        public bool playOnAwake = true, isLooping;
        public VideoAudioOutputMode audioOutputMode;
        public VideoRenderMode renderMode;
        public string url;
        public RenderTexture targetTexture;
        public uint width { get; private set; }
        public uint height { get; private set; }
        public long frame { get; private set; } = -1;
        public bool isPrepared { get; private set; }
        public bool isPlaying { get; private set; }
        bool preparing;

        public void Prepare() => preparing = true;
        public void Play() => isPlaying = true;
        public void Stop() { isPlaying = false; frame = -1; }

        void Update()
        {
            if (isPlaying && isPrepared) frame++;
            if (!preparing) return;
            preparing = false;
            try { (width, height) = TrackSize(File.ReadAllBytes(new Uri(url).LocalPath), 0, -1); }
            catch (Exception e) { errorReceived?.Invoke(this, e.Message); return; }
            isPrepared = true;
            prepareCompleted?.Invoke(this);
        }

        static uint Int(byte[] b, int i) => (uint)(b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3]);

        /// <summary>Walks the boxes from start to end for the first track header ("tkhd") with a size: its last eight bytes hold width and height in 16.16.</summary>
        static (uint, uint) TrackSize(byte[] file, int start, int end)
        {
            if (end < 0) end = file.Length;
            for (int at = start; at + 8 <= end;)
            {
                long size = Int(file, at);
                string type = Encoding.ASCII.GetString(file, at + 4, 4);
                if (size < 8 || at + size > end) break;
                int inside = at + 8, stop = at + (int)size;
                if (type == "tkhd" && Int(file, stop - 8) >> 16 is uint w and > 0) return (w, Int(file, stop - 4) >> 16);
                if (type is "moov" or "trak" && TrackSize(file, inside, stop) is (> 0, _) found) return found;
                at = stop;
            }
            if (start == 0) throw new InvalidDataException("Not a readable MP4 video");
            return (0, 0);
        }
    }
}
