/*
 * Gives each test run its own temp directory, Mono registry store and user log, and helpers to
 * poll for a condition and to read only the log text written after a recorded length. FakeServer
 * is an HTTP listener on a free loopback port: a background thread serves GETs from Files and
 * records POSTs for HasPost. Test parallelization is off for the assembly, so tests use these
 * statics one after another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BrilaLix.renviNo.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class TestEnv
{
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "brilalix-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly string LogFile;

    /// <summary>
    /// The registry path is set before Logger.InitUserLog, so that call already sees the fresh
    /// store.
    /// </summary>
    static TestEnv()
    {
        // Under Mono the registry is a file store: this process gets a fresh one before any use.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Dir, "registry"));
        Logger.InitUserLog();
        LogFile = Path.Combine(Strings.BrivonorUserDataDir, "Logs", System.Diagnostics.Process.GetCurrentProcess().ProcessName + ".log");
    }

    /// <summary>Runs the static constructor: call it before the registry is first used.</summary>
    public static void Start()
    {
    }

    public static void WaitFor(Func<bool> done, string what)
    {
        // Polls up to 200 times at 100 ms, about 20 seconds, stopping early once done is true; the
        // final check turns a timeout into a failure naming what.
        for (int i = 0; i < 200 && !done(); i++)
            Thread.Sleep(100);
        Assert.True(done(), "timed out waiting for " + what);
    }

    public static string ReadLog(string path, long from)
    {
        if (!File.Exists(path))
            return "";
        // FileShare.ReadWrite lets this open a log that the logger may still hold open for
        // writing.
        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            // Clamping to the length means an offset past the end yields an empty string.
            stream.Seek(Math.Min(from, stream.Length), SeekOrigin.Begin);
            return new StreamReader(stream).ReadToEnd();
        }
    }

    /// <summary>
    /// A missing file counts as 0, so taking this before an action and passing it to ReadLog
    /// afterwards returns everything logged since.
    /// </summary>
    public static long LogLength(string path)
    {
        return File.Exists(path) ? new FileInfo(path).Length : 0;
    }
}

/// <summary>
/// An HttpListener on a free port standing for the guest's local service and for the cloud:
/// GET answers from Files, POST is recorded and answered "ok", gzipped when asked for.
/// </summary>
public class FakeServer : IDisposable
{
    public readonly int Port;
    public readonly string Url;
    public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
    public readonly List<string> Posts = new List<string>();
    readonly HttpListener m_Listener = new HttpListener();

    public FakeServer()
    {
        // Port 0 lets the OS pick a free port; the probe is stopped so HttpListener can bind it.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = "http://127.0.0.1:" + Port;
        m_Listener.Prefixes.Add(Url + "/");
        m_Listener.Start();
        Thread thread = new Thread(Serve);
        thread.IsBackground = true;
        thread.Start();
    }

    public bool HasPost(string text)
    {
        // The serving thread appends to Posts, so reads take the same lock.
        lock (Posts)
            return Posts.Exists(p => p.Contains(text));
    }

    void Serve()
    {
        try
        {
            while (true)
            {
                HttpListenerContext ctx = m_Listener.GetContext();
                HttpListenerRequest req = ctx.Request;
                byte[] answer;
                if (req.HttpMethod == "POST")
                {
                    string body = new StreamReader(req.InputStream).ReadToEnd();
                    lock (Posts)
                        Posts.Add(req.Url.AbsolutePath + " " + body + " " + req.Headers);
                    answer = Encoding.UTF8.GetBytes("ok");
                    if ((req.Headers["Accept-Encoding"] ?? "").Contains("gzip"))
                    {
                        MemoryStream zipped = new MemoryStream();
                        using (System.IO.Compression.GZipStream gzip = new System.IO.Compression.GZipStream(zipped, System.IO.Compression.CompressionMode.Compress))
                            gzip.Write(answer, 0, answer.Length);
                        // The GZipStream is disposed before ToArray so the gzip trailer is
                        // written.
                        answer = zipped.ToArray();
                        ctx.Response.AddHeader("Content-Encoding", "gzip");
                    }
                }
                else if (!Files.TryGetValue(req.Url.AbsolutePath, out answer))
                {
                    ctx.Response.StatusCode = 404;
                    answer = new byte[0];
                }
                ctx.Response.OutputStream.Write(answer, 0, answer.Length);
                ctx.Response.Close();
            }
        }
        catch (Exception)
        {
            // The listener was stopped.
        }
    }

    public void Dispose()
    {
        // Stopping makes the blocked GetContext throw, which ends the serving loop.
        m_Listener.Stop();
    }
}
