/*
 * Wraps one HttpClient pointed at a base address. The public verbs all funnel into SendAsync,
 * which resolves the relative address, copies the instance headers and any extra ones, and sends
 * the request. SendAsync turns every failure into a recorded exception plus a null response. The
 * string verbs block on that task and map null to an empty string; GetBytes maps it to null and
 * unpacks gzip itself, because automatic decompression is off. Setup must run before any request,
 * either from the address constructor or by hand after the deferring one; the static connected
 * flag and logger are shared by every instance.
 */
using System.Collections.Specialized;
using System.IO.Compression;
using System.Net;

namespace Telreria
{
    /// <summary>
    /// HTTP client of the central host. Every request carries the headers in nvc. A failed request
    /// does not throw: the exception, its time and the address are recorded, and the call returns
    /// an empty result; callers ask HasLastException or ThrowIfLastException afterwards.
    /// </summary>
    public class RESTClient
    {
        public NameValueCollection nvc = new NameValueCollection();
        /// <summary>
        /// Receives one Debug-level line for each recorded failure; when null, failures are not
        /// logged.
        /// </summary>
        public static Action<string, BasicLogger.LogLevels>? LoggingFunction;
        /// <summary>
        /// Whether the last request reached the server; a global signal that the client is on-line.
        /// </summary>
        public static bool connected = false;
        public Uri? BaseAddress { get; private set; }

        private HttpClient client = new HttpClient();
        /// <summary>
        /// The last failure stays here until ClearLastException, because a later successful request
        /// does not clear it, so a caller checking a single call should clear it first.
        /// </summary>
        private Exception? lastException;
        private DateTime lastExceptionTime = DateTime.MinValue;
        private string lastExceptionWhere = "";

        /// <summary>
        /// Setup is left to the caller.
        /// </summary>
        public RESTClient(bool deferSetup)
        {
        }

        public RESTClient(string address, int timeoutSeconds)
        {
            Setup(address, timeoutSeconds);
        }

        public void Setup(string hostAddress, double timeoutSeconds)
        {
            // An address that is not absolute leaves BaseAddress null; requests then fail inside
            // SendAsync with a recorded InvalidOperationException rather than here.
            BaseAddress = Uri.TryCreate(hostAddress, UriKind.Absolute, out Uri? uri) ? uri : null;
            // Each Setup replaces the client, so a new timeout or address applies only to later
            // requests.
            client = new HttpClient(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.None })
            {
                Timeout = TimeSpan.FromSeconds(timeoutSeconds)
            };
        }

        /// <summary>
        /// The central host serving this client; the fallback when none is known.
        /// </summary>
        public string GetHostAddress(string clientGuid, string fallback)
        {
            return string.IsNullOrWhiteSpace(Consts.CentralHostAddress) ? fallback : Consts.CentralHostAddress;
        }

        public string Get(string address)
        {
            return SendConnected(address, null, null, HttpMethod.Get);
        }

        public async Task<string> AsyncGet(string address)
        {
            HttpResponseMessage? response = await SendAsync(address, null, HttpMethod.Get, false);
            // Error statuses and exceptions both come back as an empty string, the same as with
            // the synchronous verbs.
            return response == null ? "" : await response.Content.ReadAsStringAsync();
        }

        public string Put(string address, HttpContent? content)
        {
            return SendConnected(address, content, null, HttpMethod.Put);
        }

        public string Post(string address, HttpContent? content)
        {
            return SendConnected(address, content, null, HttpMethod.Post);
        }

        public string Delete(string address)
        {
            return SendConnected(address, null, null, HttpMethod.Delete);
        }

        /// <summary>
        /// With compression the server may answer gzip-encoded; the bytes are returned unpacked.
        /// Null when the request failed.
        /// </summary>
        public byte[]? GetBytes(string address, bool compression = false)
        {
            HttpResponseMessage? response = SendAsync(address, null, HttpMethod.Get, compression).GetAwaiter().GetResult();
            if (response == null)
            {
                return null;
            }
            byte[] bytes = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            // Because the handler does not decompress, a gzip Content-Encoding reaches this check
            // and the body is inflated here; without that header the bytes are returned as
            // received.
            if (response.Content.Headers.ContentEncoding.Contains("gzip"))
            {
                using var unpacked = new MemoryStream();
                using (var gzip = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress))
                {
                    gzip.CopyTo(unpacked);
                }
                bytes = unpacked.ToArray();
            }
            return bytes;
        }

        /// <summary>
        /// Sends with the headers in nvc plus any extra ones. Without a method, a request with
        /// content is a POST and one without is a GET.
        /// </summary>
        public string SendConnected(string address, HttpContent? content, NameValueCollection? extraHeaders = null, HttpMethod? method = null)
        {
            // An explicit method wins over the content-based default, which is how Put sends its
            // content with PUT.
            HttpResponseMessage? response = SendAsync(address, content, method ?? (content == null ? HttpMethod.Get : HttpMethod.Post), false, extraHeaders).GetAwaiter().GetResult();
            return response == null ? "" : response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }

        private async Task<HttpResponseMessage?> SendAsync(string address, HttpContent? content, HttpMethod method, bool compression, NameValueCollection? extraHeaders = null)
        {
            string where = (BaseAddress?.ToString() ?? "") + address;
            try
            {
                if (BaseAddress == null)
                {
                    throw new InvalidOperationException("No central host address is set.");
                }
                var request = new HttpRequestMessage(method, new Uri(BaseAddress, address)) { Content = content };
                // Instance headers go on first, then the extra ones; a name present in both is
                // added twice rather than replaced.
                foreach (NameValueCollection headers in new[] { nvc, extraHeaders ?? new NameValueCollection() })
                {
                    foreach (string? name in headers.AllKeys)
                    {
                        if (name != null)
                        {
                            request.Headers.TryAddWithoutValidation(name, headers.GetValues(name) ?? Array.Empty<string>());
                        }
                    }
                }
                if (compression)
                {
                    request.Headers.TryAddWithoutValidation("Accept-Encoding", "gzip");
                }
                HttpResponseMessage response = await client.SendAsync(request).ConfigureAwait(false);
                // Any response, even one with an error status, marks the host as reachable; only
                // an exception clears the shared flag.
                connected = true;
                if (!response.IsSuccessStatusCode)
                {
                    // An error status is stored as an HttpRequestException carrying the status
                    // code. The response is dropped, so callers see the same null as for a thrown
                    // failure.
                    RecordException(new HttpRequestException($"{response.StatusCode} ({(int)response.StatusCode}) from {where}", null, response.StatusCode), where);
                    return null;
                }
                return response;
            }
            catch (Exception ex)
            {
                connected = false;
                RecordException(ex, where);
                return null;
            }
        }

        private void RecordException(Exception ex, string where)
        {
            lastException = ex;
            lastExceptionTime = DateTime.Now;
            lastExceptionWhere = where;
            LoggingFunction?.Invoke($"Request to '{where}' failed: {ex.Message}", BasicLogger.LogLevels.Debug);
        }

        public T Deserialize<T>(string body, T defaultValue)
        {
            return JSON.TryDeserialize(body, defaultValue);
        }

        public void ClearLastException()
        {
            lastException = null;
            lastExceptionTime = DateTime.MinValue;
            lastExceptionWhere = "";
        }

        public bool HasLastException()
        {
            return lastException != null;
        }

        public void GetLastException(out Exception? ex, out DateTime when, out string where)
        {
            ex = lastException;
            when = lastExceptionTime;
            where = lastExceptionWhere;
        }

        public void ThrowIfLastException()
        {
            if (lastException != null)
            {
                throw lastException;
            }
        }
    }
}
