/*
 * Tests HttpHelper against the local test server: downloads with their progress, completion and
 * error events; multipart uploads of several files with form fields; the static HttpGet and
 * HttpPost; and the order in which Get and Post raise their before, completed and error events.
 * Each test first writes the file it needs into TestServer.Folder, then compares what the helper
 * reports with what the server served or recorded.
 */
using ALROREN.Common;
using Xunit;

namespace Tests;

public class HttpHelperTests
{
    static string Url => TestServer.Url;

    [Fact]
    public void DownFileReportsProgressAndCompletionOrError()
    {
        // The fixed seed 2 gives the same 10000 bytes on every run, so the byte-for-byte
        // comparison and the final (10000, 10000) progress pair are predictable.
        var data = new byte[10000];
        new Random(2).NextBytes(data);
        File.WriteAllBytes(Path.Combine(TestServer.Folder, "down.bin"), data);
        var target = Path.GetTempFileName();
        var helper = new HttpHelper();
        var progress = new List<(long, long)>();
        var completed = new List<string>();
        var errors = new List<string>();
        helper.DownLoadProgressChanged += (value, max, id) => progress.Add((value, max));
        helper.DownLoadCompleted += (path, id) => completed.Add(path);
        helper.ErrorMsg += (content, id) => errors.Add(content);

        helper.DownFile(Url + "/down.bin", target, "tests");
        Assert.Equal(data, File.ReadAllBytes(target));
        Assert.Equal((10000L, 10000L), progress.Last());
        Assert.Equal([target], completed);
        Assert.Empty(errors);

        // The missing file gets a 404 from the server. The single error message is expected to
        // contain the fourth argument after "LogId：", written with the full-width colon.
        helper.DownFile(Url + "/missing.bin", target, "tests", "ctx-down");
        Assert.Contains("LogId：ctx-down", Assert.Single(errors));
    }

    [Fact]
    public void UpFileSendsFilesAndFields()
    {
        var first = Path.Combine(Directory.CreateTempSubdirectory().FullName, "up-first.txt");
        var second = Path.Combine(Path.GetDirectoryName(first)!, "up-second.bin");
        File.WriteAllText(first, "first file");
        File.WriteAllBytes(second, new byte[9000]);
        var helper = new HttpHelper();
        var progress = new List<(long, long)>();
        string? answer = null;
        helper.UpLoadProgressChanged += (value, max, id) => progress.Add((value, max));
        helper.UpLoadCompleted += (result, id) => answer = result;

        // With two paths, the server is expected to see the files as fields file0 and file1 in
        // list order, next to name and n. The Chinese value checks that non-ASCII text survives
        // the form encoding.
        helper.UpFile(Url + "/upfile", [first, second], new Dictionary<string, string> { ["name"] = "签章", ["n"] = "1" }, "tests");
        var fields = TestServer.Received("/upfile");
        Assert.Equal(("签章", "1", "up-first.txt", "up-second.bin"), (fields.GetProperty("name").GetString(), fields.GetProperty("n").GetString(), fields.GetProperty("file0").GetString(), fields.GetProperty("file1").GetString()));
        Assert.Equal(File.ReadAllBytes(second), File.ReadAllBytes(Path.Combine(TestServer.Folder, "up-second.bin")));
        // 9010 is the two files' combined size (the 10 bytes of "first file" plus 9000 zero
        // bytes), so upload progress is expected to count file contents only, not boundaries or
        // text fields.
        Assert.Equal((9010L, 9010L), progress.Last());
        Assert.Contains("\"path\":\"/upfile\"", answer);
    }

    [Fact]
    public void StaticHttpGetAndHttpPost()
    {
        File.WriteAllText(Path.Combine(TestServer.Folder, "get.txt"), "served");
        Assert.Equal("served", HttpHelper.HttpGet(Url + "/get.txt"));
        var answer = HttpHelper.HttpPost(Url + "/httppost", new Dictionary<string, string> { ["a"] = "b" });
        Assert.Equal("{\"path\":\"/httppost\",\"fields\":{\"a\":\"b\"}}", answer);
    }

    [Fact]
    public void GetAndPostRaiseBeforeCompletedAndError()
    {
        File.WriteAllText(Path.Combine(TestServer.Folder, "get2.txt"), "served");
        var helper = new HttpHelper();
        var events = new List<string>();
        helper.HttpRequestBefore += id => events.Add("before " + id);
        helper.HttpRequestCompleted += (result, id) => events.Add(result + " " + id);
        helper.ErrorMsg += (content, id) => events.Add("error " + id);

        helper.Get(Url + "/get2.txt", "tests", "g");
        helper.Post(Url + "/post", new Dictionary<string, string> { ["x"] = "y" }, "tests", "p");
        // Nothing listens on a free port, so for id "e" the expected sequence is the before event
        // followed by an error event, with no completed event.
        helper.Get("http://127.0.0.1:" + TestServer.FreePort() + "/", "tests", "e");
        Assert.Equal(["before g", "served g", "before p", "{\"path\":\"/post\",\"fields\":{\"x\":\"y\"}} p", "before e", "error e"], events);
    }
}
