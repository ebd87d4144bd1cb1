using IxnoLin.App;

namespace IxnoLin.Tests;

/// <summary>Test input made with the real ffmpeg in a temp folder.</summary>
static class Media
{
    public static readonly string Dir = Directory.CreateTempSubdirectory("ixnolin-tests").FullName;

    public static async Task<string> Make(string name, params string[] input)
    {
        var file = Path.Combine(Dir, name);
        await Tools.Run(Tools.Find("ffmpeg"), ["-y", "-v", "error", .. input, file], null, default);
        return file;
    }

    /// <summary>A 320×240 clip of 4 s at 25 fps, made once and only read.</summary>
    public static readonly Lazy<Task<string>> Clip = new(() =>
        Make("clip.mp4", "-f", "lavfi", "-i", "testsrc=size=320x240:rate=25", "-t", "4", "-pix_fmt", "yuv420p"));
}
