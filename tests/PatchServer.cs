using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

/// <summary>
/// The patch and version servers: python3 -m http.server on 127.0.0.1 over a folder this run makes,
/// with WEB_REQUEST_ROOT pointing the engine stand-in's web requests at it. A newer version of the
/// app is announced.
/// </summary>
static class PatchServer
{
    public static readonly string Root = AndroidApps.NewDirectory();
    public const string DownloadUrl = "https://downloads.example/patcher";
    static readonly Process s_Server = Start();

    static Process Start()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var server = Process.Start(new ProcessStartInfo("python3", $"-m http.server {port} --bind 127.0.0.1 --directory \"{Root}\"")
            { RedirectStandardError = true, RedirectStandardOutput = true });
        server.ErrorDataReceived += (_, _) => { };
        server.BeginErrorReadLine();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => server.Kill();
        for (int i = 0; i < 100; i++)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", port);
                break;
            }
            catch (SocketException)
            {
                Thread.Sleep(50);
            }
        }
        Environment.SetEnvironmentVariable("WEB_REQUEST_ROOT", $"http://127.0.0.1:{port}");
        Write("https://security-patches.vendor.example/patch-feed/version.txt", "999.0\n" + DownloadUrl);
        return server;
    }

    /// <summary>Serves the bytes at the folder that stands for the address.</summary>
    public static void Write(string url, byte[] data)
    {
        _ = s_Server;
        var address = new Uri(url);
        var path = Path.Combine(Root, address.Host, address.AbsolutePath.TrimStart('/'));
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, data);
    }

    public static void Write(string url, string text) => Write(url, System.Text.Encoding.UTF8.GetBytes(text));

    /// <summary>Adds a line to a served list.</summary>
    public static void Append(string url, string line)
    {
        var path = Path.Combine(Root, new Uri(url).Host, new Uri(url).AbsolutePath.TrimStart('/'));
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.AppendAllText(path, line + "\n");
    }
}

/// <summary>Runs a coroutine on the engine stand-in's frame loop until it ends.</summary>
static class Frames
{
    public static void Run(System.Collections.IEnumerator routine)
    {
        var host = new UnityEngine.GameObject("host").AddComponent<UnityEngine.MonoBehaviour>();
        host.StartCoroutine(routine);
        UnityEngine.EngineLoop.RunUntilIdle();
        UnityEngine.Object.Destroy(host.gameObject);
    }
}
