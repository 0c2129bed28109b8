/*
 * Downloads files over HTTP with progress reporting and verifies them by SHA-256.
 * DownloadFileAsync streams a response body into a file, reports the cumulative byte count to a
 * tracker, and checks that count and the final file size against Content-Length.
 * DownloadFileAndVerifyChecksumAsync downloads to a name that includes the process id and hashes
 * that file. It replaces the destination only after the hash matches, so a failed or mismatched
 * download leaves any existing destination in place. One static HttpClient serves every request.
 */
using Serilog;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace CodeWithMeDownloader
{
    public static class DownloadTools
    {
        /// <summary>
        /// A single client shared by all calls, not one per download.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();

        /// <exception cref="IOException"></exception>
        /// <exception cref="HttpRequestException"></exception>
        public static async Task DownloadFileAsync(string uriString, string destinationFile, IProgressTracker tracker)
        {
            // Relative or malformed URLs are refused before any network work.
            if (!Uri.TryCreate(uriString, UriKind.Absolute, out _))
            {
                throw new UriFormatException($"Bad url format: {uriString}");
            }
            Log.Information($"DownloadFileAsync: {uriString} -> {destinationFile}");

            try
            {
                // ResponseHeadersRead returns once the headers arrive, so the body is streamed to
                // disk rather than buffered in memory first.
                var response = await Client.GetAsync(uriString, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();

                var contentLength = response.Content.Headers.ContentLength;
                // Without a length the tracker has no maximum and neither size check below could
                // run, so such responses are refused.
                if (!contentLength.HasValue)
                {
                    throw new HttpRequestException($"Missing Content-Length header: {uriString}");
                }

                tracker.SetMaxValue(contentLength.Value);
                tracker.OnProgress(0);

                // File.Delete does nothing for an absent file, and removing an existing one lets
                // FileMode.CreateNew below succeed instead of throwing.
                File.Delete(destinationFile);
                var buffer = new byte[8192];
                using (var contentStream = await response.Content.ReadAsStreamAsync())
                using (var fileStream = new FileStream(destinationFile, FileMode.CreateNew, FileAccess.Write, FileShare.None, buffer.Length))
                {
                    // A long, so a body over 2 GB does not overflow the count.
                    var totalRead = 0L;
                    while (true)
                    {
                        var read = await contentStream.ReadAsync(buffer, 0, buffer.Length);
                        if (read == 0)
                        {
                            break;
                        }

                        await fileStream.WriteAsync(buffer, 0, read);
                        totalRead += read;
                        // The tracker gets running totals; a 20000-byte body read in full buffers
                        // reports 8192, 16384 and then 20000.
                        tracker.OnProgress(totalRead);
                    }

                    // Catches a body that ended early or ran longer than its header said.
                    if (totalRead != contentLength)
                    {
                        throw new IOException($"Content-Length {contentLength} bytes, but read {totalRead} bytes from stream: " + uriString);
                    }
                }

                // Checked again after both streams are disposed, so the size on disk includes
                // everything written.
                var actualFileSize = new FileInfo(destinationFile).Length;
                if (actualFileSize != contentLength)
                {
                    throw new IOException($"Content-Length {contentLength} bytes, but destination file size is {actualFileSize}: " + uriString);
                }
            }
            catch (HttpRequestException exception)
            {
                // HTTP failures, including the missing-length case above, are rethrown with the
                // URL and destination added; IOExceptions pass through unwrapped.
                throw new HttpRequestException(
                    $"Unable to download {uriString} to {destinationFile}",
                    exception);
            }
        }

        /// <exception cref="IOException"></exception>
        /// <exception cref="HttpRequestException"></exception>
        public static async Task DownloadFileAndVerifyChecksumAsync(string uriString, string sha256Checksum, string destinationFile, Func<IProgressTracker> downloadTracker, Action onStartChecksumVerifying)
        {
            // The process id keeps two launcher processes from writing the same temporary file.
            var tmpDestinationFile = destinationFile + ".tmp." + Process.GetCurrentProcess().Id;
            File.Delete(tmpDestinationFile);
            // The tracker factory is invoked here, once, just before the download starts.
            await DownloadFileAsync(uriString, tmpDestinationFile, downloadTracker());

            Log.Information($"Downloaded {uriString} to {tmpDestinationFile}. File size = {new FileInfo(tmpDestinationFile).Length}");
            // Runs between download and hashing, so the caller can show that checksum verification
            // has begun.
            onStartChecksumVerifying();

            // The hash is computed over the temporary file, before it takes the destination's
            // name.
            var actualChecksum = GetFileChecksum(tmpDestinationFile);
            // Hex digits compare ignoring case, so a checksum stamped in uppercase matches too.
            if (!string.Equals(sha256Checksum, actualChecksum, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException(
                    $"Checksum mismatch for {uriString}" +
                    $"\nExpected: {sha256Checksum}" +
                    $"\nActual: {actualChecksum}");
            }

            // The old destination is removed only after the checksum matched; File.Move then needs
            // the name to be free.
            File.Delete(destinationFile);
            File.Move(tmpDestinationFile, destinationFile);
        }

        public static string GetChecksumUrl(string fileUrl)
        {
            if (fileUrl.StartsWith("https://cache-redirector.example/", StringComparison.OrdinalIgnoreCase))
            {
                return "https://" + fileUrl.Substring("https://cache-redirector.example/".Length) + ".sha256";
            }
            return fileUrl + ".sha256";
        }

        private static string GetFileChecksum(string filePath)
        {
            // Opened with a 16 MB buffer, and FileShare.ReadWrite lets it open while another
            // handle still writes to the file.
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 16 * 1024 * 1024))
            {
                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    byte[] checksum = sha.ComputeHash(stream);
                    // BitConverter yields hyphenated uppercase pairs like "AB-CD"; dropping
                    // hyphens and lowering gives 64 lowercase hex characters.
                    return BitConverter.ToString(checksum).Replace("-", string.Empty).ToLower();
                }
            }
        }
    }
}
