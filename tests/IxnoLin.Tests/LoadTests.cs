using System.Net;
using System.Net.Sockets;
using IxnoLin.App;

namespace IxnoLin.Tests;

public class LoadTests
{
    [Fact]
    public async Task Probe_ReadsSizeLengthAndRate()
    {
        var info = await Tools.Probe(await Media.Clip.Value, default);
        Assert.Equal(new VideoInfo(320, 240, 4, 25), info);
    }

    [Fact]
    public async Task Probe_GivesNullForAFileWithoutVideo()
    {
        var audio = await Media.Make("audio.m4a", "-f", "lavfi", "-i", "sine=duration=1");
        Assert.Null(await Tools.Probe(audio, default));
    }

    [Fact]
    public async Task Download_FetchesALinkThatProbeReads()
    {
        var bytes = await File.ReadAllBytesAsync(await Media.Clip.Value);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                try
                {
                    var ctx = await http.GetContextAsync();
                    ctx.Response.ContentType = "video/mp4";
                    ctx.Response.ContentLength64 = bytes.Length;
                    await ctx.Response.OutputStream.WriteAsync(bytes);
                    ctx.Response.Close();
                }
                catch { }
            }
        });

        var progress = new List<double>();
        var file = await Tools.Download($"http://127.0.0.1:{port}/served.mp4", p => { lock (progress) progress.Add(p); }, default);

        Assert.Equal(bytes, await File.ReadAllBytesAsync(file));
        Assert.Equal(1.0, progress.Max());
        Assert.Equal(320, (await Tools.Probe(file, default))!.Width);
    }
}
