/*
 * Collects named string values for one run under an Id, which starts as a new GUID, and renders
 * them together with the Id as JSON. HttpHelper fills one per transfer and writes its ToString to
 * the error log. Two instances are equal when their Ids match, whatever values they hold.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace ALROREN.Common
{
    public class ContextRuntime : IDisposable
    {
        private Dictionary<string, string> _Resource = new Dictionary<string, string>();
        public ContextRuntime()
        {
        }
        /// <summary>
        /// The Id property can replace this value; HttpHelper does so when its caller passes a
        /// context id.
        /// </summary>
        private string _Id = Guid.NewGuid().ToString();

        public void Dispose()
        {
            if (_Resource != null)
            {
                _Resource.Clear();
                // The dictionary becomes null, so ContainsKey, GetValue and SetValue must not be
                // called after Dispose.
                _Resource = null;
            }
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// 指定资源名称是否存在
        /// </summary>
        /// <param name="key">资源名称</param>
        /// <returns>
        /// true：存在；false：不存在。
        /// </returns>
        public bool ContainsKey(string key) { return _Resource.ContainsKey(key); }
        /// <summary>
        /// 设置指定资源名称的值
        /// </summary>
        /// <param name="key">资源名称</param>
        /// <param name="value">资源值</param>
        public void SetValue(string key, string value)
        {
            // Setting a key that already exists overwrites its value, so the last SetValue for a
            // key wins.
            if (ContainsKey(key)) _Resource[key] = value;
            else _Resource.Add(key, value);
        }
        /// <summary>
        /// 获取指定资源名称的值
        /// </summary>
        /// <param name="key">资源名称</param>
        /// <returns>资源值</returns>
        public string GetValue(string key)
        {
            if (ContainsKey(key)) return _Resource[key];
            // A missing key returns null instead of throwing.
            return null;
        }
        /// <summary>
        /// 设置或获取指定资源名称的值（GetValue(key)或SetValue(key,value)的简写）
        /// </summary>
        public string this[string key]
        {
            get { return GetValue(key); }
            set { SetValue(key, value); }
        }
        /// <summary>
        /// 当前运行的Id
        /// </summary>
        public string Id { get { return _Id; } set { _Id = value; } }
        public override string ToString()
        {
            // Serializes as {"IdEnd":id,"valEnd":{key:value,...}}.
            var all = new { IdEnd = _Id, valEnd = _Resource };
            return JsonConvert.SerializeObject(all);
        }
        public override bool Equals(object obj)
        {
            // 检查null。
            // 检查类型一致性。 
            if (obj == null || !(obj is ContextRuntime))
            {
                return false;
            }
            return (obj as ContextRuntime).Id == this.Id;
        }
        public override int GetHashCode()
        {
            return _Id.GetHashCode();
        }
    }
}
