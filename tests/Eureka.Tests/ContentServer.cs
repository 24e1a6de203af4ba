using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json.Nodes;

namespace Eureka.Tests;

/// <summary>
/// The server stand-in (stubs/Server), started once for the app tests on a free loopback port with
/// a copy of its data, and the app pointed at it through EUREKA_BASE_URL (the app's HTTP clients
/// read the address once, so it is one server for the whole run).
/// </summary>
public sealed class ContentServer : IDisposable
{
    private readonly Process _process;

    public string DataDir { get; }
    public string BaseUrl { get; }

    public ContentServer()
    {
        string serverDir = typeof(ContentServer).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == "ServerDirectory").Value!;
        DataDir = Directory.CreateTempSubdirectory("eureka-server-").FullName;
        CopyDirectory(Path.Combine(serverDir, "data"), DataDir);

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/";

        _process = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(serverDir, "Eureka.Server.dll"), "--urls", BaseUrl.TrimEnd('/'), "--data", DataDir },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        WaitUntilListening(port);
        Environment.SetEnvironmentVariable("EUREKA_BASE_URL", BaseUrl);
        Environment.SetEnvironmentVariable("EUREKA_VIDEO_STORAGE_URL", BaseUrl + "media/");
    }

    /// <summary>Changes the server's data file, which it reads afresh on every request.</summary>
    public void EditData(Action<JsonNode> edit)
    {
        string path = Path.Combine(DataDir, "eureka.json");
        JsonNode data = JsonNode.Parse(File.ReadAllText(path))!;
        edit(data);
        File.WriteAllText(path, data.ToJsonString());
    }

    public void Dispose()
    {
        try { _process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        _process.Dispose();
    }

    private static void WaitUntilListening(int port)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, port);
                return;
            }
            catch (SocketException) when (DateTime.UtcNow < deadline)
            {
                Thread.Sleep(100);
            }
        }
    }

    private static void CopyDirectory(string from, string to)
    {
        foreach (string dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(dir.Replace(from, to));
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            File.Copy(file, file.Replace(from, to), overwrite: true);
    }
}
