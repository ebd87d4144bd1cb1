using IxnoLin.App;

namespace IxnoLin.Tests;

public class ToolsTests
{
    [Fact]
    public void Find_GivesThePathOnPathOrTheBareName()
    {
        var ffmpeg = Tools.Find("ffmpeg");
        Assert.True(Path.IsPathRooted(ffmpeg) && File.Exists(ffmpeg), ffmpeg);
        Assert.Equal("no-such-tool-here", Tools.Find("no-such-tool-here"));
        Assert.True(Tools.HasFfmpeg);
        Assert.Equal(Tools.Find("yt-dlp"), Tools.FindYtDlp());
    }

    [Fact]
    public async Task Run_ThrowsTheLastErrorLineOnFailure()
    {
        var ex = await Assert.ThrowsAsync<Exception>(() =>
            Tools.Run(Tools.Find("ffprobe"), ["-v", "error", "/no/such/file.mp4"], null, default));
        Assert.Contains("No such file", ex.Message);
    }

    [Fact]
    public async Task Run_CancelKillsTheProcess()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(1));
        // an endless source: the task ends only when the process is killed
        var run = Tools.Run(Tools.Find("ffmpeg"), ["-re", "-f", "lavfi", "-i", "testsrc", "-f", "null", "-"], null, cts.Token);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run.WaitAsync(TimeSpan.FromSeconds(20)));
    }

    [Fact]
    public void FormatTime_AndEven()
    {
        Assert.Equal("0:01.250", Tools.FormatTime(1.25));
        Assert.Equal("2:05.000", Tools.FormatTime(125));
        Assert.Equal(6, Tools.Even(7.9));
        Assert.Equal(8, Tools.Even(8));
    }
}
