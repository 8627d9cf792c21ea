// Stand-in for the servers that ALROREN.Common talks to, on 127.0.0.1 only: Qiniu's upload host
// (mkblk and mkfile, as stubs/Qiniu sends them) and the client's back end, which hands out upload
// tokens, serves files, and takes form posts (submissions, uploads and error logs at /Msg/Save).
// Start: dotnet run --project stubs/Server -- FOLDER PORT
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Server;

public static class Program
{
    const string AccessKey = "stand-in-access-key";
    const string SecretKey = "stand-in-secret-key";
    const string Bucket = "stand-in";
    const int BlockSize = 4 << 20;
    static readonly ConcurrentDictionary<string, byte[]> Blocks = new();
    static readonly object ReceivedLock = new();
    static readonly JsonSerializerOptions JsonOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static void Main(string[] args)
    {
        Start(args[0], int.Parse(args[1]));
        Console.WriteLine($"Serving {Path.GetFullPath(args[0])} on http://127.0.0.1:{args[1]}/");
        Thread.Sleep(Timeout.Infinite);
    }

    public static HttpListener Start(string folder, int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Task.Run(() =>
        {
            while (listener.IsListening)
            {
                var context = listener.GetContext();
                Task.Run(() => Handle(context, folder, port));
            }
        });
        return listener;
    }

    static void Handle(HttpListenerContext context, string folder, int port)
    {
        var request = context.Request;
        var path = Uri.UnescapeDataString(request.Url!.AbsolutePath);
        int code = 200;
        string? text = null;
        byte[]? file = null;
        try
        {
            if (request.HttpMethod == "GET" && path == "/uptoken")
            {
                text = JsonSerializer.Serialize(MakeToken(request.QueryString["key"] ?? "", port));
            }
            else if (request.HttpMethod == "POST" && (path.StartsWith("/mkblk/") || path.StartsWith("/mkfile/")))
            {
                (code, text) = Upload(request, path, folder);
            }
            else if (request.HttpMethod == "GET")
            {
                var local = Path.Combine(folder, path.TrimStart('/'));
                if (File.Exists(local))
                {
                    file = File.ReadAllBytes(local);
                }
                else
                {
                    (code, text) = (404, Error("not found"));
                }
            }
            else
            {
                text = Receive(request, path, folder);
            }
        }
        catch (Exception e)
        {
            (code, text) = (500, Error(e.Message));
        }
        var body = file ?? Encoding.UTF8.GetBytes(text ?? "");
        context.Response.StatusCode = code;
        context.Response.ContentType = file == null ? "application/json" : "application/octet-stream";
        context.Response.ContentLength64 = body.Length;
        context.Response.OutputStream.Write(body);
        context.Response.Close();
    }

    static byte[] ReadBody(HttpListenerRequest request)
    {
        using var body = new MemoryStream();
        request.InputStream.CopyTo(body);
        return body.ToArray();
    }

    static string Error(string message) => JsonSerializer.Serialize(new { error = message });

    static string UrlSafe(byte[] data) => Convert.ToBase64String(data).Replace('+', '-').Replace('/', '_');

    static byte[] FromUrlSafe(string text) => Convert.FromBase64String(text.Replace('-', '+').Replace('_', '/'));

    static string Sign(string encodedPolicy) => UrlSafe(HMACSHA1.HashData(Encoding.UTF8.GetBytes(SecretKey), Encoding.UTF8.GetBytes(encodedPolicy)));

    /// <summary>
    /// access key : signature : put policy, the way Qiniu's upload tokens are made.
    /// </summary>
    static string MakeToken(string key, int port)
    {
        var returnBody = "{\"key\":\"$(key)\",\"hash\":\"$(etag)\",\"fsize\":$(fsize),\"url\":\"http://127.0.0.1:" + port + "/$(key)\"}";
        var policy = JsonSerializer.Serialize(new { scope = Bucket + ":" + key, deadline = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds(), returnBody }, JsonOptions);
        var encoded = UrlSafe(Encoding.UTF8.GetBytes(policy));
        return AccessKey + ":" + Sign(encoded) + ":" + encoded;
    }

    static (int, string) Upload(HttpListenerRequest request, string path, string folder)
    {
        var auth = request.Headers["Authorization"] ?? "";
        var parts = auth.StartsWith("UpToken ") ? auth.Substring(8).Split(':') : [];
        // Only the signature and, below, the deadline are checked; unlike Qiniu's upload host,
        // this stub does not check the access key or that the stored key matches the token's
        // scope.
        if (parts.Length != 3 || parts[1] != Sign(parts[2]))
        {
            return (401, Error("bad token"));
        }
        var policy = JsonNode.Parse(FromUrlSafe(parts[2]))!;
        if (policy["deadline"]!.GetValue<long>() < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
        {
            return (401, Error("token expired"));
        }
        var body = ReadBody(request);
        if (path.StartsWith("/mkblk/"))
        {
            // The body is stored as the block whatever its length, and the size in the path is not
            // checked. The reply carries only ctx and offset, fewer fields than Qiniu's, which
            // also include checksum, crc32 and host.
            var ctx = Guid.NewGuid().ToString("N");
            Blocks[ctx] = body;
            return (200, JsonSerializer.Serialize(new { ctx, offset = body.Length }));
        }
        // /mkfile/SIZE/key/ENCODEDKEY, with the blocks' ctx values joined by ',' as the body
        var key = Encoding.UTF8.GetString(FromUrlSafe(path.Split('/')[4]));
        // The SIZE segment of the path is never compared with the joined length. Entries in Blocks
        // are never removed, so a ctx stays usable for as long as the process runs, unlike
        // Qiniu's, which expire.
        var joined = new MemoryStream();
        foreach (var ctx in Encoding.UTF8.GetString(body).Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            if (!Blocks.TryGetValue(ctx, out var block))
            {
                return (400, Error("unknown ctx " + ctx));
            }
            joined.Write(block);
        }
        var data = joined.ToArray();
        var local = Path.Combine(folder, key);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(local))!);
        File.WriteAllBytes(local, data);
        var returnBody = policy["returnBody"]!.GetValue<string>();
        return (200, returnBody.Replace("$(key)", key).Replace("$(etag)", Etag(data)).Replace("$(fsize)", data.Length.ToString()));
    }

    /// <summary>
    /// Qiniu's etag: a SHA-1 a 4 MiB block; one block gives 0x16 and its SHA-1, more give 0x96 and
    /// the SHA-1 of the joined block hashes.
    /// </summary>
    static string Etag(byte[] data)
    {
        var hashes = new List<byte>();
        for (int i = 0; i < data.Length || i == 0; i += BlockSize)
        {
            hashes.AddRange(SHA1.HashData(data.AsSpan(i, Math.Min(BlockSize, data.Length - i))));
        }
        return hashes.Count == 20
            ? UrlSafe([0x16, .. hashes])
            : UrlSafe([0x96, .. SHA1.HashData(hashes.ToArray())]);
    }

    /// <summary>
    /// A multipart/form-data post: saves each file part into the folder and records the path and fields.
    /// </summary>
    static string Receive(HttpListenerRequest request, string path, string folder)
    {
        var data = ReadBody(request);
        var marker = Encoding.UTF8.GetBytes("--" + request.ContentType!.Split("boundary=")[1]);
        var fields = new Dictionary<string, string>();
        int start = data.AsSpan().IndexOf(marker);
        while (start >= 0)
        {
            int partStart = start + marker.Length;
            int length = data.AsSpan(partStart).IndexOf(marker);
            if (length < 0)
            {
                break;
            }
            var part = data.AsSpan(partStart, length);
            int headerEnd = part.IndexOf("\r\n\r\n"u8);
            var headers = Encoding.UTF8.GetString(part[..headerEnd]);
            var content = part[(headerEnd + 4)..^2];
            var name = Regex.Match(headers, "; name=\"([^\"]*)\"").Groups[1].Value;
            var fileName = Regex.Match(headers, "; filename=\"([^\"]*)\"");
            if (fileName.Success)
            {
                fields[name] = Path.GetFileName(fileName.Groups[1].Value);
                File.WriteAllBytes(Path.Combine(folder, fields[name]), content.ToArray());
            }
            else
            {
                fields[name] = Encoding.UTF8.GetString(content);
            }
            start = partStart + length;
        }
        var line = JsonSerializer.Serialize(new { path, fields }, JsonOptions);
        lock (ReceivedLock)
        {
            File.AppendAllText(Path.Combine(folder, "received.jsonl"), line + "\n");
        }
        Console.WriteLine(line);
        return line;
    }
}
