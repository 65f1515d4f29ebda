/*
 * Tests the loading of pictures, animations and videos, from raw bytes up to textures on the wheel
 * and sprays. Helpers build the files in memory: Png draws through System.Drawing, Chunks and
 * Chunk split and write PNG chunks, Apng puts animation frames together from plain PNG data, and
 * Box nests MP4 boxes. Some tests call Frames.Read and Media directly on files in the config
 * folder. Others go through the wheel folder and check labels, warnings and cached textures that
 * are shared by wheel icons and sprays.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using PeakGraffiti;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Color = System.Drawing.Color;

public sealed class MediaTests : Host
{
    static readonly Color Semi = Color.FromArgb(128, 0, 0, 255);

    static byte[] Png(int w, int h, params Color[] px)
    {
        using var b = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        // Pixels are filled row by row, and the colours repeat when there are fewer than pixels.
        for (int i = 0; i < w * h; i++) b.SetPixel(i % w, i / w, px[i % px.Length]);
        var s = new MemoryStream();
        b.Save(s, ImageFormat.Png);
        return s.ToArray();
    }

    static IEnumerable<(string type, byte[] data)> Chunks(byte[] png)
    {
        // Reading starts after the 8-byte signature; each chunk is length, type, data and a 4-byte
        // CRC, hence the step of n + 12.
        for (int at = 8, n; at < png.Length; at += n + 12)
        {
            n = png[at] << 24 | png[at + 1] << 16 | png[at + 2] << 8 | png[at + 3];
            yield return (Encoding.ASCII.GetString(png, at + 4, 4), png.Skip(at + 8).Take(n).ToArray());
        }
    }

    /// <summary>
    /// Writes each int as four big-endian bytes.
    /// </summary>
    static byte[] Be(params int[] ns) => ns.SelectMany(n => new[] { (byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n }).ToArray();

    static void Chunk(List<byte> o, string type, params byte[][] parts)
    {
        // The body is the type and then the data; the length field leaves out the type's four
        // bytes.
        byte[] body = Encoding.ASCII.GetBytes(type).Concat(parts.SelectMany(p => p)).ToArray();
        uint crc = ~0u;
        // This is the standard CRC-32 over type and data that PNG uses, starting from all ones and
        // inverted at the end.
        foreach (byte v in body) { crc ^= v; for (int k = 0; k < 8; k++) crc = crc >> 1 ^ (crc & 1) * 0xedb88320; }
        o.AddRange(Be(body.Length - 4).Concat(body).Concat(Be((int)~crc)));
    }

    /// <summary>An APNG of width w, height 1; each frame one colour over x..x+fw, delay in 1/100 s.</summary>
    static byte[] Apng(int w, int count, params (int x, int fw, Color c, byte blend, byte dispose, byte delay)[] frames)
    {
        var o = new List<byte>(Png(1, 1, Color.Red).Take(8));
        // The header comes from a real w by 1 PNG, so width and colour format match the frame
        // data.
        Chunk(o, "IHDR", Chunks(Png(w, 1, Color.Red)).First().data);
        // The frame count is given apart from the frames, so a file can declare more frames than
        // it holds.
        Chunk(o, "acTL", Be(count, 0));
        int seq = 0;
        foreach (var f in frames)
        {
            // Sequence, width fw, height 1, offset x and 0, then a delay of delay/100 s, the
            // dispose op and the blend op.
            Chunk(o, "fcTL", Be(seq++, f.fw, 1, f.x, 0), new byte[] { 0, f.delay, 0, 100, f.dispose, f.blend });
            // Only the compressed image data of a plain fw by 1 PNG is kept.
            byte[] data = Chunks(Png(f.fw, 1, f.c)).Where(c => c.type == "IDAT").SelectMany(c => c.data).ToArray();
            // The first frame goes into IDAT and is also the default image; each later frame is an
            // fdAT with its own sequence number, so seq moves twice for it.
            if (seq == 1) Chunk(o, "IDAT", data); else Chunk(o, "fdAT", Be(seq++), data);
        }
        Chunk(o, "IEND");
        return o.ToArray();
    }

    static byte[] Box(string type, params byte[][] parts) =>
        Be(8 + parts.Sum(p => p.Length)).Concat(Encoding.ASCII.GetBytes(type)).Concat(parts.SelectMany(p => p)).ToArray();

    string Write(string name, byte[] bytes)
    {
        Directory.CreateDirectory(ConfigPath);
        string path = Path.Combine(ConfigPath, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    static void Px(byte[] frame, int x, params int[] bgra)
    {
        // Checks the B, G, R, A bytes of pixel x, allowing ±2 for rounding in blending.
        for (int k = 0; k < 4; k++) Assert.InRange(frame[x * 4 + k], bgra[k] - 2, bgra[k] + 2);
    }

    void Close() { Input.SetKey(KeyCode.G, false); Scene.Frames(1); }
    RawImage Icon => Scene.Wheel.slices[0].image.GetComponentInChildren<RawImage>();
    Texture Shown() { Until(() => Icon.enabled); return Icon.texture; }

    [Fact]
    public void APngInTheFolderShownOnTheWheelBecomesABgraBottomUpTexture()
    {
        var px = Enumerable.Range(0, 6).Select(i => Color.FromArgb(255, 40 * i, 255 - 40 * i, 7 * i)).ToArray();
        File.WriteAllBytes(Path.Combine(Scene.Folder, "a.png"), Png(3, 2, px));
        Open();
        Scene.Wheel.slices[0].Hover();
        Until(() => Scene.Wheel.selectedEmoteName.text == "a.png");
        var texture = Assert.IsType<Texture2D>(Shown());
        Assert.Equal((3, 2), (texture.width, texture.height));
        // Texture row 0 is the picture's bottom row: i / 3 = 0 takes the pixels from picture row
        // 1, each stored as B, G, R, A.
        Assert.Equal(Enumerable.Range(0, 6).SelectMany(i => { Color c = px[(1 - i / 3) * 3 + i % 3]; return new[] { c.B, c.G, c.R, c.A }; }),
            texture.GetRawTextureData());
    }

    [Fact]
    public void APngFramesAreComposedWithBlendAndDisposeAndTickShowsTheFrameDue()
    {
        // Red on the whole row for .1 s; half-alpha blue over x 1, blended over, disposed to
        // previous; half-alpha blue over x 2, replacing, disposed to background, shown .2 s; then
        // green at x 0.
        string path = Write("a.png", Apng(3, 4, (0, 3, Color.Red, 0, 0, 10), (1, 1, Semi, 1, 2, 10), (2, 1, Semi, 0, 1, 20), (0, 1, Color.Lime, 0, 0, 10)));
        var frames = Frames.Read(path);
        // End times add up the delays: .1, .2, .4, .5.
        Assert.Equal(new[] { .1, .2, .4, .5 }, frames.Ends.Select(e => Math.Round(e, 9)));
        // Half blue over red gives about B 128, R 127, fully opaque.
        Px(frames.Pixels[1], 1, 128, 0, 127, 255);
        // After frame 1 is disposed to previous, x 1 is red again.
        Px(frames.Pixels[2], 1, 0, 0, 255, 255);
        Px(frames.Pixels[2], 2, 255, 0, 0, 128);
        // Byte 11 is the alpha of x 2, cleared because frame 2 was disposed to background.
        Assert.Equal(0, frames.Pixels[3][11]);
        Px(frames.Pixels[3], 0, 0, 255, 0, 255);
        var media = new Media(path, 0, null, _ => { });
        Until(() => { media.Tick(); return media.Texture; });
        // The clock is set through reflection so that Tick sees chosen times.
        var time = typeof(Time).GetProperty(nameof(Time.unscaledTimeAsDouble));
        // At .15 s frame 1 is due, since it ends at .2.
        time.SetValue(null, .15);
        media.Tick();
        Assert.Equal(frames.Pixels[1], ((Texture2D)media.Texture).GetRawTextureData());
        // At exactly .2 frame 2 is already shown: each end time is exclusive.
        time.SetValue(null, .2);
        media.Tick();
        Assert.Equal(frames.Pixels[2], ((Texture2D)media.Texture).GetRawTextureData());
        media.Dispose();
    }

    [Fact]
    public void GifFrameDelaysBecomeEndTimes()
    {
        byte[] Frame(byte delay) => new byte[] { 0x21, 0xf9, 4, 0, delay, 0, 0, 0, 0x2c, 0, 0, 0, 0, 1, 0, 1, 0, 0, 2, 2, 0x44, 1, 0 };
        // The three frames carry delays of 5, 0 and 20 hundredths.
        byte[] gif = Encoding.ASCII.GetBytes("GIF89a").Concat(new byte[] { 1, 0, 1, 0, 0x80, 0, 0, 0, 0, 0, 255, 255, 255 })
            .Concat(Frame(5)).Concat(Frame(0)).Concat(Frame(20)).Concat(new byte[] { 0x3b }).ToArray();
        // The zero delay counts as .1 s, so the ends are .05, .15 and .35.
        Assert.Equal(new[] { .05, .15, .35 }, Frames.Read(Write("a.gif", gif)).Ends.Select(e => Math.Round(e, 9)));
    }

    [Fact]
    public void SizeCapsScaleTheLongSideToAtMost1024AndRejectTooLargeOrTooManyFrames()
    {
        var frames = Frames.Read(Write("wide.png", Png(2048, 512, Color.Red)));
        // 2048 by 512 keeps its 4:1 ratio at 1024 by 256, and the JPEG is scaled the same way.
        Assert.Equal((1024, 256), (frames.Width, frames.Height));
        using (var photo = new Bitmap(2048, 512))
        {
            var jpeg = new MemoryStream();
            photo.Save(jpeg, ImageFormat.Jpeg);
            frames = Frames.Read(Write("photo.jpg", jpeg.ToArray()));
            Assert.Equal((1024, 256), (frames.Width, frames.Height));
        }
        Assert.Throws<InvalidDataException>(() => Frames.Read(Write("long.png", Png(8193, 1, Color.Red))));
        // This file declares 601 frames while holding one.
        Assert.Throws<InvalidDataException>(() => Frames.Read(Write("many.png", Apng(1, 601, (0, 1, Color.Red, 0, 0, 10)))));
    }

    [Fact]
    public void ABrokenFileWarnsOnceAndShowsCannotLoadFile()
    {
        string path = Path.Combine(Scene.Folder, "bad.png");
        File.WriteAllText(path, "broken");
        Open();
        Scene.Wheel.slices[0].Hover();
        Until(() => Scene.Wheel.selectedEmoteName.text == "Cannot load file");
        // Ten more frames neither change the label nor log the warning again, so a failed file is
        // not retried each frame.
        Scene.Frames(10);
        Assert.Equal("Cannot load file", Scene.Wheel.selectedEmoteName.text);
        string[] warnings = Log.ToString().Split('\n').Where(l => l.Contains("[Warning")).ToArray();
        Assert.Single(warnings);
        Assert.Contains(path, warnings[0]);
    }

    [Fact]
    public void Mp4RendersAtItsOwnSizeCappedAt1024AndANonMp4Fails()
    {
        byte[] tkhd = new byte[84];
        // The width and height go in the last eight bytes as 16.16 values, where TrackSize reads
        // them after going down through moov and trak.
        Be(1920 << 16, 1080 << 16).CopyTo(tkhd, 76);
        byte[] mp4 = Box("ftyp", Encoding.ASCII.GetBytes("isom"), new byte[4], Encoding.ASCII.GetBytes("isom"))
            .Concat(Box("moov", Box("trak", Box("tkhd", tkhd)))).ToArray();
        var parent = new GameObject("Host").transform;
        var warnings = new List<string>();
        var video = new Media(Write("clip.mp4", mp4), 0, parent, warnings.Add);
        var broken = new Media(Write("text.mp4", Encoding.ASCII.GetBytes("not a video")), 0, parent, warnings.Add);
        Until(() => video.Texture && broken.Failed);
        // 1920 by 1080 is capped at 1024 wide, and the height follows: 1080 × 1024 / 1920 = 576.
        Assert.Equal((1024, 576), (video.Texture.width, video.Texture.height));
        Assert.IsType<RenderTexture>(video.Texture);
        // Only the broken file warns.
        Assert.Single(warnings);
        Assert.Contains("text.mp4", warnings[0]);
    }

    [Fact]
    public void CachedMediaIsReusedUntilEditedAndDisposedOnceNothingNeedsIt()
    {
        string path = Path.Combine(Scene.Folder, "a.png");
        File.WriteAllBytes(path, Png(2, 2, Color.Red));
        Open();
        Texture first = Shown();
        Scene.Wheel.slices[0].Hover();
        Close();
        Cursor.lockState = CursorLockMode.Locked;
        Scene.Frames(5);
        Click();
        Scene.Frames(1);
        var spray = Parts().Single();
        // The spray uses the very texture object shown on the wheel.
        Assert.Same(first, spray.sharedMaterial.mainTexture);
        Open();
        Assert.Same(first, Shown());
        Close();
        File.WriteAllBytes(path, Png(4, 2, Color.Red));
        // The write time is moved a minute ahead so it surely differs from the one cached.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(1));
        Open();
        Texture second = Shown();
        Assert.Equal(4, second.width);
        // The old texture lives on while the spray still uses it.
        Assert.True(first);
        // After 70 s the spray's 60 s life and 5 s fade are over and its texture is released; the
        // new one stays while the wheel shows it and goes once the wheel closes.
        Scene.Frames(1, 70);
        Assert.False(first);
        Assert.True(second);
        Close();
        Scene.Frames(1);
        Assert.False(second);
    }
}
