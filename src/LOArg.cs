/*
 * Parses an argument string from the server into Id, Url, Data and Params. The whole string is
 * URL-safe Base64 decoded and split on '&', each piece's value is decoded again, and parsing fails
 * when Url, Id or Data is left empty.
 */
using System;

namespace ALROREN.Common
{
    /// <summary>
    /// 服务端传来的参数
    /// </summary>
    public class LOArg
    {
        public string Id { get; set; }
        /// <summary>
        /// 上传地址
        /// </summary>
        public string Url { get; set; }
        /// <summary>
        /// 上传数据
        /// </summary>
        public string Data { get; set; }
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
                // A piece counts only when it is longer than two characters. Its first character
                // picks the field, the second is skipped, and the rest is the encoded value; a
                // repeated letter keeps the last value.
                if (item.Length > 2)
                {
                    var ar = Common.FromUrlSafeBase64String(item.Substring(2));
                    if (item[0] == 'U') { Url = ar; }// 上传地址             
                    if (item[0] == 'I') { Id = ar; }//表示 数据标识               
                    if (item[0] == 'D') { Data = ar; }//表示 Data
                    if (item[0] == 'P') { Params = ar; }
                }
            }

            if (string.IsNullOrEmpty(Url) || string.IsNullOrEmpty(Id) || string.IsNullOrEmpty(Data))
            {
                throw new ArgumentNullException("必须的参数为空！");
            }
        }
    }
}
