using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace IxnoLin.App;

/// <summary>Size, length and frame rate of a video's first video stream.</summary>
public record VideoInfo(int Width, int Height, double Duration, double Fps);

/// <summary>A crop area in source video pixels.</summary>
public readonly record struct CropRect(int X, int Y, int W, int H);

/// <summary>
/// The external tools (ffmpeg, ffprobe, yt-dlp) and the small rules around them. No WPF here: the
/// tests run this class on Linux.
/// </summary>
public static class Tools
{
    /// <summary>Full path of the tool next to the executable or on PATH; not found: the bare name.</summary>
    public static string Find(string name)
    {
        var file = OperatingSystem.IsWindows() ? name + ".exe" : name;
        var dirs = (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Prepend(AppContext.BaseDirectory);
        return dirs.Select(d => Path.Combine(d, file)).FirstOrDefault(File.Exists) ?? name;
    }

    public static bool HasFfmpeg => Find("ffmpeg") != "ffmpeg" && Find("ffprobe") != "ffprobe";

    public static string? FindYtDlp() => Find("yt-dlp") is var p && p != "yt-dlp" ? p : null;

    /// <summary>Opens a link, file or folder with the shell; null or a failure does nothing.</summary>
    public static void OpenUrl(string? url)
    {
        if (url == null) return;
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { }
    }

    /// <summary>
    /// Runs a tool without a window and returns its stdout. Every output line (stdout and stderr)
    /// goes to onLine. Cancelling kills the process tree and throws OperationCanceledException; a
    /// non-zero exit throws with the tool's last error line.
    /// </summary>
    public static async Task<string> Run(string exe, IEnumerable<string> args, Action<string>? onLine, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = new Process { StartInfo = psi };
        var output = new StringBuilder();
        var lastError = "";
        p.OutputDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            output.AppendLine(e.Data);
            onLine?.Invoke(e.Data);
        };
        p.ErrorDataReceived += (_, e) =>
        {
            if (string.IsNullOrWhiteSpace(e.Data)) return;
            lastError = e.Data;
            onLine?.Invoke(e.Data);
        };
        ct.ThrowIfCancellationRequested();
        p.Start();
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        using (ct.Register(() => { try { p.Kill(true); } catch { } }))
            await p.WaitForExitAsync();
        ct.ThrowIfCancellationRequested();
        if (p.ExitCode != 0)
            throw new Exception(lastError != "" ? lastError : $"{Path.GetFileName(exe)}: exit code {p.ExitCode}");
        return output.ToString();
    }

    /// <summary>
    /// Downloads a link with yt-dlp (best video up to 1080p) into a new folder under the temp
    /// folder and returns the file's path; progress gets 0..1.
    /// </summary>
    public static async Task<string> Download(string url, Action<double>? progress, CancellationToken ct)
    {
        var dir = Path.Combine(Path.GetTempPath(), "IxnoLin", Guid.NewGuid().ToString("N"));
        await Run(FindYtDlp() ?? "yt-dlp", new[]
        {
            "--no-playlist", "--newline", "-f", "bv*[height<=?1080]/b", "-P", dir, "-o", "%(id)s.%(ext)s", url,
        }, line =>
        {
            var m = Regex.Match(line, @"^\[download\]\s+([\d.]+)%");
            if (m.Success) progress?.Invoke(double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) / 100);
        }, ct);
        return Directory.GetFiles(dir).Single();
    }

    /// <summary>Size, length and frame rate of the first video stream; null when there is none.</summary>
    public static async Task<VideoInfo?> Probe(string file, CancellationToken ct)
    {
        var json = await Run(Find("ffprobe"), new[]
        {
            "-v", "error", "-select_streams", "v:0", "-of", "json",
            "-show_entries", "stream=width,height,avg_frame_rate,r_frame_rate:format=duration", file,
        }, null, ct);
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var streams = root.GetProperty("streams");
        if (streams.GetArrayLength() == 0) return null;
        var s = streams[0];
        double Rate(string name) =>
            s.GetProperty(name).GetString()?.Split('/') is [var n, var d] && double.TryParse(n, CultureInfo.InvariantCulture, out var a)
            && double.TryParse(d, CultureInfo.InvariantCulture, out var b) && b > 0 ? a / b : 0;
        var fps = Rate("avg_frame_rate") is > 0 and var avg ? avg : Rate("r_frame_rate");
        var duration = root.GetProperty("format").TryGetProperty("duration", out var du)
            ? double.Parse(du.GetString()!, CultureInfo.InvariantCulture) : 0;
        return new VideoInfo(s.GetProperty("width").GetInt32(), s.GetProperty("height").GetInt32(), duration, fps);
    }

    /// <summary>
    /// The clip from the Start and End boxes: seconds or m:ss, milliseconds allowed (1.5, 0:01.250);
    /// an empty start is 0, an empty end the video's end. Null (BadTime) for anything else, an end
    /// not after the start or a start past the video's end.
    /// </summary>
    public static (double Start, double End)? Clip(string start, string end, double duration)
    {
        double? Parse(string text, double empty)
        {
            var parts = text.Trim().Split(':');
            if (parts is [""]) return empty;
            if (parts.Length > 2 || !double.TryParse(parts[^1], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var sec))
                return null;
            if (parts.Length == 1) return sec;
            return int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var min) && sec < 60 ? min * 60 + sec : null;
        }
        if (Parse(start, 0) is not { } a || Parse(end, duration) is not { } b || b <= a || a >= duration) return null;
        return (a, Math.Min(b, duration));
    }

    /// <summary>
    /// The output size: the crop (or the whole frame), then the width with the height in proportion,
    /// both even and never wider than the source; width 0 keeps the source width.
    /// </summary>
    public static (int W, int H) OutSize(VideoInfo info, CropRect? crop, int width)
    {
        var (w, h) = crop is { } c ? (c.W, c.H) : (info.Width, info.Height);
        var outW = width > 0 && width < w ? width : w;
        return (Even(outW), Even((double)h * outW / w));
    }

    /// <summary>
    /// Makes a GIF (palettegen/paletteuse) or, for a .webp output, an animated WebP of the clip
    /// start..end: crop, fps (0 = the source rate, at most 15) and the size of OutSize. Progress gets
    /// 0..1; on a failure or cancel the partial file is deleted.
    /// </summary>
    public static async Task Convert(string video, string output, VideoInfo info, double start, double end,
        CropRect? crop, int width, int fps, string quality, bool loop, Action<double>? progress, CancellationToken ct)
    {
        var (w, h) = OutSize(info, crop, width);
        var rate = fps > 0 ? fps : info.Fps is > 0 and < 15 ? info.Fps : 15;
        var filter = (crop is { } c ? $"crop={c.W}:{c.H}:{c.X}:{c.Y}," : "") + $"fps={Inv(rate)},scale={w}:{h}:flags=lanczos";
        var q = Math.Max(0, Array.IndexOf(new[] { "low", "mid", "high", "max" }, quality));
        var args = new List<string>
        {
            "-y", "-v", "error", "-nostats", "-progress", "pipe:1",
            "-ss", Inv(start), "-t", Inv(end - start), "-i", video, "-an",
        };
        if (output.EndsWith(".webp", StringComparison.OrdinalIgnoreCase))
            args.AddRange(new[] { "-vf", filter, "-c:v", "libwebp_anim", "-q:v", new[] { "40", "60", "80", "95" }[q], "-loop", loop ? "0" : "1" });
        else
            args.AddRange(new[]
            {
                "-filter_complex", $"{filter},split[a][b];[a]palettegen=max_colors={new[] { 64, 128, 256, 256 }[q]}[p];"
                    + $"[b][p]paletteuse=dither={new[] { "bayer:bayer_scale=5", "bayer:bayer_scale=3", "sierra2_4a", "floyd_steinberg" }[q]}",
                "-loop", loop ? "0" : "-1",
            });
        args.Add(output);
        try
        {
            await Run(Find("ffmpeg"), args, line =>
            {
                if (line.StartsWith("out_time_us=") && long.TryParse(line[12..], out var us))
                    progress?.Invoke(Math.Min(1, us / 1e6 / (end - start)));
            }, ct);
        }
        catch
        {
            try { File.Delete(output); } catch { }
            throw;
        }
    }

    /// <summary>m:ss.fff, e.g. 0:01.250.</summary>
    public static string FormatTime(double seconds)
    {
        var ms = (long)Math.Round(seconds * 1000);
        return $"{ms / 60000}:{ms / 1000 % 60:00}.{ms % 1000:000}";
    }

    /// <summary>An invariant-culture number for command lines.</summary>
    public static string Inv(double value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>The even whole number at or below.</summary>
    public static int Even(double value) => (int)Math.Floor(value / 2) * 2;
}
