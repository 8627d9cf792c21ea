/*
 * Holds the launch parameters of a small helper program and converts them to and from a single
 * URL-safe Base64 token. MakeArgStr encodes each field on its own, joins the fields as
 * letter=value pairs with '&', and encodes the whole string again. GetArg undoes both layers and
 * throws unless Url and FileName end up non-empty.
 */
using System;

namespace ALROREN.Common
{
    /// <summary>
    /// 小程序参数
    /// </summary>
    public class Arg
    {
        /// <summary>
        /// 远程网址
        /// </summary>
        public String Url { get; set; }

        /// <summary>
        /// 保存文件名
        /// </summary>
        public string FileName { get; set; }
        /// <summary>
        /// 启动时，上传更新状态
        /// </summary>
        public string Up { get; set; }
        /// <summary>
        /// 七牛TokenUrl
        /// </summary>
        public string QNTokenUrl { get; set; }
        /// <summary>
        /// 七牛保存的key（相对路径+文件名）
        /// </summary>
        public string QNKey { get; set; }
        /// <summary>
        /// 原始参数
        /// </summary>
        public String Params { get; set; }
        /// <summary>
        /// 解析生成参数
        /// </summary>
        /// <param name="val"></param>
        public void GetArg(String val)
        {
            String argovernet = Common.FromUrlSafeBase64String(val);
            // Entries are split only on '&'. The '=' padding of the inner Base64 values can stay
            // inside an entry, because only the entry's first character and the text after its
            // second character are used.
            var vals = argovernet.Split("&".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            foreach (var v in vals)
            {
                // An entry of two characters or fewer is skipped. MakeArgStr writes such an entry
                // ("S=") for a null optional field, so that field stays null here instead of
                // becoming an empty string.
                if (v.Length > 2)
                {
                    // Substring(2) drops the letter and the '=', so "F=xyz" decodes only "xyz". An
                    // entry whose first letter matches none of the six below is still decoded, but
                    // its value is discarded.
                    var av = Common.FromUrlSafeBase64String(v.Substring(2));
                    if (v[0] == 'U')
                    {
                        Url = av;
                    }
                    if (v[0] == 'F')
                    {
                        FileName = av;
                    }
                    if (v[0] == 'S')
                    {
                        Up = av;
                    }
                    if (v[0] == 'P')
                    {
                        Params = av;
                    }
                    if (v[0] == 'Q')
                    {
                        QNTokenUrl = av;
                    }
                    if (v[0] == 'K')
                    {
                        QNKey = av;
                    }
                }
            }
            if (String.IsNullOrEmpty(Url) || String.IsNullOrEmpty(FileName))
            {
                throw new ArgumentNullException("必须的参数为空！");
            }
        }
        /// <summary>
        /// 生成请求参数
        /// </summary>
        /// <returns></returns>
        public string MakeArgStr()
        {
            var keyvals = "U={0}&F={1}&S={2}&P={3}&Q={4}&K={5}";
            // Only the four optional fields fall back to an empty string when null; Url and
            // FileName are encoded as they are.
            var argorgstr = string.Format(keyvals, Common.ToUrlSafeBase64String(Url), Common.ToUrlSafeBase64String(FileName), Common.ToUrlSafeBase64String(Up??""), Common.ToUrlSafeBase64String(Params ?? ""), Common.ToUrlSafeBase64String(QNTokenUrl ?? ""), Common.ToUrlSafeBase64String(QNKey ?? ""));
            return Common.ToUrlSafeBase64String(argorgstr);
        }
    }
}
