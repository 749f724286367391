/*
 * Downloads files and manifests over HTTP with HttpWebRequest, deciding per request whether to
 * skip the proxy and logging timings through NetLog. Download streams a body to disk and reports
 * progress between reads. It can resume an existing partial file with a Range request, and it
 * stops between reads when cancel returns true. FetchManifest reads a small body into memory,
 * sends an ETag-conditional request, caps the size and inflates gzip by hand. Both paths call
 * ApplyProxy, and through it IsDirectHost, before sending, and both wrap network and I/O failures
 * in HttpDownloadException. FetchManifest writes a NetLog line on every call; Download writes one
 * only on slow headers or on a web or I/O failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Cache;
using System.Net.Sockets;
using System.Threading;

namespace LauncherNet.Patch
{
    /// <summary>
    /// HTTP 파일 다운로드 공용 모듈.
    ///  - WebClient / HttpClient 대신 HttpWebRequest 를 직접 사용한다.
    ///  - 사내망 목적지는 프록시를 거치지 않고 바로 연결한다 (NetLog 로 기록).
    ///  - 캐시를 쓰지 않는다 (OS 캐시가 옛 파일을 돌려주지 않도록 NoCacheNoStore).
    ///  - manifest 만 gzip 허용 (Accept-Encoding: gzip 을 수동 합의).
    /// </summary>
    public static class HttpDownloader
    {
        /// <summary>
        /// Timeout bounds the wait for the response headers, while ReadWriteTimeout bounds each
        /// read or write on the stream. A long but steady transfer is therefore not cut off by the
        /// 60-second total.
        /// </summary>
        public const int ConnectTimeoutMs = 60 * 1000;
        public const int ReadWriteTimeoutMs = 60 * 1000;
        /// <summary>
        /// Download logs a line when headers take at least this many milliseconds, even if the
        /// request then succeeds.
        /// </summary>
        public const int SlowHeaderLogMs = 5000;
        /// <summary>
        /// A 256 MiB cap that FetchManifest applies twice: to the received body and again to the
        /// inflated gzip output.
        /// </summary>
        public const long MaxManifestBytes = 256L * 1024 * 1024;

        /// <summary>
        /// 사내망 목적지(localhost / 사설 IP 대역) 여부.
        /// 이런 곳까지 회사 프록시로 내보내면 launcher.json·blob 다운로드가 프록시 장애에 통째로 묶인다.
        /// 보수적으로 순수 IP 리터럴(사설/루프백/링크 로컬 대역)과 localhost 만 직접으로 본다.
        /// </summary>
        public static bool IsDirectHost(Uri uri)
        {
            // A missing URI or empty host counts as not direct, so the request keeps its default
            // proxy.
            if (uri == null) return false;
            string host = uri.Host;
            if (string.IsNullOrEmpty(host)) return false;
            if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)) return true;

            // IPv6 리터럴 표기 보정: "[fe80::1]" → "fe80::1", %zone 제거.
            host = host.Trim('[', ']');
            int pct = host.IndexOf('%');
            if (pct >= 0) host = host.Substring(0, pct);

            // Any name that is not an IP literal returns false and goes through the normal proxy
            // path, including intranet host names.
            if (!IPAddress.TryParse(host, out IPAddress ip)) return false;

            if (ip.AddressFamily == AddressFamily.InterNetworkV6)
            {
                if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
                else return IPAddress.IsLoopback(ip) || ip.IsIPv6LinkLocal;
            }

            byte[] b = ip.GetAddressBytes();
            if (b.Length != 4) return false;
            return b[0] == 127                                                     // 루프백
                || b[0] == 10                                                     // 10.0.0.0/8
                || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)                      // 172.16.0.0/12
                || (b[0] == 192 && b[1] == 168)                                   // 192.168.0.0/16
                || (b[0] == 169 && b[1] == 254);                                  // 169.254.0.0/16
        }

        /// <summary>
        /// 이 요청에 쓸 프록시를 정하고 NetLog 용 라벨을 돌려준다.
        /// 사내망 목적지는 프록시 조회를 건너뛰고 직접 연결한다.
        /// 그 밖의 경우는 요청의 기본 프록시 설정을 그대로 쓴다.
        /// </summary>
        private static string ApplyProxy(HttpWebRequest request)
        {
            // Setting Proxy to null makes HttpWebRequest connect straight to the host, with no
            // proxy lookup at all.
            if (IsDirectHost(request.RequestUri))
            {
                request.Proxy = null;
                return "직접";
            }
            try
            {
                // The default proxy already on the request is only read here, never replaced, so
                // the request keeps using it; the returned text only labels log lines.
                IWebProxy proxy = request.Proxy;
                if (proxy == null) return "직접";
                Uri via = proxy.GetProxy(request.RequestUri);
                // GetProxy returns the destination itself when the proxy would be bypassed, so
                // that case and null are both labelled direct. Otherwise the proxy address becomes
                // the label.
                return via == null || via == request.RequestUri ? "직접(시스템 설정)" : via.ToString();
            }
            catch (Exception e)
            {
                // 프록시 설정 조회 실패: 시스템 기본값(회사 프록시 가능성이 있으니)으로 진행한다.
                return "시스템 프록시(확인 실패: " + e.Message + ")";
            }
        }

        /// <summary>
        /// 파일 다운로드. progress(byteDone, byteTotal), cancel() true 면 OperationCanceledException.
        /// resume=true 면 기존 파일 뒤에 Range 로 이어받기(서버가 206 + Content-Range 로 응답해야 인정).
        /// 전송이 끊기면 HttpDownloadException, 취소면 OperationCanceledException.
        /// 반환: 최종 파일 바이트 수.
        /// </summary>
        public static long Download(string url, string destFile, bool resume, Action<long, long> progress, Func<bool> cancel)
        {
            // existing is the byte count already on disk. It stays 0 unless resume is set and the
            // file exists, and an IOException while reading the length also gives 0, which means a
            // full download.
            long existing = 0;
            if (resume)
            {
                try
                {
                    if (File.Exists(destFile)) existing = new FileInfo(destFile).Length;
                }
                catch (IOException)
                {
                    existing = 0;
                }
            }

            HttpWebRequest request;
            try
            {
                request = (HttpWebRequest)WebRequest.Create(url);
            }
            catch (Exception ex)
            {
                throw new HttpDownloadException(url, 0, "잘못된 주소: " + url + " (" + ex.Message + ")", ex);
            }
            request.Method = "GET";
            request.Timeout = ConnectTimeoutMs;
            request.ReadWriteTimeout = ReadWriteTimeoutMs;
            request.AllowAutoRedirect = true;
            request.KeepAlive = true;
            request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            // 서버가 다시 gzip 을 덧씌우지 않게 Accept-Encoding 을 보내지 않는다.
            request.AutomaticDecompression = DecompressionMethods.None;
            // AddRange(existing) asks for everything from that offset on; a 1000-byte partial
            // file, for example, requests bytes=1000-.
            if (existing > 0)
            {
                request.AddRange(existing);
            }

            string proxyUsed = ApplyProxy(request);
            Stopwatch timer = Stopwatch.StartNew();
            bool complete = false;
            // When resuming, a failed or cancelled attempt keeps its partial file so a later call
            // can continue from it. A non-resume attempt deletes the file in finally.
            bool removeOnFail = !resume;
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    // Time to first byte, measured from just before GetResponse until the headers
                    // arrive.
                    long ttfbBlob = timer.ElapsedMilliseconds;
                    if (ttfbBlob >= SlowHeaderLogMs)
                    {
                        NetLog.Write(string.Format("느린 응답(blob): {0} 프록시={1} 헤더까지 {2}ms 상태={3}", url, proxyUsed, ttfbBlob, (int)response.StatusCode));
                    }
                    int status = (int)response.StatusCode;
                    // Non-2xx statuses that come back as a normal response instead of a
                    // WebException are rejected here.
                    if (status < 200 || status > 299)
                    {
                        throw new HttpDownloadException(url, status, string.Format("HTTP {0} {1}: {2}", status, response.StatusDescription, url));
                    }

                    // Resume is accepted only for a 206 whose Content-Range starts exactly at the
                    // local length. A 200 with the whole file, or a range starting elsewhere,
                    // resets existing to 0, so the file is rewritten instead of appended.
                    bool rangeApplied = existing > 0 && status == 206 && ContentRangeStart(response) == existing;
                    if (!rangeApplied) existing = 0;

                    // total is the expected final size: existing 1000 plus Content-Length 4000
                    // gives 5000. Without a length it is 0, which skips the truncation check and
                    // is passed to progress as unknown.
                    long advertised = response.ContentLength > 0 ? response.ContentLength : 0;
                    long total = advertised > 0 ? existing + advertised : 0;
                    long written = existing;

                    // The file is appended to only when the range was applied; otherwise it is
                    // created or truncated. FileShare.None keeps every other opener out while it
                    // is written.
                    using (Stream src = response.GetResponseStream())
                    using (FileStream dst = new FileStream(destFile, rangeApplied ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        byte[] buffer = new byte[16 * 1024];
                        int lastMs = Environment.TickCount;
                        // The first report shows the resumed offset before any chunk arrives.
                        if (progress != null) progress(written, total);

                        while (true)
                        {
                            // A read of 0 bytes marks the end of the body. A connection that
                            // closes early ends the loop the same way, and the length check after
                            // the loop catches that case.
                            int n = src.Read(buffer, 0, buffer.Length);
                            if (n <= 0) break;
                            // Cancellation is polled only after a chunk arrives and before it is
                            // written, so that chunk is discarded. A stalled read is not
                            // interrupted by cancel.
                            if (cancel != null && cancel())
                            {
                                throw new OperationCanceledException("다운로드가 취소되었습니다.");
                            }
                            dst.Write(buffer, 0, n);
                            written += n;

                            int now = Environment.TickCount;
                            // Progress is throttled to one call per 100 ms. The unchecked
                            // subtraction keeps the interval right when Environment.TickCount
                            // wraps: lastMs int.MaxValue-50 and now int.MinValue+60 give 111.
                            if (progress != null && unchecked(now - lastMs) >= 100)
                            {
                                lastMs = now;
                                progress(written, total);
                            }
                        }
                    }

                    // The check runs only when a length was advertised. A short body throws here,
                    // and when resuming, the partial file stays on disk for the next try.
                    if (total > 0 && written != total)
                    {
                        throw new HttpDownloadException(url, status, string.Format("전송이 중간에 끊겼습니다 ({0} / {1} bytes): {2}", written, total, url));
                    }
                    // A final report with the exact count, since the last throttled one may have
                    // been skipped.
                    if (progress != null) progress(written, total);
                    // Set just before returning, so the finally block keeps the file only after a
                    // complete transfer.
                    complete = true;
                    return written;
                }
            }
            catch (WebException ex)
            {
                int status = 0;
                string msg = ex.Status.ToString();
                // An HTTP error response rides on the exception. Its status and description
                // replace the transport status text, and it is closed to release the connection.
                HttpWebResponse resp = ex.Response as HttpWebResponse;
                if (resp != null)
                {
                    status = (int)resp.StatusCode;
                    msg = string.Format("HTTP {0} {1}", status, resp.StatusDescription);
                    resp.Close();
                }
                NetLog.Write(string.Format("실패(blob): {0} 프록시={1} {2}ms {3} ({4})", url, proxyUsed, timer.ElapsedMilliseconds, msg, ex.Message));
                // 416 Requested Range Not Satisfiable: 부분 파일이 서버 파일보다 길다(다시 받아야 함).
                if (status == 416 && existing > 0)
                {
                    // The oversized partial file is deleted and the download restarted without
                    // Range. The nested call starts with existing 0, so it cannot take this branch
                    // again.
                    TryDelete(destFile);
                    return Download(url, destFile, false, progress, cancel);
                }
                throw new HttpDownloadException(url, status, msg + ": " + url + " (" + ex.Message + ")", ex);
            }
            catch (IOException ex)
            {
                NetLog.Write(string.Format("실패(blob): {0} 프록시={1} {2}ms 전송 오류 ({3})", url, proxyUsed, timer.ElapsedMilliseconds, ex.Message));
                // Stream and file errors during the transfer become HttpDownloadException with
                // status 0.
                throw new HttpDownloadException(url, 0, "전송 오류: " + url + " (" + ex.Message + ")", ex);
            }
            finally
            {
                // 실패/취소: 이어받기가 아닌 경우 부분 파일을 지운다(다음 시도에 쓰지 않도록).
                if (!complete && removeOnFail)
                {
                    // This also runs for OperationCanceledException and HttpDownloadException,
                    // which are not caught above and pass through unchanged.
                    TryDelete(destFile);
                }
            }
        }

        /// <summary>manifest 다운로드 + 네트워크에 실제로 오간 바이트 수(압축 상태; 304 는 0).</summary>
        public static byte[] FetchManifest(string url, string cachedEtag, out string newEtag, out long bytesOnWire)
        {
            // The same request with no header or progress callbacks.
            return FetchManifest(url, cachedEtag, out newEtag, out bytesOnWire, null, null);
        }

        /// <summary>
        /// manifest 전용 다운로드(작은 JSON). ETag 가 있으면 조건부 요청(304 → null 반환). gzip 지원.
        /// onHeaders 는 응답 헤더를 받은 직후, progress(받은 바이트, Content-Length) 는 본문을 받는 동안 불린다.
        /// </summary>
        public static byte[] FetchManifest(string url, string cachedEtag, out string newEtag, out long bytesOnWire, Action onHeaders, Action<long, long> progress)
        {
            // Both out values start empty, so a 304 leaves newEtag blank and bytesOnWire at 0.
            newEtag = "";
            bytesOnWire = 0;

            HttpWebRequest request;
            try
            {
                request = (HttpWebRequest)WebRequest.Create(url);
            }
            catch (Exception ex)
            {
                throw new HttpDownloadException(url, 0, "잘못된 주소: " + url + " (" + ex.Message + ")", ex);
            }
            request.Method = "GET";
            request.Timeout = ConnectTimeoutMs;
            request.ReadWriteTimeout = ReadWriteTimeoutMs;
            request.AllowAutoRedirect = true;
            request.KeepAlive = true;
            request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            request.AutomaticDecompression = DecompressionMethods.None; // manifest 는 gzip 수동 처리
            // With AutomaticDecompression off, a gzip body arrives still compressed; bytesOnWire
            // measures it in that form, and it is inflated further down.
            request.Headers[HttpRequestHeader.AcceptEncoding] = "gzip";
            if (!string.IsNullOrEmpty(cachedEtag))
            {
                // With a cached ETag the server may answer 304, which comes back as null instead
                // of a body.
                request.Headers[HttpRequestHeader.IfNoneMatch] = cachedEtag;
            }

            string proxyUsed = ApplyProxy(request);
            Stopwatch timer = Stopwatch.StartNew();
            // ttfb, result and wire live outside the try so the log line in finally can report
            // them on every exit; a ttfb of -1 means the headers never arrived.
            long ttfb = -1;
            string result = "오류";
            long wire = 0;
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    ttfb = timer.ElapsedMilliseconds;
                    int status = (int)response.StatusCode;
                    result = "HTTP " + status;
                    // onHeaders fires before the status checks, so it also runs for 304 and for
                    // error statuses returned as responses.
                    if (onHeaders != null) onHeaders();
                    if (status == 304) return null; // 304 Not Modified

                    if (status < 200 || status > 299)
                    {
                        throw new HttpDownloadException(url, status, string.Format("HTTP {0} {1}: {2}", status, response.StatusDescription, url));
                    }
                    // The ETag is read only from successful responses, and a missing header gives
                    // an empty string.
                    newEtag = response.Headers["ETag"] ?? "";
                    string encoding = (response.Headers["Content-Encoding"] ?? "").Trim();
                    bool gzip = string.Equals(encoding, "gzip", StringComparison.OrdinalIgnoreCase);
                    // An empty Content-Encoding passes as plain bytes; any value other than gzip
                    // is refused.
                    if (encoding.Length > 0 && !gzip)
                    {
                        throw new HttpDownloadException(url, status, "지원하지 않는 Content-Encoding '" + encoding + "': " + url);
                    }

                    long advertised = response.ContentLength > 0 ? response.ContentLength : 0;
                    byte[] body;
                    using (Stream src = response.GetResponseStream())
                    using (MemoryStream ms = new MemoryStream())
                    {
                        byte[] buffer = new byte[16 * 1024];
                        int lastMs = Environment.TickCount;
                        if (progress != null) progress(0, advertised);
                        while (true)
                        {
                            int n = src.Read(buffer, 0, buffer.Length);
                            if (n <= 0) break;
                            ms.Write(buffer, 0, n);
                            wire = ms.Length;
                            // The cap is checked against the raw bytes received so far, so an
                            // oversized body is dropped as soon as it passes MaxManifestBytes
                            // rather than read in full.
                            if (ms.Length > MaxManifestBytes)
                            {
                                throw new HttpDownloadException(url, status, "manifest 가 너무 큽니다: " + url);
                            }

                            int now = Environment.TickCount;
                            if (progress != null && unchecked(now - lastMs) >= 100)
                            {
                                lastMs = now;
                                progress(ms.Length, advertised);
                            }
                        }
                        body = ms.ToArray();
                        if (progress != null) progress(body.Length, advertised);
                    }

                    // Content-Length counts the bytes as sent, so for gzip it is compared with the
                    // compressed body.
                    if (advertised > 0 && body.Length != advertised)
                    {
                        throw new HttpDownloadException(url, status, string.Format("전송이 중간에 끊겼습니다 ({0} / {1} bytes): {2}", body.Length, advertised, url));
                    }
                    // Set only once the body has been read and matches Content-Length.
                    bytesOnWire = body.Length;
                    if (!gzip) return body;
                    // manifest 는 서버가 미리 gzip 으로 만들어 둔다 → 여기서는 풀기만 한다.
                    try
                    {
                        using (GZipStream gz = new GZipStream(new MemoryStream(body), CompressionMode.Decompress))
                        using (MemoryStream inflated = new MemoryStream())
                        {
                            byte[] buffer = new byte[16 * 1024];
                            int n;
                            while ((n = gz.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                inflated.Write(buffer, 0, n);
                                // A second cap on the inflated output, since a small gzip body can
                                // expand far beyond its compressed size.
                                if (inflated.Length > MaxManifestBytes)
                                {
                                    throw new HttpDownloadException(url, status, "manifest 가 너무 큽니다: " + url);
                                }
                            }
                            return inflated.ToArray();
                        }
                    }
                    catch (InvalidDataException ex)
                    {
                        // gzip 푸는 데 실패한 manifest 는 버린다(부분 manifest 로 진행하지 않음).
                        throw new HttpDownloadException(url, status, "manifest 의 gzip 을 풀 수 없습니다: " + url + " (" + ex.Message + ")", ex);
                    }
                }
            }
            catch (WebException ex)
            {
                // 304 등 HTTP 오류 응답은 WebException 으로 오므로 HTTP 코드별로 정리한다.
                int status = 0;
                string msg = ex.Status.ToString();
                HttpWebResponse resp = ex.Response as HttpWebResponse;
                if (resp != null)
                {
                    status = (int)resp.StatusCode;
                    msg = string.Format("HTTP {0} {1}", status, resp.StatusDescription);
                    resp.Close();
                }
                result = msg + " (" + ex.Message + ")";
                if (status == 304)
                {
                    // A 304 that arrives as a WebException is logged as plain HTTP 304 and gives
                    // the same null return as the non-exception path.
                    result = "HTTP 304";
                    return null;
                }
                throw new HttpDownloadException(url, status, msg + ": " + url + " (" + ex.Message + ")", ex);
            }
            catch (IOException ex)
            {
                result = "전송 오류 (" + ex.Message + ")";
                throw new HttpDownloadException(url, 0, "전송 오류: " + url + " (" + ex.Message + ")", ex);
            }
            catch (HttpDownloadException ex)
            {
                // HttpDownloadExceptions thrown inside the try, such as size, encoding or
                // truncation errors, only record their message for the log and are rethrown as
                // they are.
                result = ex.Message;
                throw;
            }
            finally
            {
                // One line per call, including 304 and failures. wire is the raw byte count
                // reached so far, so a failed read still shows how far it got.
                NetLog.Write("manifest 요청: " + url + " 프록시=" + proxyUsed + " 헤더까지=" + (ttfb >= 0 ? ttfb + "ms" : "-")
                    + " " + string.Format("전체={0}ms 받은바이트={1} 결과={2}", timer.ElapsedMilliseconds, wire, result));
            }
        }

        /// <summary>Content-Range 응답 헤더("bytes 123-456/789")에서 123을 읽는다.</summary>
        private static long ContentRangeStart(HttpWebResponse response)
        {
            string header = response.Headers["Content-Range"];
            if (string.IsNullOrEmpty(header)) return -1;
            int space = header.IndexOf(' ');
            int dash = header.IndexOf('-');
            if (space < 0 || dash < space) return -1;
            long start;
            // For "bytes 1000-1999/5000", space is 5 and dash 10, so the substring is "1000".
            return long.TryParse(header.Substring(space + 1, dash - space - 1).Trim(), out start) ? start : -1;
        }

        private static void TryDelete(string path)
        {
            // Every error is swallowed, so a file that cannot be deleted stays on disk.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }

    /// <summary>
    /// 다운로드 로그 (temp/launcher_net.log).
    /// 기록 직전에 로그가 MaxBytes 를 넘었으면 지우고 새로 쓴다.
    /// </summary>
    public static class NetLog
    {
        /// <summary>
        /// A public mutable field that Write reads on every call, so assigning it sends later lines
        /// elsewhere. By default it points to temp/launcher_net.log under the application base
        /// directory.
        /// </summary>
        public static string Path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "temp", "launcher_net.log");
        public const long MaxBytes = 256 * 1024; // 다운로드 로그는 256KB 이하로 유지

        /// <summary>
        /// The lock runs the size check, the delete and the append together for each writer in this
        /// process.
        /// </summary>
        private static readonly object Gate = new object();

        /// <summary>한 줄 기록 (실패해도 앱에는 영향 없음).</summary>
        public static void Write(string line)
        {
            try
            {
                lock (Gate)
                {
                    string dir = System.IO.Path.GetDirectoryName(Path);
                    // Creates the log folder on first use.
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    // 크기는 쓰기 직전에 본다.
                    FileInfo info = new FileInfo(Path);
                    // The whole old log is discarded rather than trimmed. Because the check comes
                    // before the append, the file can end slightly above MaxBytes by the last line
                    // written.
                    if (info.Exists && info.Length > MaxBytes) File.Delete(Path);
                    // Each line gets a local timestamp with milliseconds and ends with CRLF,
                    // written as UTF-8.
                    File.AppendAllText(Path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + line + "\r\n", System.Text.Encoding.UTF8);
                }
            }
            catch
            {
                // 로그 실패가 업데이트를 막지 않는다.
            }
        }
    }

}
