// An example of ALROREN.Common in use: download a file, show its hashes, upload it to Qiniu and submit it.
// Usage: dotnet run --project example -- URL FILENAME TOKENURL KEY UPURL
using ALROREN.Common;

log4net.Config.XmlConfigurator.Configure(log4net.LogManager.GetRepository(typeof(LogService).Assembly),
    new FileInfo(Path.Combine(AppContext.BaseDirectory, "log4net.config")));

// The launcher hands the client its values as one string, which the client reads back.
var launch = new Arg { Url = args[0], FileName = args[1], QNTokenUrl = args[2], QNKey = args[3], Up = args[4] }.MakeArgStr();
Console.WriteLine("Launch string: " + launch);
var arg = new Arg();
arg.GetArg(launch);

var http = new HttpHelper();
http.DownLoadProgressChanged += (value, max, id) => Console.WriteLine($"Downloaded {value} of {max}");
http.DownLoadCompleted += (path, id) => Console.WriteLine("Downloaded to " + path);
http.ErrorMsg += (content, id) => Console.WriteLine("Download error: " + content);
http.DownFile(arg.Url, arg.FileName, "ALROREN.Common example");

Console.WriteLine("Qiniu etag: " + QETag.calcETag(arg.FileName));
Console.WriteLine("MD5: " + Common.GetMD5HashFromFile(arg.FileName));

QNHelper.UpLoadProgressChanged += (value, max, tips, id) => Console.WriteLine($"{tips} ({value}/{max})");
QNHelper.UpLoadCompleted += (result, id) => Console.WriteLine("Submitted: " + result);
QNHelper.ErrorMsg += (content, id) => Console.WriteLine("Submit error: " + content);
QNHelper.Submit(arg.QNTokenUrl, arg.FileName, arg.QNKey, arg.Up, new Dictionary<string, string> { ["Params"] = arg.Params ?? "" }, "ALROREN.Common example");
