// Stands in for the Qiniu SDK, which no registry here serves: the resumable upload of a file in blocks
// to the upload host (mkblk for each block, then mkfile), with a record file to go on after a failed try.
using Qiniu.Common;
using Qiniu.Http;
using Qiniu.IO.Model;
using Qiniu.JSON;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Qiniu.IO.Model
{
    /// <summary>
    /// Block size in KiB.
    /// </summary>
    public enum ChunkUnit { U4096K = 4096 }

    public delegate void UploadProgressHandler(long uploadedBytes, long totalBytes);
}

namespace Qiniu.IO
{
    public class ResumableUploader
    {
        private readonly int blockSize;

        /// <summary>
        /// The uploadFromCDN argument is ignored here and the host always comes from Config.UpHost;
        /// in the Qiniu SDK it chooses between the CDN-accelerated upload host and the source one.
        /// </summary>
        public ResumableUploader(bool uploadFromCDN, ChunkUnit chunkUnit)
        {
            blockSize = (int)chunkUnit * 1024;
        }

        public HttpResult UploadFile(string localFile, string saveKey, string token, string recordFile, int maxTry, UploadProgressHandler uppHandler)
        {
            var host = Config.UpHost;
            using (var client = new HttpClient())
            using (var stream = File.OpenRead(localFile))
            {
                client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "UpToken " + token);
                long size = stream.Length;
                var record = new UploadRecord { Size = size, Modified = File.GetLastWriteTimeUtc(localFile).Ticks };
                var contexts = new List<string>();
                UploadRecord earlier;
                if (File.Exists(recordFile) && JsonHelper.JsonDeserializer.Deserialize(File.ReadAllText(recordFile), out earlier)
                    && earlier != null && earlier.Size == record.Size && earlier.Modified == record.Modified && earlier.Contexts != null)
                {
                    contexts.AddRange(earlier.Contexts);
                }
                long sent = Math.Min((long)contexts.Count * blockSize, size);
                stream.Seek(sent, SeekOrigin.Begin);
                var buffer = new byte[blockSize];
                while (sent < size)
                {
                    int length = stream.Read(buffer, 0, (int)Math.Min(blockSize, size - sent));
                    // The whole block goes up in a single mkblk request; the Qiniu SDK instead
                    // splits each block into chunks sized by ChunkUnit, sending the first by mkblk
                    // and the rest by bput.
                    var result = Post(client, host + "/mkblk/" + length, new ByteArrayContent(buffer, 0, length), maxTry, "Make Block Error");
                    if (result.Code != 200)
                    {
                        return result;
                    }
                    BlockReply reply;
                    if (!JsonHelper.JsonDeserializer.Deserialize(result.Text, out reply) || reply == null || reply.Ctx == null)
                    {
                        return new HttpResult { Code = -1, Text = "Make Block Error: " + result.Text };
                    }
                    contexts.Add(reply.Ctx);
                    sent += length;
                    record.Contexts = contexts.ToArray();
                    File.WriteAllText(recordFile, JsonHelper.JsonSerializer.Serialize(record));
                    if (uppHandler != null)
                    {
                        uppHandler(sent, size);
                    }
                }
                var key = Convert.ToBase64String(Encoding.UTF8.GetBytes(saveKey)).Replace('+', '-').Replace('/', '_');
                var fileResult = Post(client, host + "/mkfile/" + size + "/key/" + key, new StringContent(string.Join(",", contexts)), maxTry, "Make File Error");
                if (fileResult.Code == 200 && File.Exists(recordFile))
                {
                    File.Delete(recordFile);
                }
                return fileResult;
            }
        }

        /// <summary>
        /// Tries up to maxTry times while no answer comes; any answer is the result.
        /// </summary>
        private static HttpResult Post(HttpClient client, string url, HttpContent content, int maxTry, string error)
        {
            Exception last = null;
            for (int i = 0; i < maxTry; i++)
            {
                try
                {
                    using (var response = client.PostAsync(url, content).GetAwaiter().GetResult())
                    {
                        return new HttpResult { Code = (int)response.StatusCode, Text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult() };
                    }
                }
                catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
                {
                    last = e;
                }
            }
            return new HttpResult { Code = -1, Text = error + ": " + (last == null ? "" : last.Message) };
        }

        internal class BlockReply
        {
            public string Ctx { get; set; }
        }

        internal class UploadRecord
        {
            public long Size { get; set; }
            public long Modified { get; set; }
            public string[] Contexts { get; set; }
        }
    }
}
