/*
 * Static string helpers built on UTF-8 bytes. They convert text to and from standard or URL-safe
 * Base64, produce an HMAC-SHA1 signature in URL-safe Base64, and produce an uppercase hex MD5 of a
 * file. They also build a '#'-joined summary of the local machine read through WMI. Arg uses the
 * URL-safe pair to pack and unpack its parameter token, both for each field and for the whole
 * string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ALROREN.Common
{
    public class Common
    {
        public static string ToBase64String(string input)
        {
            Byte[] Byte = System.Text.Encoding.UTF8.GetBytes(input);
            //转换成Base64形式的System.String
            String _result = Convert.ToBase64String(Byte);
            return _result;
        }
        /// <summary>
        /// Base64解密
        /// </summary>
        /// <param name="input">需要进行解密的文本</param>
        /// <returns>解密后的字符串</returns>
        public static string FromBase64String(string input)
        {
            Byte[] Byte = System.Convert.FromBase64String(input);
            return System.Text.Encoding.UTF8.GetString(Byte);
        }
        /// <summary>
        /// Base64加密，采用urlSafe的方式
        /// </summary>
        /// <param name="input">需要进行加密的文本</param>
        /// <returns>加密后的字符串</returns>
        public static string ToUrlSafeBase64String(string input)
        {
            Byte[] Byte = System.Text.Encoding.UTF8.GetBytes(input);
            //转换成Base64形式的System.String
            String _result = System.Convert.ToBase64String(Byte);
            // Only '+' and '/' are swapped for '-' and '_'. The trailing '=' padding is kept, so
            // FromUrlSafeBase64String can decode the result without restoring padding.
            _result = _result.Replace('+', '-').Replace('/', '_');
            return _result;
        }
        /// <summary>
        /// Base64解密，采用urlSafe的方式
        /// </summary>
        /// <param name="input">需要进行解密的文本</param>
        /// <returns>解密后的字符串</returns>
        public static string FromUrlSafeBase64String(string input)
        {
            // Reverses the character swap before decoding. Text that is still not valid Base64
            // after the swap, such as a string whose padding was removed, makes
            // Convert.FromBase64String throw FormatException.
            input = input.Replace('-', '+').Replace('_', '/');
            Byte[] Byte = System.Convert.FromBase64String(input);
            return System.Text.Encoding.UTF8.GetString(Byte);
        }


        /// <summary>
        /// 加密方法
        /// </summary>
        /// <param name="input">需要进行加密的文本</param>
        /// <param name="key">密钥</param>
        /// <returns>加密后的字符串</returns>
        public static string HMACSHA1(string input, string key)
        {
            Byte[] Byte = System.Text.Encoding.UTF8.GetBytes(input);
            Byte[] keyByte = System.Text.Encoding.UTF8.GetBytes(key);
            //HMACSHA1加密
            System.Security.Cryptography.HMACSHA1 myHMACSHA1 = new System.Security.Cryptography.HMACSHA1(keyByte);
            // The 20-byte digest becomes 28 Base64 characters, ending in one '=' pad. It then gets
            // the same URL-safe swap as ToUrlSafeBase64String.
            Byte[] HashCode = myHMACSHA1.ComputeHash(Byte);
            string str = System.Convert.ToBase64String(HashCode);
            str = str.Replace('+', '-').Replace('/', '_');
            return str;
        }



        /// <summary>
        /// 获取文件MD5值
        /// </summary>
        /// <param name="fileName">文件名称，带绝对路径</param>
        /// <returns>返回文件MD5值</returns>
        public static string GetMD5HashFromFile(string fileName)
        {
            try
            {
                // The file is opened read-only with FileShare.Read, so other readers may keep it
                // open while it is hashed.
                using (System.IO.FileStream file = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                {
                    System.Security.Cryptography.MD5CryptoServiceProvider md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
                    byte[] retVal = md5.ComputeHash(file);
                    // BitConverter gives dash-separated uppercase pairs such as "0A-1B". Removing
                    // the dashes leaves 32 uppercase hex characters for the 16-byte MD5.
                    string md = System.BitConverter.ToString(retVal);
                    md = md.Replace("-", "");
                    return md;
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a missing file, is rethrown as a plain Exception that
                // carries only the original message text, so callers cannot catch it by its
                // original type.
                throw new Exception("错误信息：" + ex.Message);
            }
        }
        /// <summary>
        /// Builds one '#'-separated string of 'label:value' entries. It starts with a fixed version
        /// entry, then adds one block per WMI class in a fixed order: processor, board, disk model,
        /// physical media, network adapters and computer system. Each block has its own empty
        /// catch. A class that cannot be queried, or an instance whose property is null and throws
        /// on ToString, ends only that block, and entries already added stay.
        /// </summary>
        public static string GetClientInfo()
        {
            List<String> configinfo = new List<string>();
            configinfo.Add(String.Format("Version:{0}", "201812"));
            try
            {
                System.Management.ManagementClass mc = null;
                System.Management.ManagementObjectCollection moc = null;
                try
                {
                    //CPUID
                    mc = new System.Management.ManagementClass("Win32_Processor");
                    moc = mc.GetInstances();
                    // One entry is added per instance, so a machine with two processors yields two
                    // 'cpu:' entries.
                    foreach (System.Management.ManagementObject item in moc)
                    {
                        configinfo.Add(String.Format("cpu:{0}", item["ProcessorId"].ToString()));
                    }
                }
                catch { }
                try
                {
                    //主板
                    mc = new System.Management.ManagementClass("Win32_BaseBoard");
                    moc = mc.GetInstances();
                    foreach (System.Management.ManagementObject item in moc)
                    {
                        configinfo.Add(String.Format("主板:{0}", item["SerialNumber"].ToString()));
                    }
                }
                catch { }
                try
                {
                    //硬盘型号
                    mc = new System.Management.ManagementClass("Win32_DiskDrive");
                    moc = mc.GetInstances();
                    foreach (System.Management.ManagementObject item in moc)
                    {
                        configinfo.Add(String.Format("硬盘:{0}", item["Model"].ToString()));
                    }
                }
                catch { }
                try
                {
                    //硬盘序列号
                    mc = new System.Management.ManagementClass("Win32_PhysicalMedia");
                    moc = mc.GetInstances();
                    foreach (System.Management.ManagementObject item in moc)
                    {
                        configinfo.Add(String.Format("硬盘Id:{0}", item["SerialNumber"].ToString()));
                    }
                }
                catch { }
                try
                {
                    //网卡
                    mc = new System.Management.ManagementClass("Win32_NetworkAdapterConfiguration");
                    moc = mc.GetInstances();
                    foreach (System.Management.ManagementObject item in moc)
                    {
                        // Only adapters with IP enabled are listed, and each one gets its MAC
                        // entry before its IP entry.
                        if ((bool)item["IPEnabled"])
                        {
                            configinfo.Add(String.Format("MAC:{0}", item["MacAddress"].ToString()));
                            try
                            {
                                // When IpAddress is missing or is not a string array, an 'IP:'
                                // entry with placeholder text is added, and continue moves on to
                                // the next adapter.
                                if (item["IpAddress"] == null || !(item["IpAddress"] is string[]))
                                {
                                    configinfo.Add(String.Format("IP:{0}", "无"));
                                    continue;
                                }
                                var ips = (String[])item["IpAddress"];
                                // Several addresses on one adapter are joined with '|'. Two
                                // addresses a and b give the single entry 'IP:a|b', which stays
                                // one '#'-separated entry.
                                configinfo.Add(String.Format("IP:{0}", String.Join("|", ips)));
                            }
                            catch { }
                        }
                    }
                }
                catch
                { }
                try
                {
                    //计算机名/用户名
                    mc = new System.Management.ManagementClass("Win32_ComputerSystem");
                    moc = mc.GetInstances();
                    foreach (System.Management.ManagementObject item in moc)
                    {
                        configinfo.Add(String.Format("计算机名称:{0}", item["name"].ToString()));
                        // UserName uses the null-conditional call, so a missing value yields an
                        // empty entry instead of ending the block. The other three properties here
                        // have no such guard.
                        configinfo.Add(String.Format("用户名:{0}", item["UserName"]?.ToString()));
                        configinfo.Add(String.Format("系统:{0}", item["SystemType"].ToString()));
                        configinfo.Add(String.Format("物理内存:{0}", item["TotalPhysicalMemory"].ToString()));
                    }
                }
                catch { }

            }
            catch (Exception e)
            {
                // This outer catch only sees errors raised outside the per-class handlers, and it
                // records the full exception text as a final entry.
                configinfo.Add(String.Format("Error:{0}", e.ToString()));
            }
            // The result always contains at least the version entry, even when every WMI query
            // fails.
            string secs = String.Join("#", configinfo.ToArray());
            return secs;
        }
    }
}
