using System.Text;
using IxnoLin.App;

namespace IxnoLin.Tests;

public class ConvertTests
{
    static readonly VideoInfo Source = new(320, 240, 4, 25);

    static Task Convert(string output, CropRect? crop, int width, bool loop, Action<double>? progress = null,
        CancellationToken ct = default, string quality = "mid") =>
        Media.Clip.Value.ContinueWith(clip => Tools.Convert(clip.Result, output, Source, 1, 3, crop, width, 0, quality, loop, progress, ct)).Unwrap();

    static int Int24(byte[] d, int at) => d[at] | d[at + 1] << 8 | d[at + 2] << 16;

    /// <summary>
    /// Canvas size (VP8X chunk) and play time (the sum of the ANMF frame durations, ms) of an
    /// animated WebP, read from the file: Debian's ffprobe 5.1 does not decode animated WebP.
    /// </summary>
    static (int W, int H, double Seconds) ReadWebp(byte[] d)
    {
        double ms = 0;
        for (int i = 12; i + 8 <= d.Length; i += 8 + ((BitConverter.ToInt32(d, i + 4) + 1) & ~1))
            if (d.AsSpan(i, 4).SequenceEqual("ANMF"u8)) ms += Int24(d, i + 20);
        return (Int24(d, 24) + 1, Int24(d, 27) + 1, ms / 1000);
    }

    [Fact]
    public async Task Gif_IsCroppedScaledAndAsLongAsTheClip()
    {
        var gif = Path.Combine(Media.Dir, "crop.gif");
        var crop = new CropRect(40, 20, 200, 150);
        var progress = new List<double>();
        await Convert(gif, crop, 120, true, p => { lock (progress) progress.Add(p); });

        var info = await Tools.Probe(gif, default);
        Assert.Equal(Tools.OutSize(Source, crop, 120), (info!.Width, info.Height));
        Assert.Equal((120, 90), (info.Width, info.Height));
        Assert.InRange(info.Duration, 1.9, 2.1);
        Assert.NotEmpty(progress);
    }

    [Fact]
    public async Task Webp_IsScaledAndAsLongAsTheClip()
    {
        var webp = Path.Combine(Media.Dir, "scaled.webp");
        await Convert(webp, null, 160, true);

        var (w, h, seconds) = ReadWebp(await File.ReadAllBytesAsync(webp));
        Assert.Equal(Tools.OutSize(Source, null, 160), (w, h));
        Assert.Equal((160, 120), (w, h));
        Assert.InRange(seconds, 1.9, 2.1);
    }

    [Fact]
    public async Task Loop_OnAndOffDifferInTheFile()
    {
        foreach (var loop in new[] { true, false })
        {
            var gif = Path.Combine(Media.Dir, $"loop{loop}.gif");
            var webp = Path.Combine(Media.Dir, $"loop{loop}.webp");
            await Convert(gif, null, 80, loop);
            await Convert(webp, null, 80, loop);
            // GIF: the NETSCAPE2.0 block repeats forever; WebP: the ANIM chunk's loop count, 0 = forever
            Assert.Equal(loop, Encoding.Latin1.GetString(await File.ReadAllBytesAsync(gif)).Contains("NETSCAPE2.0"));
            var bytes = await File.ReadAllBytesAsync(webp);
            var anim = bytes.AsSpan().IndexOf("ANIM"u8);
            Assert.Equal(loop ? 0 : 1, BitConverter.ToUInt16(bytes, anim + 12));
        }
    }

    [Fact]
    public async Task Quality_StepsChangeTheEncoding()
    {
        foreach (var ext in new[] { "gif", "webp" })
        {
            var files = new[] { "low", "mid", "high", "max" }.Select(q => Path.Combine(Media.Dir, $"{q}.{ext}")).ToArray();
            foreach (var file in files) await Convert(file, null, 160, true, quality: Path.GetFileNameWithoutExtension(file));
            var lengths = files.Select(f => new FileInfo(f).Length).ToArray();
            Assert.Equal(4, lengths.Distinct().Count());
        }
    }

    [Fact]
    public async Task Cancel_LeavesNoFile()
    {
        var gif = Path.Combine(Media.Dir, "cancel.gif");
        using var cts = new CancellationTokenSource();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Convert(gif, null, 0, true, _ => cts.Cancel(), cts.Token));
        Assert.False(File.Exists(gif));
    }

    [Fact]
    public void Clip_AcceptsSecondsAndMinutesAndRefusesTheRest()
    {
        Assert.Equal((0, 10), Tools.Clip("", " ", 10));
        Assert.Equal((1.5, 3.25), Tools.Clip("1.5", "0:03.250", 10));
        Assert.Equal((62, 70), Tools.Clip("1:02", "", 70));
        Assert.Equal((2, 10), Tools.Clip("2", "20", 10));
        foreach (var (start, end) in new[] { ("abc", ""), ("1:75", ""), ("-1", ""), ("1:2:3", ""), ("3", "2"), ("3", "3"), ("10", "") })
            Assert.Null(Tools.Clip(start, end, 10));
    }

    [Fact]
    public void OutSize_KeepsProportionEvenAndNeverWider()
    {
        Assert.Equal((320, 240), Tools.OutSize(Source, null, 0));
        Assert.Equal((320, 240), Tools.OutSize(Source, null, 1000));
        Assert.Equal((100, 74), Tools.OutSize(Source, new CropRect(0, 0, 201, 151), 100));
    }
}
