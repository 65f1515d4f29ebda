/*
 * Decodes still images, GIFs and APNGs into bottom-up 32-bit frames with cumulative end times,
 * scaled down to fit pixel and size caps. For APNG, the file's chunks are split into one
 * standalone PNG per frame, and each frame is drawn onto a canvas using its blend and disposal
 * modes. Media runs the image decode on the thread pool, with at most two at once. On each Tick it
 * creates the Texture2D and uploads the frame that matches the current time. MP4 paths go to a
 * looping VideoPlayer instead, which renders into a RenderTexture sized once preparation
 * completes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Video;
using Graphics = System.Drawing.Graphics;

namespace PeakGraffiti;

/// <summary>Decoded image frames with size caps; APNG frames are composed with their disposal and blend modes.</summary>
internal sealed class Frames
{
    /// <summary>
    /// Compared with the first eight bytes of the stream, and written at the start of each
    /// per-frame PNG.
    /// </summary>
    static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
    internal readonly int Width, Height;
    private readonly double scale;
    internal readonly List<byte[]> Pixels = new();
    /// <summary>
    /// Cumulative end time of each frame in seconds. For durations .1, .1 and .2 this holds .1, .2
    /// and .4.
    /// </summary>
    internal readonly List<double> Ends = new();

    Frames(int width, int height, int count)
    {
        // The limits are 8192 px per side, 16,777,216 px per frame and 1–600 frames. Outside them
        // the constructor throws.
        if (width <= 0 || height <= 0 || width > 8192 || height > 8192 || (long)width * height > 16_777_216 || count < 1 || count > 600)
            throw new InvalidDataException("Unsupported image dimensions or frame count");
        // Scale keeps the longest side at or below 1024 and the total across all frames at or
        // below 8,388,608 px. For 2000×1000 with 100 frames, the choice is min(.512, √.0419 ≈
        // .2048), which gives 409×204.
        scale = Math.Min(1, Math.Min(1024 / (double)Math.Max(width, height), Math.Sqrt(8_388_608 / (double)width / height / count)));
        Width = Math.Max(1, (int)(width * scale)); Height = Math.Max(1, (int)(height * scale));
    }

    void Add(Bitmap canvas, double duration)
    {
        var full = new Rectangle(0, 0, Width, Height);
        // Format32bppArgb lies in memory as B, G, R, A, which matches the BGRA32 texture that
        // Media uploads into.
        var data = canvas.LockBits(full, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            var bytes = new byte[Width * Height * 4];
            for (int y = 0; y < Height; y++)
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, bytes, (Height - 1 - y) * Width * 4, Width * 4);
            // Each duration is floored at .01 s so that end times always increase.
            Pixels.Add(bytes); Ends.Add((Ends.Count == 0 ? 0 : Ends[^1]) + Math.Max(.01, duration));
        }
        finally { canvas.UnlockBits(data); }
    }

    /// <summary>Reads a GIF or still image through GDI+, or an APNG by scanning its IHDR/acTL/fcTL/fdAT chunks.</summary>
    internal static Frames Read(string file)
    {
        using var stream = File.OpenRead(file);
        // Checked before any decoding, so oversized files fail at once.
        if (stream.Length > 64L << 20) throw new InvalidDataException("Image exceeds 64 MiB");
        // Files not named .gif are tried as APNG first. A null return means an ordinary PNG or
        // another still image, so the stream is rewound for GDI+.
        if (!file.EndsWith(".gif", StringComparison.OrdinalIgnoreCase))
        {
            Frames apng = ReadApng(stream);
            if (apng != null) return apng;
            stream.Position = 0;
        }
        using var image = Image.FromStream(stream);
        // libgdiplus lists a GIF's frames as pages, Windows' GDI+ as time, so the image's own
        // dimension is used.
        var dimension = new FrameDimension(image.FrameDimensionsList[0]);
        int count = image.RawFormat.Guid == ImageFormat.Gif.Guid ? image.GetFrameCount(dimension) : 1;
        var output = new Frames(image.Width, image.Height, count);
        using var canvas = new Bitmap(output.Width, output.Height);
        for (int i = 0; i < count; i++)
        {
            if (count > 1) image.SelectActiveFrame(dimension, i);
            // This property is read as 32-bit centisecond delays, one per frame, or only the active
            // frame's under libgdiplus. It is read only for images with more than one frame.
            byte[] delays = count > 1 && Array.IndexOf(image.PropertyIdList, 0x5100) >= 0
                ? image.GetPropertyItem(0x5100).Value : Array.Empty<byte>();
            using (var g = Graphics.FromImage(canvas))
            {
                // SourceCopy replaces the canvas pixels, so transparent areas do not keep the
                // earlier frame.
                g.CompositingMode = CompositingMode.SourceCopy; g.DrawImage(image, 0, 0, output.Width, output.Height);
            }
            // A missing or zero delay falls back to .1 s.
            int at = delays.Length >= 4 * count ? i * 4 : 0;
            int centiseconds = delays.Length >= at + 4 ? BitConverter.ToInt32(delays, at) : 0;
            output.Add(canvas, centiseconds > 0 ? centiseconds * .01 : .1);
        }
        return output;
    }

    /// <summary>
    /// Big-endian 32-bit read, as PNG chunk fields use.
    /// </summary>
    static int Int(byte[] b, int i) => b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3];

    static void WriteInt(Stream stream, uint n)
    {
        for (int i = 24; i >= 0; i -= 8) stream.WriteByte((byte)(n >> i));
    }

    /// <summary>
    /// Writes one PNG chunk made of the length, the type, bytes from start onward, and a CRC-32
    /// over the type and data.
    /// </summary>
    static void Chunk(Stream stream, string type, byte[] bytes, int start = 0)
    {
        WriteInt(stream, (uint)(bytes.Length - start));
        var name = Encoding.ASCII.GetBytes(type);
        stream.Write(name, 0, 4); stream.Write(bytes, start, bytes.Length - start);
        uint crc = uint.MaxValue;
        void Feed(byte value)
        {
            crc ^= value;
            for (int i = 0; i < 8; i++) crc = (crc >> 1) ^ ((crc & 1) == 0 ? 0 : 0xedb88320);
        }
        foreach (var value in name) Feed(value);
        for (int i = start; i < bytes.Length; i++) Feed(bytes[i]);
        WriteInt(stream, ~crc);
    }

    static Frames ReadApng(Stream stream)
    {
        // leaveOpen keeps the stream usable, so Read can rewind it after a null return.
        using var png = new BinaryReader(stream, Encoding.ASCII, true);
        foreach (byte value in Signature) if (png.ReadByte() != value) return null;
        // The header holds IHDR data. Prelude collects PLTE/tRNS chunks that are copied into every
        // frame. Frame builds the current frame's PNG, and control is its fcTL.
        byte[] header = null; Frames output = null; int count = 0; var frame = new MemoryStream();
        Bitmap canvas = null;
        var prelude = new MemoryStream();
        byte[] control = null;
        // Ends the PNG being built, decodes it, draws it onto the canvas and records the result.
        // After that it applies the disposal, because that only affects the next frame.
        void Finish()
        {
            if (control == null) return;
            if (output.Pixels.Count >= count) throw new InvalidDataException(); // Too many fcTL chunks.
            Chunk(frame, "IEND", Array.Empty<byte>());
            frame.Position = 0;
            using var bitmap = Image.FromStream(frame);
            int left = Int(control, 12), top = Int(control, 16);
            var target = Target(left, top, left + bitmap.Width, top + bitmap.Height);
            // Disposal op 2 needs the canvas as it was before drawing, so it is cloned here.
            Bitmap previous = control[24] == 2 ? (Bitmap)canvas.Clone() : null;
            try
            {
                using (var graphics = Graphics.FromImage(canvas))
                {
                    // Blend op 0 replaces the pixels in the region. Any other value alpha-blends
                    // over them.
                    graphics.CompositingMode = control[25] == 0 ? CompositingMode.SourceCopy : CompositingMode.SourceOver;
                    // libgdiplus would otherwise clear the canvas outside the region under SourceCopy.
                    graphics.SetClip(target);
                    graphics.DrawImage(bitmap, target);
                }
                int denominator = control[22] * 256 + control[23];
                // The delay is its numerator over its denominator, with a denominator of 0 read as
                // 100. For example, 1/30 gives about .033 s.
                output.Add(canvas, (control[20] * 256 + control[21]) / (double)(denominator == 0 ? 100 : denominator));
                using var dispose = Graphics.FromImage(canvas);
                dispose.CompositingMode = CompositingMode.SourceCopy;
                if (previous != null) dispose.DrawImageUnscaled(previous, 0, 0);
                else if (control[24] == 1) dispose.FillRectangle(Brushes.Transparent, target);
            }
            finally { previous?.Dispose(); }
        }
        // Frame offsets are in source pixels, so they are scaled to match the downsized canvas.
        Rectangle Target(int left, int top, int right, int bottom) => Rectangle.FromLTRB(
            (int)(left * output.scale), (int)(top * output.scale), (int)(right * output.scale), (int)(bottom * output.scale));
        try
        {
        while (true)
        {
            int length = Int(png.ReadBytes(4), 0);
            string type = Encoding.ASCII.GetString(png.ReadBytes(4));
            // The length must fit in what is left of the stream, less the 4-byte CRC.
            if (length < 0 || length > stream.Length - stream.Position - 4) throw new InvalidDataException();
            // IDAT before any acTL means the file has no animation.
            if (type == "IDAT" && output == null) return null; // Ordinary PNG fallback.
            byte[] data = png.ReadBytes(length);
            png.ReadUInt32(); // CRC, not checked here.
            switch (type)
            {
                case "IEND":
                    Finish();
                    // The number of frames finished must equal the count that acTL declared.
                    if (output == null || output.Pixels.Count != count) throw new InvalidDataException();
                    return output;
                case "IHDR":
                    header = data; break;
                case "PLTE": case "tRNS":
                    Chunk(prelude, type, data); break;
                case "acTL":
                    if (output != null) throw new InvalidDataException(); // Duplicate acTL.
                    count = Int(data, 0); output = new(Int(header, 0), Int(header, 4), count);
                    canvas = new Bitmap(output.Width, output.Height);
                    break;
                case "fcTL":
                    Finish(); control = data;
                    // With p = 4, the width plus the x offset is checked against the IHDR width.
                    // With p = 8, the height plus the y offset is checked against the IHDR height.
                    for (int p = 4; p <= 8; p += 4)
                    {
                        int w = Int(data, p), h = Int(data, p + 8);
                        if (w <= 0 || h < 0 || (long)h + w > Int(header, p - 4)) throw new InvalidDataException();
                    }
                    // Each frame becomes its own PNG: the signature, IHDR with the frame's width
                    // and height in place of the image's, then the stored PLTE/tRNS chunks.
                    frame.SetLength(0); frame.Write(Signature, 0, Signature.Length);
                    var info = (byte[])header.Clone();
                    Array.Copy(data, 4, info, 0, 8);
                    Chunk(frame, "IHDR", info);
                    prelude.WriteTo(frame);
                    break;
                case "IDAT":
                    // IDAT belongs to the animation only when an fcTL comes before it. Otherwise
                    // the default image is skipped.
                    if (control != null) Chunk(frame, "IDAT", data);
                    break;
                case "fdAT": // sequence number + one ordinary PNG data chunk.
                    Chunk(frame, "IDAT", data, 4); break;
            }
        }
        }
        finally { canvas?.Dispose(); frame.Dispose(); prelude.Dispose(); }
    }
}

/// <summary>
/// One graffiti source: either decoded image frames or a video. Its texture is refreshed by calling
/// Tick.
/// </summary>
internal sealed class Media : IDisposable
{
    // At most two images decode at once, so a gallery of large GIFs cannot occupy every ThreadPool worker.
    static readonly SemaphoreSlim Decoder = new(2);
    /// <summary>
    /// The background decode. Its result is collected in Tick, and null means failure or disposal.
    /// </summary>
    Task<Frames> pending;
    /// <summary>
    /// Read by the decode task, so a Media disposed while waiting for the semaphore skips decoding.
    /// </summary>
    volatile bool disposed;
    /// <summary>
    /// Index is the frame last uploaded, and -1 forces the first upload.
    /// </summary>
    Frames frames; int index = -1;
    Texture2D image; VideoPlayer video; RenderTexture target;

    /// <summary>
    /// Paths ending in .mp4 play through a VideoPlayer on a child object. Every other path is
    /// decoded off-thread.
    /// </summary>
    internal Media(string path, long stamp, Transform parent, Action<string> log)
    {
        Path = path; Stamp = stamp; this.log = log;
        if (!path.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase))
        {
            pending = Task.Run(async () =>
            {
                await Decoder.WaitAsync().ConfigureAwait(false);
                // Only the exception message is stored. It is logged later through Fail when Tick
                // finds a null result.
                try { return disposed ? null : Frames.Read(path); }
                catch (Exception exception) { error = exception.Message; return null; }
                finally { Decoder.Release(); }
            });
            return;
        }
        var holder = new GameObject("Graffiti video");
        holder.transform.SetParent(parent, false);
        video = holder.AddComponent<VideoPlayer>();
        video.playOnAwake = false; video.isLooping = true;
        video.audioOutputMode = VideoAudioOutputMode.None; video.renderMode = VideoRenderMode.RenderTexture;
        video.errorReceived += (_, message) => Fail(message);
        video.prepareCompleted += Prepared;
        // The RenderTexture is made in Prepared, once the video size is known.
        video.url = new Uri(path).AbsoluteUri; video.Prepare();
    }

    readonly Action<string> log;

    void Fail(string message)
    {
        // Reports at most once, and not at all after disposal.
        if (disposed || Failed) return;
        Failed = true; log(Path + " — " + message);
    }

    void Prepared(VideoPlayer player)
    {
        if (disposed || Failed) return;
        if (player.width == 0 || player.height == 0) { Fail("Invalid video size"); return; }
        // Keeps the longest side at or below 1024. For example, 1920×1080 becomes 1024×576.
        float scale = Mathf.Min(1f, 1024f / Math.Max(player.width, player.height));
        target = new(Mathf.Max(1, (int)(player.width * scale)), Mathf.Max(1, (int)(player.height * scale)), 0)
        { wrapMode = TextureWrapMode.Clamp };
        player.targetTexture = target; player.Play();
    }

    internal void Tick()
    {
        // Video frames are pushed by the VideoPlayer itself, so Tick handles image media only.
        if (Failed || video) return;
        if (pending != null && pending.IsCompleted)
        {
            // The texture is created here rather than in the decode task, because Unity objects
            // are made on the thread that calls Tick.
            frames = pending.Result; pending = null;
            if (frames == null) { Fail(error); return; }
            image = new(frames.Width, frames.Height, TextureFormat.BGRA32, false) { wrapMode = TextureWrapMode.Clamp };
        }
        if (frames == null) return;
        var ends = frames.Ends;
        double elapsed = Time.unscaledTimeAsDouble % ends[ends.Count - 1];
        // BinarySearch finds the first end time greater than elapsed, and an exact hit moves on to
        // the next frame. With ends .1, .2, .4: elapsed .15 gives frame 1, and elapsed .2 gives
        // frame 2.
        int next = ends.BinarySearch(elapsed); next = next < 0 ? ~next : (next + 1) % ends.Count;
        if (next == index) return;
        // For a single frame, Apply also drops the texture's CPU copy. Nulling frames then stops
        // all further uploads.
        index = next; image.LoadRawTextureData(frames.Pixels[index]); image.Apply(false, ends.Count == 1);
        if (ends.Count == 1) frames = null; // static image: CPU bytes are no longer needed
    }

    public void Dispose()
    {
        // Set first so that Fail, Prepared and the pending decode all see the disposal.
        disposed = true;
        if (video)
        {
            video.Stop();
            video.targetTexture = null;
            UnityEngine.Object.Destroy(video.gameObject);
        }
        if (target) { target.Release(); UnityEngine.Object.Destroy(target); }
        if (image) UnityEngine.Object.Destroy(image);
        frames = null;
    }

    /// <summary>
    /// Null while failed, before the video's first frame, or before the decoded image's texture
    /// exists.
    /// </summary>
    internal Texture Texture => Failed ? null : video ? (video.frame < 0 ? null : target) : image;
    internal readonly string Path;
    internal readonly long Stamp;
    internal bool Failed { get; private set; }
    string error;
}
