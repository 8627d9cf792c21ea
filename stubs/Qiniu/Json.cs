// Stands in for the Qiniu SDK, which no registry here serves: its JSON hooks and the HTTP result.
namespace Qiniu.JSON
{
    public interface IJsonSerializer
    {
        string Serialize<T>(T obj) where T : new();
    }

    public interface IJsonDeserializer
    {
        bool Deserialize<T>(string str, out T obj) where T : new();
    }

    /// <summary>
    /// All of the SDK's JSON goes through these two, which the caller sets.
    /// </summary>
    public class JsonHelper
    {
        public static IJsonSerializer JsonSerializer { get; set; }
        public static IJsonDeserializer JsonDeserializer { get; set; }
    }
}

namespace Qiniu.Http
{
    public class HttpResult
    {
        public int Code { get; set; }
        public string Text { get; set; }

        public override string ToString()
        {
            return JSON.JsonHelper.JsonSerializer.Serialize(this);
        }
    }
}
