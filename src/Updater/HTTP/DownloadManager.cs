/*
 * Fetches text and files over HTTP GET. DownloadString blocks and returns the body as text, or
 * null on any failure. DownloadFileAsync starts the request and, in the response callback, streams
 * the body to a file in chunks, reporting percent progress and then a success flag. Both build
 * their requests through MakeRequest, which sets the method, timeouts, user agent and certificate
 * check.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Net.Cache;
using System.Net.Security;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography.X509Certificates;

namespace Updater.HTTP;

internal class DownloadManager
{
    /// <summary>
    /// Any exception from building the request, receiving the response or reading the body is
    /// swallowed and becomes null.
    /// </summary>
    public static string DownloadString(string url)
    {
        try
        {
            string readResult = null;
            var webRequest = MakeRequest(url);

            using var response = webRequest.GetResponse() as HttpWebResponse;
            {
                using Stream stream = response?.GetResponseStream();
                {
                    // A missing response or stream leaves readResult null, so the method returns
                    // null in that case too.
                    if (stream != null)
                    {
                        // UTF-8 is the fallback encoding; a byte order mark in the body overrides
                        // it, and disposing the reader closes the stream.
                        using var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, false);
                        {
                            readResult = reader.ReadToEnd();
                        }
                    }
                }
            }

            return readResult;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns as soon as the request is started, and both callbacks run later from the response
    /// callback. finishedCallback gets true only when the whole body was written to zipPath.
    /// </summary>
    public static void DownloadFileAsync(
        string url,
        string zipPath,
        Action<int> progressCallback,
        Action<bool> finishedCallback)
    {
        // A null or empty URL fails at once on the calling thread, and no request is made.
        if (string.IsNullOrEmpty(url))
        {
            finishedCallback.Invoke(false);
        }
        else
        {
            HttpWebRequest webRequest = MakeRequest(url.Trim());
            webRequest.Credentials = CredentialCache.DefaultCredentials;
            // Bypasses every cache, so each call fetches the current file from the server.
            webRequest.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            webRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            var state = new RequestState
            {
                HttpRequest = webRequest
            };

            // The state object travels as AsyncState and is read back inside the callback.
            webRequest.BeginGetResponse(ar =>
            {
                var state = (RequestState)ar.AsyncState;
                var request = state.HttpRequest;

                try
                {
                    // Only WebException is caught here; HttpWebRequest also raises it for error
                    // status codes, so those report failure as well.
                    state.HttpResponse = (HttpWebResponse)request.EndGetResponse(ar);
                }
                catch (WebException)
                {
                    finishedCallback.Invoke(false);
                    return;
                }

                state.StreamResponse = state.HttpResponse.GetResponseStream();

                // Any status other than 200 counts as failure, including other 2xx codes such as
                // 206.
                if (state.HttpResponse.StatusCode != HttpStatusCode.OK)
                {
                    state.HttpResponse.Close();
                    finishedCallback.Invoke(false);
                    return;
                }

                long length = state.HttpResponse.ContentLength;
                // ContentLength is -1 when the server sends no length, and the buffer is then 8192
                // bytes, as it is for any body over 8192 bytes. A 5000-byte body gets a 5000-byte
                // buffer.
                var bufferSize = (int)(length == -1 || length > 8192 ? 8192 : length);

                if (state.StreamResponse == null)
                {
                    finishedCallback.Invoke(false);
                    return;
                }

                int bytesRead = 0;
                var readBuffer = new byte[bufferSize];
                bool written = true;
                try
                {
                    // FileMode.Create truncates any existing file at zipPath.
                    using var writeStream = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize, true);
                    while (true)
                    {
                        int count = state.StreamResponse.Read(readBuffer, 0, bufferSize);
                        if (count > 0)
                        {
                            writeStream.Write(readBuffer, 0, count);
                            bytesRead += count;

                            // With a known length of 8192, reading 4096 bytes reports 50.
                            if (length != -1)
                                progressCallback.Invoke((int)(100 * ((double)bytesRead / length)));

                            continue;
                        }

                        // At end of stream, an unknown length reports 100. A known length reports
                        // the final ratio, which is 100 when the full body arrived.
                        var progress = length == -1 ? 1 : (double)bytesRead / length;
                        progressCallback.Invoke((int)(100 * progress));
                        break;
                    }

                    writeStream.Flush();
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    written = false;
                }

                // The file stream was already disposed when the try block ended, so the file is
                // closed before finishedCallback runs.
                state.StreamResponse.Close();
                state.HttpResponse.Close();

                finishedCallback.Invoke(written);
            }, state);
        }
    }

    [SuppressMessage("ReSharper", "UnusedParameter.Local")]
    private static HttpWebRequest MakeRequest(string url)
    {
        // new Uri throws on a malformed URL. DownloadString catches that, while DownloadFileAsync
        // lets it reach its caller.
        var webRequest = (HttpWebRequest)WebRequest.Create(new Uri(url));

        webRequest.Method = "GET";
        // Timeout limits the wait for the response to 5 seconds, and ReadWriteTimeout limits each
        // body read or write to 10 seconds.
        webRequest.Timeout = 5000;
        webRequest.UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64; rv:72.0) Gecko/20100101 Firefox/72.0";
        webRequest.AllowAutoRedirect = true;
        webRequest.ReadWriteTimeout = 10000;
        webRequest.KeepAlive = false;
        // Accepts the server certificate only when validation reported no policy errors.
        webRequest.ServerCertificateValidationCallback = (
            sender,
            certificate,
            chain,
            sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;

        return webRequest;
    }

    /// <summary>
    /// Carries the request, response and response stream from DownloadFileAsync into its response
    /// callback.
    /// </summary>
    private class RequestState
    {
        public HttpWebRequest HttpRequest;
        public HttpWebResponse HttpResponse;
        public Stream StreamResponse;

        public RequestState()
        {
            HttpRequest = null;
            StreamResponse = null;
        }
    }
}
