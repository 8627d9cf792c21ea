/*
 * Uploads a local file with the Qiniu resumable uploader, then posts the upload result together
 * with the caller's data to a server, reporting stages, percentages, completion and failures
 * through three static events. Each Submit variant runs the same sequence: fetch a token by HTTP
 * GET, call UpFile, check the JSON body it returned, add it to the caller's dictionary and post
 * that. UpFile hands its outcome back through thread-static fields that the Submit methods read
 * right after the call, on the same thread. Exceptions inside the sequence are logged and reported
 * through ErrorMsg rather than rethrown.
 */
using Newtonsoft.Json.Linq;
using Qiniu.Common;
using Qiniu.IO;
using Qiniu.IO.Model;
using Qiniu.JSON;
using System;
using System.Collections.Generic;

namespace ALROREN.Common
{
    /// <summary>
    /// 七牛辅助类
    /// </summary>
    public class QNHelper
    {
        /// <summary>
        /// 提交失败的回调函数的声明
        /// </summary>
        /// <param name="content"></param>
        public delegate void ErrorMsgEventHandler(string content,string contextId="");

        /// <summary>
        /// 进度条回调函数的声明
        /// </summary>
        /// <param name="value"></param>
        /// <param name="max"></param>
        /// <param name="tips"></param>
        public delegate void UpLoadProgressChangedEventHandler(long value, long max, string tips, string contextId = "");
        /// <summary>
        /// 上传完毕事件
        /// </summary>
        /// <param name="result">上传结果</param>
        public delegate void UpLoadCompletedEventHandler(string result, string contextId = "");

        /// <summary>
        /// 错误信息处理事件
        /// </summary>
        public static  event ErrorMsgEventHandler ErrorMsg;
        /// <summary>
        /// 进度条事件
        /// </summary>
        public static event UpLoadProgressChangedEventHandler UpLoadProgressChanged;
        /// <summary>
        /// 上传完成事件
        /// </summary>
        public static  event UpLoadCompletedEventHandler UpLoadCompleted;

        /// <summary>
        /// Runs once before QNHelper is first used. It picks the CN_East zone for the SDK and
        /// replaces the SDK's JSON hooks with the Newtonsoft-based classes at the end of this file.
        /// </summary>
        static QNHelper()
        {
            Qiniu.Common.Config.SetZone(ZoneID.CN_East, false);//设置华东
            JsonHelper.JsonSerializer = new AnotherJsonSerializer();
            JsonHelper.JsonDeserializer = new AnotherJsonDeserializer();
        }

        /// <summary>
        /// 返回的json
        /// </summary>
        [ThreadStatic]
        private static string _respJson = null;
        /// <summary>
        /// 内部全局变量 是否成功
        /// </summary>
        [ThreadStatic]
        private static bool _isOk = false;
        /// <summary>
        /// 返回状态码
        /// </summary>
        [ThreadStatic]
        private static int _code = 0;
        /// <summary>
        /// 上传文件
        /// </summary>
        /// <param name="filePath">上传的文件路径</param>
        /// <param name="key">上传到七牛的key</param>
        /// <param name="token">令牌信息</param>
        /// <returns></returns>
        private static string UpFile(string filePath,string key,string token,string contextId="")
        {
            // These statics hold only the outcome of the latest UpFile call on this thread, and both
            // Submit methods read them right after calling it. Resetting them first keeps an earlier
            // success from carrying over into this call.
            _isOk = false;
            _respJson = null;
            // Resume records live in one fixed folder with one file per contextId, so uploads
            // given the same contextId use the same record file. The folder is created on first
            // use.
            var path = @"c:\sxca\Qiniu\";
            var LogPath = path+ contextId + ".qnp";
            if (!System.IO.Directory.Exists(path))
            {
                System.IO.Directory.CreateDirectory(path);
            }
            // Chunks are 4096 KB. The record file path and a try count of 3 go to UploadFile,
            // which calls SXCAOnUploadProgressChanged as bytes are sent.
            ResumableUploader up = new ResumableUploader(false, ChunkUnit.U4096K); //设置块大小
            var result = up.UploadFile(filePath, key, token, LogPath, 3, SXCAOnUploadProgressChanged);
            // Success means HTTP 200 only. _respJson keeps the text form of the whole result for
            // the logs, while the method returns just the response body, which the Submit methods
            // parse as JSON.
            _isOk = result.Code == 200;
            _code = result.Code;
            _respJson = result.ToString();
            
            return result.Text;
        }
        /// <summary>
        /// Turns byte counts into a whole percentage against a max of 100: 3,000,000 of 12,000,000
        /// bytes reports 25. Integer division drops fractions, and a totalBytes of zero throws
        /// DivideByZeroException. No contextId is passed, so handlers get the delegate's default.
        /// </summary>
        private static void SXCAOnUploadProgressChanged(long uploadedBytes, long totalBytes)
        {
            if (UpLoadProgressChanged != null)
            {
                UpLoadProgressChanged(uploadedBytes * 100 / totalBytes, 100, "正在上传签章文件");
            }
        }


        /// <summary>
        /// 聊呗专用提交
        /// </summary>
        /// <param name="QNTokenUrlEx"></param>
        /// <param name="SaveFilePath"></param>
        /// <param name="QNKeyEx"></param>
        /// <param name="Up"></param>
        /// <param name="Dict"></param>
        /// <param name="userAgent"></param>
        /// <param name="contextId"></param>
        public static void Submit(string QNTokenUrlEx, string SaveFilePath, string QNKeyEx, string Up, Dictionary<string, string> Dict, string userAgent, string contextId= "")
        {
            // logcontext gathers one entry per stage through SetValue, and its ToString is what
            // goes to the error log, so the entries show how far a failed submission got.
            using (var logcontext = new ContextRuntime()) 
            {
                try
                {  
                    // Using the caller's contextId as the log Id makes the LogId in the generic
                    // error message match the id the caller passed in.
                    if (!string.IsNullOrEmpty(contextId))
                    {
                        logcontext.Id = contextId;
                    }
                    logcontext.SetValue("开始", "Submit"+ logcontext.Id);
                    //获得令牌
                    if (UpLoadProgressChanged != null)
                    {
                        // The (1, 1) and (1, 0) pairs raised between stages label the stages for
                        // the progress handler rather than measure anything; real percentages come
                        // from SXCAOnUploadProgressChanged while UpFile runs.
                        UpLoadProgressChanged(1, 1, "正在请求令牌", contextId);
                    }
                    logcontext.SetValue("第一步", "正在请求令牌");
                    // The token endpoint's body is used as the token once every double quote is
                    // removed, so a JSON string body such as "abc" becomes abc.
                    var token = HttpHelper.HttpGet(QNTokenUrlEx, userAgent);


                    if (UpLoadProgressChanged != null)
                    {
                        UpLoadProgressChanged(1, 0, "正在上传签章文件", contextId);
                    }
                    logcontext.SetValue("第二步", "正在上传签章文件");
                    //上传签章文件
                    var result = UpFile(SaveFilePath, QNKeyEx, token.Replace("\"", ""), contextId);

                    // _respJson and _isOk are read straight after UpFile on the same thread, and
                    // being thread-static keeps another thread's upload from changing them in
                    // between.
                    logcontext.SetValue("上传结果", _respJson == null ? "null" : _respJson);
                    if (UpLoadProgressChanged != null)
                    {
                        UpLoadProgressChanged(1, 1, "正在检测上传完整性", contextId);
                    }
                    logcontext.SetValue("第三步", "正在检测上传完整性");
                    var accept = true;
                    JObject json;
                    try
                    {
                        // The body is inspected only after an HTTP 200. It must be a JSON object,
                        // and a missing accept counts as true. A missing or empty url turns the
                        // upload into a failure even though the status was 200.
                        if (_isOk)
                        {
                            json = (JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(result);
                            accept = Convert.ToBoolean(json["accept"] ?? "true");
                            if (json["url"] == null || string.IsNullOrEmpty(json["url"].ToString()))//如果url为空，则不通过
                            {
                                _isOk = false;
                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        // A body that is not a JSON object, or an accept value Convert.ToBoolean
                        // cannot read, is logged here and thrown again as a new exception, which
                        // the outer catch logs a second time and reports.
                        logcontext.SetValue("第三步1", ex.ToString());
                        logcontext.SetValue("第三步2", _respJson==null?"":_respJson);
                        LogService.Error(logcontext.ToString());
                        throw new Exception("签章文件提交失败：" + ex.Message);
                    }

                    // A failed status gives a message with the status code and body: code 403
                    // gives "...:[403]...", which the outer catch finds by its text and turns into
                    // the authorization message. A 200 with accept false gives the
                    // incomplete-upload message instead.
                    if (accept == false || _isOk == false)
                    {
                        logcontext.SetValue("第三步3", _respJson == null ? "" : _respJson);
                        LogService.Error(logcontext.ToString());
                        if (_isOk == false)
                        {
                            throw new Exception("签章文件提交失败:["+ _code + "]" + result);
                        }
                        else
                        {
                            throw new Exception("签章文件提交不完整，检测未通过");
                        }
                        
                    }
                    if (UpLoadProgressChanged != null)
                    {
                        UpLoadProgressChanged(1, 1, "正在提交数据", contextId);
                    }
                    logcontext.SetValue("第四步", "正在提交数据");
                    // Dict is the caller's own dictionary and gains a QNResult entry holding the
                    // upload body. Add throws if that key already exists, as when the same
                    // dictionary is passed to a second Submit, and the outer catch then reports
                    // it.
                    Dict.Add("QNResult", result);
                    //将七牛返回的结果一并提交
                    var res = HttpHelper.HttpPost(Up, Dict, userAgent);
                    // UpLoadCompleted receives the server's response text exactly as returned; it
                    // is not checked here.
                    if (UpLoadCompleted != null)
                    {
                        UpLoadCompleted(res, contextId);
                    }
                }
                catch (Exception ex)
                {
                    logcontext.SetValue("异常", ex.ToString());
                    LogService.Error(logcontext.ToString());
                    if (ErrorMsg != null)
                    {
                        if (ex.Message.IndexOf("401") != -1 || ex.Message.IndexOf("403") != -1)
                        {
                            ErrorMsg(string.Format("错误信息：{0}\n\r详细信息：{1}\n\r\n\r{2}", "未获得授权", ex.Message, "请联系客服解决"), contextId);
                        }
                        else if (ex.Message.IndexOf("Make Block Error") != -1)
                        {
                            ErrorMsg(string.Format("错误信息：{0}\n\r\n\r尝试解决：\n\r{1}", "提交数据时发生意外错误（" + ex.Message + "），请稍后重新提交", "   1、请检查当前网络环境，确保已经关闭其它可能大量占用网络资源的软件，如迅雷、视频等\n\r   2、如果您与其他人共享网络，确保自己的网络通畅\n\r   3、签章提交数据时建议上行速度128k/s或更佳\n\r   4、若您重复看到当前提示，请更换网络重新尝试\n\r   5、若您无法解决，请联系客服"), contextId);
                        }
                        else
                        {
                            ErrorMsg(string.Format("错误信息：{0}\n\r\n\r{1}\n\rLogId：{2}", ex.Message, "请联系客服解决", logcontext.Id), contextId);
                        }
                    }
                }
            }
           
           
        }

        /// <summary>
        /// 三笑DES专用提交
        /// </summary>
        /// <param name="QNTokenUrlEx"></param>
        /// <param name="SaveFilePath"></param>
        /// <param name="QNKeyEx"></param>
        /// <param name="Up"></param>
        /// <param name="Dict"></param>
        /// <param name="userAgent"></param>
        /// <param name="contextId"></param>
        public static void SXDES_Submit(string QNTokenUrlEx, string SaveFilePath, string QNKeyEx, string Up, Dictionary<string, string> Dict, string userAgent, string contextId = "")
        {
            // Runs the same sequence as Submit, with step labels and error texts that drop the 签章
            // wording, and adds the upload body to Dict under Content as well as QNResult.
            using (var logcontext = new ContextRuntime()) {
                try
                {
                    if (!string.IsNullOrEmpty(contextId))
                    {
                        logcontext.Id = contextId;
                    }
                    logcontext.SetValue("开始", "Submit" + logcontext.Id);
                    //获得令牌
                    if (UpLoadProgressChanged != null)
                    {
                        UpLoadProgressChanged(1, 1, "正在请求令牌", contextId);
                    }
                    logcontext.SetValue("第一步", "正在请求令牌");
                    var token = HttpHelper.HttpGet(QNTokenUrlEx, userAgent);


                    if (UpLoadProgressChanged != null)
                    {
                        UpLoadProgressChanged(1, 0, "正在上传签章文件", contextId);
                    }
                    logcontext.SetValue("第二步", "正在上传文件");
                    //上传签章文件
                    var result = UpFile(SaveFilePath, QNKeyEx, token.Replace("\"", ""), contextId);

                    logcontext.SetValue("上传结果", _respJson == null ? "null" : _respJson);
                    if (UpLoadProgressChanged != null)
                    {
                        UpLoadProgressChanged(1, 1, "正在检测上传完整性", contextId);
                    }
                    logcontext.SetValue("第三步", "正在检测上传完整性");
                    var accept = true;
                    JObject json;
                    try
                    {
                        if (_isOk)
                        {
                            json = (JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(result);
                            accept = Convert.ToBoolean(json["accept"] ?? "true");
                            if (json["url"] == null || string.IsNullOrEmpty(json["url"].ToString()))//如果url为空，则不通过
                            {
                                _isOk = false;
                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        logcontext.SetValue("第三步1", ex.ToString());
                        logcontext.SetValue("第三步2", _respJson == null ? "" : _respJson);
                        LogService.Error(logcontext.ToString());
                        throw new Exception("文件提交失败：" + ex.Message);
                    }

                    if (accept == false || _isOk == false)
                    {
                        logcontext.SetValue("第三步3", _respJson == null ? "" : _respJson);
                        LogService.Error(logcontext.ToString());
                        if (_isOk == false)
                        {
                            throw new Exception("文件提交失败:[" + _code + "]" + result);
                        }
                        else
                        {
                            throw new Exception("文件提交不完整，检测未通过");
                        }

                    }
                    if (UpLoadProgressChanged != null)
                    {
                        UpLoadProgressChanged(1, 1, "正在提交数据", contextId);
                    }
                    logcontext.SetValue("第四步", "正在提交数据");
                    // Both keys are added with Add, so a Dict that already holds either one throws
                    // before the post, and the outer catch reports that instead.
                    Dict.Add("QNResult", result);
                    Dict.Add("Content", result);
                    //将七牛返回的结果一并提交
                    var res = HttpHelper.HttpPost(Up, Dict, userAgent);
                    if (UpLoadCompleted != null)
                    {
                        UpLoadCompleted(res, contextId);
                    }
                }
                catch (Exception ex)
                {
                    logcontext.SetValue("异常", ex.ToString());
                    LogService.Error(logcontext.ToString());
                    if (ErrorMsg != null)
                    {
                        if (ex.Message.IndexOf("401") != -1 || ex.Message.IndexOf("403") != -1)
                        {
                            ErrorMsg(string.Format("错误信息：{0}\n\r详细信息：{1}\n\r\n\r{2}", "未获得授权", ex.Message, "请联系客服解决"), contextId);
                        }
                        else if (ex.Message.IndexOf("Make Block Error") != -1)
                        {
                            ErrorMsg(string.Format("错误信息：{0}\n\r\n\r尝试解决：\n\r{1}", "提交数据时发生意外错误（" + ex.Message + "），请稍后重新提交", "   1、请检查当前网络环境，确保已经关闭其它可能大量占用网络资源的软件，如迅雷、视频等\n\r   2、如果您与其他人共享网络，确保自己的网络通畅\n\r   3、签章提交数据时建议上行速度128k/s或更佳\n\r   4、若您重复看到当前提示，请更换网络重新尝试\n\r   5、若您无法解决，请联系客服"), contextId);
                        }
                        else
                        {
                            ErrorMsg(string.Format("错误信息：{0}\n\r\n\r{1}\n\rLogId：{2}", ex.Message, "请联系客服解决", logcontext.Id), contextId);
                        }
                    }
                }
            }
        }
    }


    /// <summary>
    /// 系统专用的Json操作类
    /// </summary>
    public class AnotherJsonSerializer : IJsonSerializer
    {
        /// <summary>
        /// Writes camelCase property names and drops null-valued properties, so an object with Name
        /// = "a" and Tag = null becomes {"name":"a"}.
        /// </summary>
        public string Serialize<T>(T obj) where T : new()
        {
            var settings = new Newtonsoft.Json.JsonSerializerSettings();
            settings.ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver();
            settings.NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore;   //过滤值为null的属性值
            return Newtonsoft.Json.JsonConvert.SerializeObject(obj, settings);
        }
    }
    /// <summary>
    /// 系统专用的Json反序列化类
    /// </summary>
    public class AnotherJsonDeserializer : IJsonDeserializer
    {
        /// <summary>
        /// Reports bad input through the return value: any exception from Newtonsoft leaves obj at
        /// default(T) and returns false, so the caller sees no exception.
        /// </summary>
        public bool Deserialize<T>(string str, out T obj) where T : new()
        {
            obj = default(T);
            bool res = true;
            try
            {
                obj = Newtonsoft.Json.JsonConvert.DeserializeObject<T>(str);
            }
            catch (Exception)
            {
                res = false;
            }

            return res;
        }
    }
}
