/*
 * Computes a 28-character URL-safe Base64 tag for a file from SHA-1 digests. Small files are
 * hashed whole, while larger ones are hashed in 4 MiB blocks whose digests are hashed again. Each
 * case puts a different leading byte before the final digest.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace ALROREN.Common
{
    public class QETag
    {
        private static int CHUNK_SIZE = 1024 * 1024 * 4;
        private static byte[] sha1(byte[] data)
        {
            SHA1 sha1 = SHA1.Create();
            return sha1.ComputeHash(data);
        }
        private static string urlSafeBase64Encode(byte[] data)
        {
            string result = Convert.ToBase64String(data);
            result = result.Replace('+', '-').Replace('/', '_');
            return result;
        }
        public static string calcETag(string path)
        {
            string result = "";
            using (FileStream stream = File.OpenRead(path))
            {
                long fileSize = stream.Length;
                // Files of up to exactly 4,194,304 bytes, empty ones included, take a single
                // SHA-1. The 20-byte digest plus one prefix byte makes 21 bytes, which encode to
                // 28 characters with no padding.
                if (fileSize <= CHUNK_SIZE)
                {
                    byte[] all = new byte[(int)fileSize];
                    stream.Read(all, 0, (int)fileSize);
                    byte[] sha1Bytes = sha1(all);
                    int length = sha1Bytes.Length;
                    byte[] re = new byte[length + 1];
                    Array.Copy(sha1Bytes, 0, re, 1, length);
                    re[0] = 0x16;
                    result = urlSafeBase64Encode(re);
                }
                else
                {
                    // The block count rounds up: a 10 MiB file holds 2 full blocks plus a 2 MiB
                    // remainder, so it gives 3 blocks and 60 bytes of concatenated digests.
                    int blockCount = (int)(fileSize / CHUNK_SIZE);
                    if (fileSize % CHUNK_SIZE != 0)
                    {
                        blockCount++;
                    }
                    byte[] sha1All = new byte[0];
                    for (int i = 0; i < blockCount; i++)
                    {
                        byte[] buffer = new byte[CHUNK_SIZE];
                        int readSize = stream.Read(buffer, 0, CHUNK_SIZE);
                        byte[] partReal = new byte[readSize];
                        Array.Copy(buffer, 0, partReal, 0, readSize);
                        byte[] sha1Bytes = sha1(partReal);
                        byte[] temp = new byte[sha1Bytes.Length + sha1All.Length];
                        Array.Copy(sha1All, 0, temp, 0, sha1All.Length);
                        Array.Copy(sha1Bytes, 0, temp, sha1All.Length, sha1Bytes.Length);
                        sha1All = temp;
                    }
                    // The concatenated block digests are hashed once more, so this branch also
                    // ends with 20 bytes plus the prefix.
                    byte[] hashSha1 = sha1(sha1All);
                    byte[] re = new byte[hashSha1.Length + 1];
                    Array.Copy(hashSha1, 0, re, 1, hashSha1.Length);
                    re[0] = 150;
                    result = urlSafeBase64Encode(re);
                }
            }
            return result;
        }
    }
}
