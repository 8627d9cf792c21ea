/*
 * log4net appender that posts each message's text to Url + "/Msg/Save" as a form signed with an
 * HMAC token. Nothing is sent while Url is empty, and an exception thrown while sending is caught
 * and dropped.
 */
using log4net.Core;
using System;
using System.Collections.Generic;
using System.Text;

namespace ALROREN.Common
{
    public class Log4SendToSXAppender : log4net.Appender.AppenderSkeleton
    {
        /// <summary>
        /// 接收地址
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// 认证ID
        /// </summary>
        private string AppId = "YOUR_APP_ID";
        /// <summary>
        /// 认证秘钥
        /// </summary>
        private string Privatekey = "YOUR_PRIVATE_KEY";
        protected override void Append(LoggingEvent loggingEvent)
        {
            var log = loggingEvent.MessageObject.ToString();
            if (!string.IsNullOrEmpty(Url))
            {
                try
                {
                    #region 发送日志
                    var apiurl = Url + "/Msg/Save";
                    var flag = "SXCA_Error_logs";
                    // t is Unix seconds for the current UTC time plus 30 minutes, cast to int, so
                    // a clock at 1,700,000,000 seconds gives "1700001800".
                    var t = ((int)(DateTime.UtcNow.AddMinutes(30) - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalSeconds).ToString();
                    var dict = new Dictionary<string, string>();
                    dict.Add("appid", AppId);
                    dict.Add("flag", flag);
                    dict.Add("data", log);
                    dict.Add("t", t);
                    // The token is an HMAC over flag, message, appid and t joined in that order
                    // and keyed with the private key, so changing any of them or their order
                    // changes it.
                    dict.Add("token", CreateToken(flag + log + AppId + t, Privatekey, "sha1"));
                    HttpHelper.HttpPost(apiurl, dict, "");
                    #endregion
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Keys the HMAC with the UTF-8 bytes of secret. Only "sha1" and "sha256" are handled; any
        /// other name leaves hashBytes null, which Convert.ToBase64String rejects.
        /// </summary>
        private string CreateToken(string data, string secret, string hash = "sha1")
        {
            byte[] dataBytes = Encoding.UTF8.GetBytes(data);
            byte[] secretBytes = Encoding.UTF8.GetBytes(secret);
            byte[] hashBytes = null;
            if (hash == "sha1")
            {
                System.Security.Cryptography.HMACSHA1 sha1 = new System.Security.Cryptography.HMACSHA1(secretBytes);
                hashBytes = sha1.ComputeHash(dataBytes);
            }
            else if (hash == "sha256")
            {
                System.Security.Cryptography.HMACSHA256 sha256 = new System.Security.Cryptography.HMACSHA256(secretBytes);
                hashBytes = sha256.ComputeHash(dataBytes);
            }
            return ToUrlSafeBase64String(hashBytes);
        }
        private string ToUrlSafeBase64String(byte[] input)
        {
            string result = Convert.ToBase64String(input);
            // Only '+' and '/' are swapped and '=' padding stays, so a 20-byte SHA-1 HMAC gives 28
            // characters ending in '='.
            result = result.Replace('+', '-').Replace('/', '_');
            return result;
        }

        protected override void Append(LoggingEvent[] loggingEvents)
        {

        }

    }
}
