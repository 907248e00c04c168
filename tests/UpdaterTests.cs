/*
 * Tests the HTTP download helpers, an enumerable extension, a theme factory and the command-line
 * entry against local HTTP servers that each answer once. Serve picks a free loopback port and
 * starts an HttpListener that handles a single request on a background task. It then returns the
 * URL, so every download in a test calls Serve again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Updater.Extensions;
using Updater.HTTP;
using Xunit;

namespace Updater.Tests;

public class UpdaterTests
{
    // Serves one request on 127.0.0.1 (a free port) with the given status and bytes, Content-Length and any Content-Encoding set.
    private static string Serve(byte[] body, int status, string encoding = null)
    {
        // Binding to port 0 makes the OS choose a free port, which is read and then released so
        // HttpListener can claim it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Task.Run(() =>
        {
            HttpListenerContext context = listener.GetContext();
            context.Response.StatusCode = status;
            if (encoding != null)
                context.Response.AddHeader("Content-Encoding", encoding);
            // Setting ContentLength64 before writing sends a Content-Length header rather than a
            // chunked body.
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        });
        return $"http://127.0.0.1:{port}/file";
    }

    /// <summary>
    /// Seed 1 makes these 20000 random bytes the same on every run, and the static constructor
    /// fills them once.
    /// </summary>
    private static readonly byte[] Payload = new byte[20000];

    static UpdaterTests() => new Random(1).NextBytes(Payload);

    [Fact]
    public void DownloadStringReturnsTheBodyOrNullForNotFound()
    {
        Assert.Equal("hello", DownloadManager.DownloadString(Serve(Encoding.UTF8.GetBytes("hello"), 200)));
        Assert.Null(DownloadManager.DownloadString(Serve(Encoding.UTF8.GetBytes("gone"), 404)));
    }

    [Fact]
    public void DownloadFileWritesTheBytesAndReportsProgress()
    {
        string path = Path.GetTempFileName();
        var progress = new List<int>();

        var finished = new TaskCompletionSource<bool>();
        DownloadManager.DownloadFileAsync(Serve(Payload, 200), path, progress.Add, finished.SetResult);
        // Wait(10000) limits each download to ten seconds, and && skips reading Result when the
        // wait times out.
        Assert.True(finished.Task.Wait(10000) && finished.Task.Result);
        Assert.Equal(Payload, File.ReadAllBytes(path));
        // Only the last progress value is checked, and it must be 100 after a finished download.
        Assert.Equal(100, progress[^1]);

        // Disposing the GZipStream at the end of the using block flushes it before ToArray, and
        // the file on disk must then equal the uncompressed payload.
        var gzipped = new MemoryStream();
        using (var gzip = new GZipStream(gzipped, CompressionMode.Compress))
            gzip.Write(Payload);
        var unzipped = new TaskCompletionSource<bool>();
        DownloadManager.DownloadFileAsync(Serve(gzipped.ToArray(), 200, "gzip"), path, progress.Add, unzipped.SetResult);
        Assert.True(unzipped.Task.Wait(10000) && unzipped.Task.Result);
        Assert.Equal(Payload, File.ReadAllBytes(path));

        // There are three failing inputs: an empty URL, a 404 response, and a target under an
        // existing file, which cannot be a directory. Each must complete with false.
        foreach ((string url, string target) in new[] { ("", path), (Serve(Payload, 404), path), (Serve(Payload, 200), Path.Combine(path, "file")) })
        {
            var failed = new TaskCompletionSource<bool>();
            DownloadManager.DownloadFileAsync(url, target, progress.Add, failed.SetResult);
            Assert.True(failed.Task.Wait(10000));
            Assert.False(failed.Task.Result);
        }
    }

    [Fact]
    public void FirstOrDefaultEnumerableFindsTheFirstMatch()
    {
        int[] items = { 1, 4, 6, 8 };
        Assert.Equal(4, items.FirstOrDefaultEnumerable(x => x % 2 == 0));
        Assert.Equal(0, items.FirstOrDefaultEnumerable(x => x > 10));
        // A null source returns null here rather than throwing, and a null predicate on the int
        // array returns 0.
        Assert.Null(((string[])null).FirstOrDefaultEnumerable(x => true));
        Assert.Equal(0, items.FirstOrDefaultEnumerable(null));
    }

    [Fact]
    public void ThemeFactoryCreatesANewNamedThemeEachCall()
    {
        ThemeFactory theme = ThemeFactory.Create();
        // Two calls must give distinct instances, and each must come with a non-empty name.
        Assert.NotSame(theme, ThemeFactory.Create());
        Assert.False(string.IsNullOrEmpty(theme.Name));
    }

    [Fact]
    public void MainDownloadsAFileOrShowsUsage()
    {
        string path = Path.GetTempFileName();
        // Two arguments take Main's file-download path, and no arguments give the usage exit code
        // 2.
        Assert.Equal(0, Program.Main(new[] { Serve(Payload, 200), path }));
        Assert.Equal(Payload, File.ReadAllBytes(path));
        Assert.Equal(2, Program.Main(new string[0]));
    }
}
