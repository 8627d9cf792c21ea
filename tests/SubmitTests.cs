/*
 * Runs QNHelper's submissions end to end against the test server. Each test points QINIU_UP_HOST
 * at that server or at a port with nothing listening, submits a temporary file through a token
 * URL, and then inspects both the events that Run collected and what the server stored or
 * recorded. A concurrent test holds two submits at chosen steps, and a last test checks that a
 * LogService error reaches the log endpoint with its token.
 */
using System.Text.Json;
using ALROREN.Common;
using Xunit;

namespace Tests;

/// <summary>
/// QNHelper's events and log4net's configuration are static, so these tests share one class and run in turn.
/// </summary>
public class SubmitTests
{
    static string Url => TestServer.Url;

    /// <summary>
    /// Seeding Random with the length gives each file size its own fixed content on every run.
    /// </summary>
    static string WriteFile(int length)
    {
        var data = new byte[length];
        new Random(length).NextBytes(data);
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, data);
        return path;
    }

    /// <summary>
    /// Runs a submission with the events attached; returns (completed answers, error messages, progress).
    /// </summary>
    static (List<string>, List<string>, List<(long, long, string)>) Run(Action submit)
    {
        var completed = new List<string>();
        var errors = new List<string>();
        var progress = new List<(long, long, string)>();
        // The handlers lock their lists because events can arrive from more than one thread, as in
        // the concurrent test, where a second submit runs on its own thread.
        QNHelper.UpLoadCompletedEventHandler onCompleted = (result, id) => { lock (completed) completed.Add(result); };
        QNHelper.ErrorMsgEventHandler onError = (content, id) => { lock (errors) errors.Add(content); };
        QNHelper.UpLoadProgressChangedEventHandler onProgress = (value, max, tips, id) => { lock (progress) progress.Add((value, max, tips)); };
        QNHelper.UpLoadCompleted += onCompleted;
        QNHelper.ErrorMsg += onError;
        QNHelper.UpLoadProgressChanged += onProgress;
        try
        {
            submit();
        }
        finally
        {
            QNHelper.UpLoadCompleted -= onCompleted;
            QNHelper.ErrorMsg -= onError;
            QNHelper.UpLoadProgressChanged -= onProgress;
        }
        return (completed, errors, progress);
    }

    [Fact]
    public void SubmitUploadsInBlocksThenPostsTheResult()
    {
        // This makes the Qiniu upload code send mkblk and mkfile to the test server rather than to
        // the zone's host.
        Environment.SetEnvironmentVariable("QINIU_UP_HOST", Url);
        // 4 MiB plus 12345 bytes makes two blocks, so the upload needs two mkblk calls and the
        // etag takes its multi-block form.
        var file = WriteFile((4 << 20) + 12345);
        var key = "submit/" + Guid.NewGuid() + ".bin";
        var (completed, errors, progress) = Run(() => QNHelper.Submit(Url + "/uptoken?key=" + key, file, key, Url + "/submit", new Dictionary<string, string> { ["orderId"] = "42" }, "tests", Guid.NewGuid().ToString()));

        Assert.Empty(errors);
        Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(TestServer.Folder, key)));
        var fields = JsonDocument.Parse(Assert.Single(completed)).RootElement.GetProperty("fields");
        Assert.Equal("42", fields.GetProperty("orderId").GetString());
        // QNResult is expected to be the upload host's filled-in returnBody. Its hash must equal
        // the locally computed etag, and its url must point at the stored key.
        var stored = JsonDocument.Parse(fields.GetProperty("QNResult").GetString()!).RootElement;
        Assert.Equal(QETag.calcETag(file), stored.GetProperty("hash").GetString());
        Assert.Equal(Url + "/" + key, stored.GetProperty("url").GetString());
        // Progress is expected to include a 100/100 step while the file uploads and to end with
        // 1/1 while the data is posted.
        Assert.Contains((100L, 100L, "正在上传签章文件"), progress);
        Assert.Equal((1L, 1L, "正在提交数据"), progress.Last());
    }

    [Fact]
    public void SubmitReportsABadTokenAsUnauthorized()
    {
        Environment.SetEnvironmentVariable("QINIU_UP_HOST", Url);
        // The token URL serves the JSON string "bad", which the upload host rejects with 401.
        // Submit is then expected to raise one unauthorized error and no completion.
        File.WriteAllText(Path.Combine(TestServer.Folder, "badtoken.txt"), "\"bad\"");
        var (completed, errors, _) = Run(() => QNHelper.Submit(Url + "/badtoken.txt", WriteFile(100), "bad.bin", Url + "/submit", new Dictionary<string, string>(), "tests", Guid.NewGuid().ToString()));
        Assert.Empty(completed);
        Assert.Contains("未获得授权", Assert.Single(errors));
    }

    [Fact]
    public void SubmitGivesNetworkAdviceWhenTheUploadHostDoesNotAnswer()
    {
        // With nothing listening, every mkblk try fails, so the upload reports "Make Block Error".
        // The message is expected to add advice to check the network.
        Environment.SetEnvironmentVariable("QINIU_UP_HOST", "http://127.0.0.1:" + TestServer.FreePort());
        var (completed, errors, _) = Run(() => QNHelper.Submit(Url + "/uptoken?key=none.bin", WriteFile(100), "none.bin", Url + "/submit", new Dictionary<string, string>(), "tests", Guid.NewGuid().ToString()));
        Assert.Empty(completed);
        var error = Assert.Single(errors);
        Assert.Contains("Make Block Error", error);
        Assert.Contains("请检查当前网络环境", error);
    }

    [Fact]
    public void ConcurrentSubmitsAreJudgedByTheirOwnUploads()
    {
        Environment.SetEnvironmentVariable("QINIU_UP_HOST", Url);
        File.WriteAllText(Path.Combine(TestServer.Folder, "badtoken.txt"), "\"bad\"");
        string good = Guid.NewGuid().ToString(), bad = Guid.NewGuid().ToString();
        var key = "both/" + good + ".bin";
        var goodUploaded = new ManualResetEventSlim();
        var badUploaded = new ManualResetEventSlim();
        // The bad upload runs between the good one's upload and its check.
        QNHelper.UpLoadProgressChangedEventHandler hold = (value, max, tips, id) =>
        {
            // The bad submit's first event with max 0 holds it until the good submit reaches its
            // integrity check. The good one then waits until the bad one reaches its own check.
            // The 10-second timeouts keep a broken ordering from hanging the test.
            if (id == bad && max == 0) goodUploaded.Wait(10000);
            if (id == bad && tips == "正在检测上传完整性") badUploaded.Set();
            if (id == good && tips == "正在检测上传完整性") { goodUploaded.Set(); badUploaded.Wait(10000); }
        };
        QNHelper.UpLoadProgressChanged += hold;
        try
        {
            var (completed, errors, _) = Run(() =>
            {
                // The bad submit runs on a second thread so that both submissions are in progress
                // at once; Join waits for it before Run detaches the handlers.
                var badThread = new Thread(() => QNHelper.Submit(Url + "/badtoken.txt", WriteFile(100), "bad.bin", Url + "/submit", new Dictionary<string, string>(), "tests", bad));
                badThread.Start();
                QNHelper.Submit(Url + "/uptoken?key=" + key, WriteFile(200), key, Url + "/submit", new Dictionary<string, string>(), "tests", good);
                badThread.Join();
            });
            Assert.Single(completed);
            Assert.Contains("未获得授权", Assert.Single(errors));
        }
        finally
        {
            QNHelper.UpLoadProgressChanged -= hold;
        }
    }

    [Fact]
    public void SXDES_SubmitPostsQNResultAndContent()
    {
        Environment.SetEnvironmentVariable("QINIU_UP_HOST", Url);
        var file = WriteFile(3000);
        var key = "des/" + Guid.NewGuid() + ".bin";
        var (completed, errors, _) = Run(() => QNHelper.SXDES_Submit(Url + "/uptoken?key=" + key, file, key, Url + "/des", new Dictionary<string, string> { ["id"] = "9" }, "tests", Guid.NewGuid().ToString()));

        Assert.Empty(errors);
        var fields = JsonDocument.Parse(Assert.Single(completed)).RootElement.GetProperty("fields");
        Assert.Equal("9", fields.GetProperty("id").GetString());
        // SXDES_Submit is expected to post the upload result twice, as QNResult and as Content,
        // with the file's etag as its hash.
        Assert.Equal(fields.GetProperty("QNResult").GetString(), fields.GetProperty("Content").GetString());
        Assert.Equal(QETag.calcETag(file), JsonDocument.Parse(fields.GetProperty("Content").GetString()!).RootElement.GetProperty("hash").GetString());
    }

    [Fact]
    public void LogServiceErrorIsPostedSignedToTheLogServer()
    {
        var repository = log4net.LogManager.GetRepository(typeof(LogService).Assembly);
        // Only this appender, pointed at the test server, is configured; ResetConfiguration in
        // finally removes it so that later logging does not post there.
        log4net.Config.BasicConfigurator.Configure(repository, new Log4SendToSXAppender { Url = Url });
        try
        {
            var message = "log " + Guid.NewGuid();
            LogService.Error(message);
            // The filter picks this test's post by its unique message, since earlier posts to
            // /Msg/Save may already be recorded.
            var fields = TestServer.Received("/Msg/Save", f => f.GetProperty("data").GetString() == message);
            string Field(string name) => fields.GetProperty(name).GetString()!;
            Assert.Equal(("YOUR_APP_ID", "SXCA_Error_logs"), (Field("appid"), Field("flag")));
            // The token is expected to be HMACSHA1 of flag, message, appid and the posted t field
            // concatenated in that order, keyed with the private key.
            Assert.Equal(Common.HMACSHA1(Field("flag") + message + Field("appid") + Field("t"), "YOUR_PRIVATE_KEY"), Field("token"));
        }
        finally
        {
            repository.ResetConfiguration();
        }
    }
}
