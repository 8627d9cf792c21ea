/*
 * Parses a URL-safe Base64 argument string into Id, token Url, upload address Up and Params. The
 * value of each '&'-separated piece is decoded again, and parsing fails when Url, Id or Up is
 * missing.
 */
using System;

namespace ALROREN.Common
{
    /// <summary>
    /// 求章传来的参数
    /// </summary>
    public class SSArg
    {
        public string Id { get; set; }
        /// <summary>
        /// 获取令牌的url
        /// </summary>
        public string Url { get; set; }
        /// <summary>
        /// 上传地址
        /// </summary>
        public string Up { get; set; }
        /// <summary>
        /// 参数
        /// </summary>
        public string Params { get; set; }
        /// <summary>
        /// 通过字符串加载
        /// </summary>
        /// <param name="val"></param>
        public void GetArg(string val)
        {
            //URL解码
            var jm = Common.FromUrlSafeBase64String(val);
            var arr = jm.Split("&".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            foreach (var item in arr)
            {
                // A piece is used only when it is longer than two characters. Its first character
                // chooses the field (U, I, S or P), the second is skipped, and later pieces
                // overwrite earlier ones with the same letter.
                if (item.Length > 2)
                {
                    var ar = Common.FromUrlSafeBase64String(item.Substring(2));
                    if (item[0] == 'U') { Url = ar; }// 获取令牌的url             
                    if (item[0] == 'I') { Id = ar; }//表示 数据标识               
                    if (item[0] == 'S') { Up = ar; }//表示 上传地址
                    if (item[0] == 'P') { Params = ar; }
                }
            }
            if (string.IsNullOrEmpty(Url) || string.IsNullOrEmpty(Id) || string.IsNullOrEmpty(Up))
            {
                throw new ArgumentNullException("必须的参数为空！");
            }

        }

    }
}
