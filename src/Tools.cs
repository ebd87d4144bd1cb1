using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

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
