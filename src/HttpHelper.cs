/*
 * Wraps HttpWebRequest for file download, multipart file upload, and plain GET or multipart POST
 * requests. DownFile, UpFile and the instance Get and Post run synchronously, report progress,
 * results and failures through events, and catch every exception. DownFile and UpFile also write a
 * ContextRuntime of their steps to LogService.Error on failure. The static HttpGet and HttpPost
 * return the response body and let exceptions reach the caller. Each call builds its own request,
 * so an instance holds only its event subscribers, and each call's contextId is passed to every
 * handler so a listener can tell calls apart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Qiniu.IO;

namespace ALROREN.Common
{
    public class HttpHelper
    {
        /// <summary>
        /// Raised from the catch blocks of the four instance request methods with a message meant
        /// for display. Its contextId is the one the caller passed, not the generated log Id.
        /// </summary>
        public delegate void ErrorMsgEventHandler(string content, string contextId = "");
        public event ErrorMsgEventHandler ErrorMsg;

        /// <summary>
        /// Reports bytes received so far against Content-Length; the total is -1 when the server
        /// sends no length.
        /// </summary>
        public delegate void DownLoadProgressChangedEventHandler(long value, long max, string contextId = "");
        public event DownLoadProgressChangedEventHandler DownLoadProgressChanged;
        public delegate void DownLoadCompletedEventHandler(string downFilePath, string contextId = "");
        public event DownLoadCompletedEventHandler DownLoadCompleted;

        /// <summary>
        /// Streams the response body to downFilePath in 1024-byte chunks, replacing any existing
        /// file. DownLoadCompleted is raised only after all three streams are closed.
        /// </summary>
        public void DownFile(string url, string downFilePath, string userAgent, string contextId = "")
        {
            using (ContextRuntime logcontext = new ContextRuntime())
            {
                try
                {
                    if (!String.IsNullOrEmpty(contextId))
                    {
                        // Using the caller's id as the log Id lets a logged entry be matched to
                        // the contextId that the event handlers received.
                        logcontext.Id = contextId;
                    }
                    logcontext.SetValue("开始", "DownFile" + logcontext.Id);
                    logcontext.SetValue("DownUrl", url);
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                    request.UserAgent = userAgent;
                    request.KeepAlive = false;
                    request.Proxy = WebRequest.DefaultWebProxy;
                    // GetResponse throws WebException for error status codes as well as for
                    // network failures, so both kinds of failure end in the catch block below.
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    {
                        using (Stream responseStream = response.GetResponseStream())
                        {
                            // FileMode.Create truncates an existing file. If the request fails
                            // before this point, no file is created.
                            using (Stream stream = new FileStream(downFilePath, FileMode.Create))
                            {
                                long total = response.ContentLength;
                                long received = 0L;
                                Byte[] buffer = new Byte[1024];
                                int read = responseStream.Read(buffer, 0, buffer.Length);
                                while (read > 0)
                                {
                                    received += read;
                                    stream.Write(buffer, 0, read);
                                    // The next chunk is read before progress is raised, so each
                                    // event reports what has already been written. For a 2048-byte
                                    // body, the events report 1024 and then 2048.
                                    read = responseStream.Read(buffer, 0, buffer.Length);
                                    if (DownLoadProgressChanged != null)
                                    {
                                        DownLoadProgressChanged(received, total, contextId);
                                    }
                                }
                            }
                        }
                    }
                    if (DownLoadCompleted != null)
                    {
                        DownLoadCompleted(downFilePath, contextId);
                    }
                }
                catch (Exception e)
                {
                    logcontext.SetValue("异常", e.ToString());
                    LogService.Error(logcontext.ToString());
                    if (ErrorMsg != null)
                    {
                        // A status failure reaches this block as a WebException whose message
                        // includes the numeric code, so finding "401" in the message picks out
                        // unauthorized responses.
                        if (e.Message.IndexOf("401") != -1)
                        {
                            ErrorMsg("未授权的下载", contextId);
                        }
                        else
                        {
                            // Other errors carry the log Id, so the message can be matched to the
                            // entry that LogService wrote.
                            ErrorMsg("错误信息：" + e.Message + "\n\rLogId：" + logcontext.Id, contextId);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Reports bytes of file content written against the combined size of all files; form
        /// fields and part headers are not counted.
        /// </summary>
        public delegate void UpLoadProgressChangedEventHandler(long value, long max, string contextId = "");
        public event UpLoadProgressChangedEventHandler UpLoadProgressChanged;

        public delegate void UpLoadCompletedEventHandler(string result, string contextId = "");
        public event UpLoadCompletedEventHandler UpLoadCompleted;

        /// <summary>
        /// Sends the data entries as text fields, then each file as a binary part, all in one
        /// multipart body. It then reads the whole response as a string and passes it to
        /// UpLoadCompleted.
        /// </summary>
        public void UpFile(string url, string[] files, Dictionary<string, string> data, string userAgent, string contextId = "")
        {
            using (ContextRuntime logcontext = new ContextRuntime())
            {
                try
                {
                    if (!String.IsNullOrEmpty(contextId))
                    {
                        logcontext.Id = contextId;
                    }
                    logcontext.SetValue("开始", "UpFile" + logcontext.Id);
                    logcontext.SetValue("UpUrl", url);
                    // The boundary is a run of dashes followed by the current tick count in hex.
                    string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
                    // Each part begins with CRLF, '--' and the boundary. The closing marker adds a
                    // trailing '--' after the boundary.
                    Byte[] byteBoundary = System.Text.Encoding.UTF8.GetBytes("\r\n--" + boundary + "\r\n");
                    Byte[] byteEndBoundary = System.Text.Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

                    request.ContentType = "multipart/form-data; boundary=" + boundary;
                    request.Method = "POST";
                    request.KeepAlive = false;
                    request.UserAgent = userAgent;
                    request.Credentials = CredentialCache.DefaultCredentials;

                    using (Stream stream = request.GetRequestStream())
                    {
                        string format = "Content-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}";
                        if (data != null)
                        {
                            foreach (string key in data.Keys)
                            {
                                stream.Write(byteBoundary, 0, byteBoundary.Length);
                                string s = string.Format(format, key, data[key]);
                                Byte[] bytes = System.Text.Encoding.UTF8.GetBytes(s);
                                stream.Write(bytes, 0, bytes.Length);
                            }
                        }

                        string fileFormat = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: application/octet-stream\r\n\r\n";
                        Byte[] buffer = new Byte[4096];
                        int read = 0;
                        long uploaded = 0L;
                        long total = 0L;
                        // File sizes are summed before any file part is sent, so progress runs
                        // from 0 up to the total across all files. A missing file throws here,
                        // inside the try, before any file bytes are written.
                        foreach (string file in files)
                        {
                            total += new FileInfo(file).Length;
                        }
                        for (int i = 0; i < files.Length; i++)
                        {
                            stream.Write(byteBoundary, 0, byteBoundary.Length);
                            // Parts are named file0, file1, and so on in array order. Only the
                            // file name, without its directory, is sent as filename.
                            string header = string.Format(fileFormat, "file" + i, Path.GetFileName(files[i]));
                            Byte[] headerBytes = System.Text.Encoding.UTF8.GetBytes(header);
                            stream.Write(headerBytes, 0, headerBytes.Length);
                            using (FileStream fileStream = new FileStream(files[i], FileMode.Open, FileAccess.Read))
                            {
                                while ((read = fileStream.Read(buffer, 0, buffer.Length)) != 0)
                                {
                                    uploaded += read;//实际已经上传的数据
                                    stream.Write(buffer, 0, read);
                                    if (UpLoadProgressChanged != null)
                                    {
                                        UpLoadProgressChanged(uploaded, total, contextId);
                                    }
                                }
                            }
                        }
                        // The end marker must follow the last part. Leaving the using block closes
                        // the request stream before GetResponse is called.
                        stream.Write(byteEndBoundary, 0, byteEndBoundary.Length);
                    }
                    string result = "";
                    using (HttpWebResponse httpWebResponse = (HttpWebResponse)request.GetResponse())
                    {
                        using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
                        {
                            result = streamReader.ReadToEnd();
                        }
                    }
                    if (UpLoadCompleted != null)
                    {
                        UpLoadCompleted(result, contextId);
                    }
                }
                catch (Exception e)
                {
                    logcontext.SetValue("异常", e.ToString());
                    LogService.Error(logcontext.ToString());
                    if (ErrorMsg != null)
                    {
                        if (e.Message.IndexOf("401") != -1)
                        {
                            ErrorMsg("未授权的提交", contextId);
                        }
                        else
                        {
                            ErrorMsg("错误信息：" + e.Message + "\n\rLogId：" + logcontext.Id, contextId);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Sends a GET with a 30-second timeout and returns the body, read by StreamReader with its
        /// default UTF-8 handling. Errors, including error status codes thrown by GetResponse,
        /// propagate to the caller.
        /// </summary>
        public static string HttpGet(string url, string userAgent = "")
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.KeepAlive = false;
            request.UserAgent = userAgent;
            request.Credentials = CredentialCache.DefaultCredentials;
            request.Timeout = 30000;
            request.Proxy = WebRequest.DefaultWebProxy;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                //返回请求流                    
                using (StreamReader _reader = new StreamReader(response.GetResponseStream()))
                {
                    return _reader.ReadToEnd();
                }
            }
        }
        /// <summary>
        /// Sends the data entries as multipart text fields with a 60-second timeout and returns the
        /// body. A null data map sends only the closing marker. Errors propagate to the caller.
        /// </summary>
        public static string HttpPost(string url, Dictionary<string, string> data, string userAgent = "")
        {
            string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
            Byte[] byteBoundary = System.Text.Encoding.UTF8.GetBytes("\r\n--" + boundary + "\r\n");
            Byte[] byteEndBoundary = System.Text.Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            request.Method = "POST";
            request.KeepAlive = false;
            request.UserAgent = userAgent;
            request.Credentials = CredentialCache.DefaultCredentials;
            request.Timeout = 60000;
            request.Proxy = WebRequest.DefaultWebProxy;

            using (Stream stream = request.GetRequestStream())
            {
                string format = "Content-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}";
                if (data != null)
                {
                    foreach (string key in data.Keys)
                    {
                        stream.Write(byteBoundary, 0, byteBoundary.Length);
                        string s = string.Format(format, key, data[key]);
                        Byte[] bytes = System.Text.Encoding.UTF8.GetBytes(s);
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
                stream.Write(byteEndBoundary, 0, byteEndBoundary.Length);
            }

            string result = "";
            using (HttpWebResponse httpWebResponse = (HttpWebResponse)request.GetResponse())
            {
                using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
                {
                    result = streamReader.ReadToEnd();
                }
            }
            return result;
        }

        /// <summary>
        /// Raised at the start of Get and Post, before the request is created.
        /// </summary>
        public delegate void HttpRequestBeforeEventHandler(string contextId = "");
        public event HttpRequestBeforeEventHandler HttpRequestBefore;
        public delegate void HttpRequestCompletedEventHandler(string result, string contextId = "");
        public event HttpRequestCompletedEventHandler HttpRequestCompleted;
        /// <summary>
        /// Sends the same request as HttpGet, but the body goes to HttpRequestCompleted and errors
        /// go to ErrorMsg instead of being returned or thrown.
        /// </summary>
        public void Get(string url, string userAgent = "", string contextId = "")
        {
            try
            {
                if (HttpRequestBefore != null)
                {
                    HttpRequestBefore(contextId);
                }
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                request.KeepAlive = false;
                request.UserAgent = userAgent;
                request.Credentials = CredentialCache.DefaultCredentials;
                request.Timeout = 30000;
                request.Proxy = WebRequest.DefaultWebProxy;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    using (StreamReader _reader = new StreamReader(response.GetResponseStream()))
                    {
                        // The response body is read only when a handler is subscribed; without
                        // one, the response is closed unread.
                        if (HttpRequestCompleted != null)
                        {
                            HttpRequestCompleted(_reader.ReadToEnd(), contextId);
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                if (ErrorMsg != null)
                {
                    if (ex.Message.IndexOf("401") != -1)
                    {
                        ErrorMsg("未授权的请求", contextId);
                    }
                    else
                    {
                        // Unlike in DownFile and UpFile, these errors are neither logged nor
                        // tagged with a log Id.
                        ErrorMsg("错误信息：" + ex.Message, contextId);
                    }
                }
            }
        }
        /// <summary>
        /// Sends the same multipart request as HttpPost, but reports through HttpRequestBefore,
        /// HttpRequestCompleted and ErrorMsg instead of returning or throwing.
        /// </summary>
        public void Post(string url, Dictionary<string, string> data, string userAgent = "", string contextId = "")
        {
            try
            {
                if (HttpRequestBefore != null)
                {
                    HttpRequestBefore(contextId);
                }
                //自定义编码UTF-8
                string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
                Byte[] byteBoundary = System.Text.Encoding.UTF8.GetBytes("\r\n--" + boundary + "\r\n");
                Byte[] byteEndBoundary = System.Text.Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.ContentType = "multipart/form-data; boundary=" + boundary;
                request.Method = "POST";
                request.KeepAlive = false;
                request.UserAgent = userAgent;
                request.Credentials = CredentialCache.DefaultCredentials;
                request.Timeout = 60000;
                request.Proxy = WebRequest.DefaultWebProxy;
                using (Stream stream = request.GetRequestStream())
                {
                    string format = "Content-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}";
                    if (data != null)
                    {
                        foreach (string key in data.Keys)
                        {
                            stream.Write(byteBoundary, 0, byteBoundary.Length);
                            string s = string.Format(format, key, data[key]);
                            Byte[] bytes = System.Text.Encoding.UTF8.GetBytes(s);
                            stream.Write(bytes, 0, bytes.Length);
                        }
                    }
                    stream.Write(byteEndBoundary, 0, byteEndBoundary.Length);
                }
                using (HttpWebResponse httpWebResponse = (HttpWebResponse)request.GetResponse())
                {
                    using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
                    {
                        if (HttpRequestCompleted != null)
                        {
                            // As in Get, the body is read only when a completion handler is
                            // subscribed.
                            HttpRequestCompleted(streamReader.ReadToEnd(), contextId);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (ErrorMsg != null)
                {
                    if (ex.Message.IndexOf("401") != -1)
                    {
                        ErrorMsg("未授权的请求", contextId);
                    }
                    else
                    {
                        ErrorMsg("错误信息：" + ex.Message, contextId);
                    }
                }
            }
        }
    }
}
