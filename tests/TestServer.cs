using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace Tests;

/// <summary>
/// One stand-in server (stubs/Server) for all tests, on a free loopback port, serving a temporary folder.
/// </summary>
static class TestServer
{
    public static readonly string Folder = Directory.CreateTempSubdirectory().FullName;
    public static readonly string Url;

    static TestServer()
    {
        int port = FreePort();
        Server.Program.Start(Folder, port);
        Url = "http://127.0.0.1:" + port;
    }

    /// <summary>
    /// A port that nothing listens on, whose number holds no "401" or "403" (error texts are matched on those).
    /// </summary>
    public static int FreePort()
    {
        while (true)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            if (!port.ToString().Contains("401") && !port.ToString().Contains("403"))
            {
                return port;
            }
        }
    }

    /// <summary>
    /// The fields of the last post that the server recorded in received.jsonl and that passes the filter.
    /// </summary>
    public static JsonElement Received(string path, Func<JsonElement, bool>? filter = null)
    {
        return File.ReadAllLines(Path.Combine(Folder, "received.jsonl"))
            .Select(line => JsonDocument.Parse(line).RootElement)
            .Last(e => e.GetProperty("path").GetString() == path && (filter == null || filter(e.GetProperty("fields"))))
            .GetProperty("fields");
    }
}
