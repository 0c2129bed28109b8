/*
 * Reads text values stamped into the running program's own executable file, where each value
 * follows a bracketed marker. Every public method passes a marker and a byte limit to
 * ExtractTagValue. That method rereads the whole file on each call and finds the marker's last
 * occurrence. It then returns the UTF-8 text that follows, stopping at a zero byte, at the limit
 * or at the end of the file. A missing marker throws rather than returning an empty value.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace CodeWithMeDownloader
{
    public static class CertificateTagExtractor
    {
        public static string ExtractJreUrl()
        {
            return ExtractTagValue("[jre-url]", 2000);
        }

        public static string ExtractJreDirName()
        {
            return ExtractTagValue("[jre-dir-name]", 260);
        }

        public static string ExtractJreSha256Checksum()
        {
            return ExtractTagValue("[jre-sha256]", 260);
        }

        public static string ExtractClientUrl()
        {
            return ExtractTagValue("[cwm-client-url]", 2000);
        }

        public static string ExtractClientDirName()
        {
            return ExtractTagValue("[cwm-client-dir-name]", 260);
        }

        public static string ExtractClientSha256Checksum()
        {
            return ExtractTagValue("[cwm-client-sha256]", 260);
        }

        public static string ExtractJoinLink()
        {
            return ExtractTagValue("[cwm-client-join-link]", 2000);
        }

        public static string ExtractOneTimeSessionToken()
        {
            return ExtractTagValue("[one-time-token]", 128);
        }

        private static string ExtractTagValue(string tag, int maxLength)
        {
            var bytes = File.ReadAllBytes(Assembly.GetEntryAssembly()!.Location);
            var tagAsBytes = Encoding.UTF8.GetBytes(tag);
            // Scanning starts at the last position where a full marker fits and walks toward the
            // start, so the occurrence nearest the end of the file wins; for a 100-byte file and a
            // 9-byte marker, i starts at 91.
            for (var i = bytes.Length - tagAsBytes.Length; i >= 0; --i)
            {
                var found = true;
                for (int j = 0; j < tagAsBytes.Length; j++)
                {
                    if (bytes[i + j] != tagAsBytes[j]) { found = false; break; }
                }
                if (!found)
                {
                    continue;
                }

                // At most maxLength bytes follow the marker; a 300-byte URL under a 2000 limit is
                // taken whole, while a longer token under the 128 limit is cut to its first 128
                // bytes.
                var valueBytes = new List<byte>();
                // The end of the file ends the value as a zero byte does.
                for (var k = i + tagAsBytes.Length; k < i + tagAsBytes.Length + maxLength && k < bytes.Length; k++)
                {
                    var b = bytes[k];
                    if (b == 0)
                    {
                        break;
                    }
                    valueBytes.Add(b);
                }
                // Decoding happens once, after the byte loop, so the limit counts bytes and not
                // characters.
                var result = Encoding.UTF8.GetString(valueBytes.ToArray());

                // The one-time token is a secret, so only the other values reach the log.
                Log.Information($"ExtractTagValue {tag} -> {(tag == "[one-time-token]" ? "(hidden)" : result)}");
                return result;
            }

            // Reached only when no position matched, so callers always get either a found value or
            // an exception.
            throw new InvalidOperationException($"Tag {tag} was not found");
        }
    }
}
