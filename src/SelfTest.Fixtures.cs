/*
 * Provides test fixtures for the launcher's self-test: an in-memory patch server, a fixture that
 * signs and publishes manifests into it, and a real loopback HTTP listener that serves manifests.
 * PatchFixture.Publish stores each file gzip-compressed under a key derived from its content hash.
 * It then writes manifest.json and its signature into FakeServer.Files. Make points a new
 * UpdateManager's downloader at FakeServer.Handle, so file downloads read from that dictionary.
 * FakeServer's per-path counters let a test inject transfer failures and mid-stream cuts, then
 * inspect requests, resume offsets and peak blob concurrency. ManifestHttpServer serves
 * manifest.json with optional gzip and ETag/304 handling and logs each request for later
 * assertions.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.IO.Compression;
using System.Linq;
using PatchCore;
using LauncherNet.Core;
using LauncherNet.Net;
using LauncherNet.Patch;

namespace LauncherNet {
    internal static partial class SelfTest
    {
        // ===== 인메모리 패치 서버 =====
        private sealed partial class FakeServer
        {
            /// <summary>
            /// Keyed by path relative to Prefix, such as "manifest.json" or a blob key; the ordinal
            /// comparer makes paths that differ only in case distinct entries.
            /// </summary>
            public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            /// <summary>
            /// Every request path in arrival order, including requests that later fail.
            /// </summary>
            public readonly List<string> Requests = new List<string>();
            /// <summary>
            /// Offset each resumed transfer started from; only non-zero offsets are added.
            /// </summary>
            public readonly List<long> ResumeOffsets = new List<long>();
            /// <summary>
            /// Per path, how many upcoming requests fail before writing anything; each failure
            /// decrements it, so a value of 2 makes the third request succeed.
            /// </summary>
            public readonly Dictionary<string, int> FailTimes = new Dictionary<string, int>();
            /// <summary>
            /// Per path, how many bytes a cut request writes before failing; a missing entry means
            /// 0 bytes.
            /// </summary>
            public readonly Dictionary<string, int> CutAfterBytes = new Dictionary<string, int>();
            /// <summary>
            /// Per path, how many requests get cut, each cut consuming one; a cut only happens once
            /// FailTimes for that path is used up, because the injected failure is checked first.
            /// </summary>
            public readonly Dictionary<string, int> CutTimes = new Dictionary<string, int>();
            /// <summary>
            /// Guards the collections and the active blob counter across concurrent Handle calls.
            /// </summary>
            private readonly object _lock = new object();

            /// <summary>
            /// Resolves url to a Files entry and writes its stored bytes to dest, appending from
            /// the current file length when resuming. Errors surface as HttpDownloadException, with
            /// status 404 for unknown paths and 0 for everything else.
            /// </summary>
            public void Handle(string url, string dest, bool resume, Action<long, long> progress,
                Func<bool> cancel)
            {
                // A url outside Prefix is rejected with status 0 rather than being looked up.
                if (!url.StartsWith(Prefix, StringComparison.Ordinal))
                    throw new HttpDownloadException(url, 0, "예상하지 못한 주소: " + url);
                string path = url.Substring(Prefix.Length);
                // Only blob paths count toward the active and peak concurrency figures.
                bool isBlob = path.StartsWith("blobs/", StringComparison.Ordinal);

                // The request is recorded and the active blob count raised before anything can
                // fail; the finally block lowers the count again on every exit path.
                lock (_lock) { Requests.Add(path); if (isBlob) { _blobActive++; if (_blobActive > BlobPeak) BlobPeak = _blobActive; } }
                try
                {
                    // The delay runs before the cancel check, so a cancel raised during the sleep
                    // still stops the request.
                    if (DelayMs > 0) Thread.Sleep(DelayMs);
                    if (cancel != null && cancel()) throw new OperationCanceledException();

                    byte[] data;
                    lock (_lock)
                    {
                        // The lookup and the failure countdown share one lock, so two concurrent
                        // requests cannot both consume the same remaining failure.
                        if (!Files.TryGetValue(path, out data))
                            throw new HttpDownloadException(url, 404, "HTTP 404 Not Found: " + url);
                        int left;
                        if (FailTimes.TryGetValue(path, out left) && left > 0)
                        {
                            FailTimes[path] = left - 1;
                            throw new HttpDownloadException(url, 0, "전송 오류 (시험): " + url);
                        }
                    }

                    long offset = 0;
                    // Resume reuses whatever dest already holds unless IgnoreRange is set, in
                    // which case the transfer restarts from byte 0.
                    if (resume && !IgnoreRange && File.Exists(dest))
                    {
                        offset = new FileInfo(dest).Length;
                        // A dest as long as the data or longer restarts at 0. For example, with
                        // 100 bytes of data a 40-byte dest resumes at 40, but a 100- or 120-byte
                        // dest is rewritten from the start.
                        if (offset >= data.Length) offset = 0;
                    }
                    // 이어받기로 깎인 양을 기록한다. 임시 파일이 통째로 사라지면 0이다.
                    if (offset > 0) lock (_lock) ResumeOffsets.Add(offset);

                    int cut = 0;
                    bool mustCut = false;
                    lock (_lock)
                    {
                        int times;
                        if (CutTimes.TryGetValue(path, out times) && times > 0)
                        {
                            mustCut = true;
                            CutAfterBytes.TryGetValue(path, out cut);
                            CutTimes[path] = times - 1;   // 소비
                        }
                    }

                    // Append keeps the partial bytes; Create truncates, so a restart leaves no
                    // stale tail bytes.
                    var mode = offset > 0 ? FileMode.Append : FileMode.Create;
                    using (var fs = new FileStream(dest, mode,
                        FileAccess.Write, FileShare.None))
                    {
                        // For example, 100 bytes at offset 40 leaves 60 bytes to write, starting
                        // from index 40.
                        long remaining = data.Length - offset;
                        // Progress is reported at the starting offset even when the transfer is
                        // then cut.
                        if (progress != null) progress(offset, data.Length);
                        if (mustCut)
                        {
                            // 일부만 쓰고 끊어, 부분 파일 처리를 검사한다.
                            int part = (int)Math.Min(cut, remaining);
                            // With a cut of 30 and 60 bytes remaining, 30 bytes reach dest, so the
                            // next resumed request starts at offset 70.
                            fs.Write(data, (int)offset, part);
                            // Flushing before the throw puts the partial bytes on disk for the
                            // resume that follows.
                            fs.Flush();
                            throw new HttpDownloadException(url, 0, "전송이 중간에 끊겼습니다 (시험): " + url);
                        }
                        fs.Write(data, (int)offset, (int)remaining);
                    }
                    // The final progress call is reached only after a completed write.
                    if (progress != null) progress(data.Length, data.Length);
                }
                finally
                {
                    // Matches the increment made when the request was recorded.
                    if (isBlob) lock (_lock) _blobActive--;
                }
            }
        }

        // ===== 테스트 공용 시설 =====
        // 서명 키와 매니페스트를 만들어 준다.
        private sealed class PatchFixture
        {
            public readonly FakeServer Server = new FakeServer();
            public readonly GameFolder Folder;
            public readonly string PrivateKey, PublicKey;

            /// <summary>
            /// Each fixture gets a fresh key pair and a directory from NewDir for patch\name.
            /// </summary>
            public PatchFixture(string name)
            {
                KeyGen.Generate(out PrivateKey, out PublicKey);
                Folder = new GameFolder(NewDir("patch\\" + name));
            }

            /// <summary>
            /// Server key for a blob, derived by PathRules from the hash of the uncompressed
            /// content.
            /// </summary>
            public static string BlobKey(string sha)
            {
                return PathRules.BlobRelativePath(sha);
            }
            public static byte[] Gzip(byte[] data)
            {
                using (var ms = new MemoryStream())
                {
                    // leaveOpen is true so the MemoryStream can still be read after GZipStream is
                    // disposed; that disposal writes the gzip trailer, so ToArray must come after
                    // the inner using.
                    using (var z = new GZipStream(ms,
                        CompressionLevel.Optimal, true))
                        z.Write(data, 0, data.Length);
                    return ms.ToArray();
                }
            }
            /// <summary>
            /// Hash of the raw bytes, the same value used for the manifest's Sha256 and for blob
            /// keys.
            /// </summary>
            public static string Sha(byte[] data)
            {
                return HashUtil.Sha256Hex(new MemoryStream(data));
            }

            // name -> bytes 로 매니페스트를 서명해 "서버에 올린다."
            public Manifest Publish(long version, IDictionary<string, byte[]> files)
            {
                var m = new Manifest { Version = version, Created = "2026-10-18T00:00:00Z" };
                // Sha256 and Size describe the raw file while CSize is the gzip length; files with
                // identical contents map to one blob key, which is stored only once.
                foreach (KeyValuePair<string, byte[]> kv in files)
                {
                    byte[] gz = Gzip(kv.Value);
                    string sha = Sha(kv.Value);
                    Server.Files[BlobKey(sha)] = gz;
                    m.Files.Add(new ManifestFile { Path = kv.Key, Size = kv.Value.Length, Sha256 = sha, CSize = gz.Length });
                }
                // The manifest is written last, after every blob is in place.
                PublishManifest(m);
                return m;
            }
            public void PublishManifest(Manifest m)
            {
                // The signature covers these exact serialized bytes, so changing
                // Server.Files["manifest.json"] without calling this method again leaves the
                // signature mismatched.
                byte[] bytes = ManifestJson.Serialize(m);
                Server.Files["manifest.json"] = bytes;
                Server.Files["manifest.sig"] = Encoding.UTF8.GetBytes(ManifestSigner.Sign(bytes, PrivateKey));
            }

            /// <summary>
            /// Builds an UpdateManager wired to the in-memory server and this fixture's public key;
            /// check and dry set FileCheckMode and DryRun.
            /// </summary>
            public UpdateManager Make(bool check = false, bool dry = false)
            {
                var u = new UpdateManager();
                u.RootPath = Folder.Root;
                u.ServerPath = FakeServer.Prefix;
                u.FileCheckMode = check;
                u.DryRun = dry;
                u.PublicKeyBase64 = PublicKey;
                u.Downloader = Server.Handle;
                u.ManifestFetch = Server.HandleManifest;
                // Two 5 ms delays keep repeated attempts short during tests.
                u.RetryDelaysMs = new[] { 5, 5 };
                return u;
            }

            public string StatePath { get { return Folder.Combine("patch_state.json"); } }
            /// <summary>
            /// Converts the manifest's '/' separators to backslashes before joining with the game
            /// folder.
            /// </summary>
            public string Local(string manifestPath) { return Folder.Combine(manifestPath.Replace('/', '\\')); }
        }

        // ===== 매니페스트 서버 =====
        // Content-Encoding: gzip 응답과 ETag/304 응답을 흉내 낸다.
        private sealed class ManifestHttpServer : IDisposable
        {
            public readonly HttpListener Listener = new HttpListener();
            public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            public readonly List<string> Log = new List<string>();
            /// <summary>
            /// Gzip applies only when the client also lists gzip in Accept-Encoding.
            /// </summary>
            public bool Gzip = true;
            /// <summary>
            /// With this off, no ETag is sent and If-None-Match never matches unless Always304 is
            /// set.
            /// </summary>
            public bool Etags = true;
            public string Prefix;
            private readonly object _lock = new object();

            /// <summary>
            /// Finds a free loopback port by binding port 0 briefly, then registers that port with
            /// HttpListener; returns false if the listener cannot start.
            /// </summary>
            public bool Start()
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                Prefix = "http://127.0.0.1:" + port + "/p/";
                try { Listener.Prefixes.Add(Prefix); Listener.Start(); }
                catch (Exception) { return false; }   // URL 예약 거부: 권한이 없으면 건너뛴다
                // Requests are served one at a time on a background thread, which does not keep
                // the process alive.
                var th = new Thread(Loop) { IsBackground = true };
                th.Start();
                return true;
            }

            /// <summary>
            /// Answers 304 to any non-empty If-None-Match, even one that does not match.
            /// </summary>
            public bool Always304;

            /// <summary>
            /// Sends plain text labelled Content-Encoding: gzip whenever the response would be
            /// gzipped.
            /// </summary>
            public bool BrokenGzip;

            private void Loop()
            {
                while (Listener.IsListening)
                {
                    HttpListenerContext c;
                    // GetContext throws once Dispose stops the listener, which ends the loop.
                    try { c = Listener.GetContext(); }
                    catch { break; }
                    // A failure while serving one request is swallowed and its response still
                    // closed, so the loop keeps accepting requests.
                    try { Serve(c); }
                    catch { /* 무시 */ }
                    finally { try { c.Response.Close(); } catch { } }
                }
            }

            private void Serve(HttpListenerContext c)
            {
                // The path is taken relative to /p/, matching Prefix.
                string path = c.Request.Url.AbsolutePath.Substring("/p/".Length);
                string accept = c.Request.Headers["Accept-Encoding"] ?? "";
                string ifNone = c.Request.Headers["If-None-Match"] ?? "";
                // Log entries take the form path|Accept-Encoding|If-None-Match, which is what
                // Count and Last match on.
                lock (_lock) { Log.Add(path + "|" + accept + "|" + ifNone); }

                byte[] body;
                lock (_lock)
                    if (!Files.TryGetValue(path, out body)) { c.Response.StatusCode = 404; return; }

                if (path != "manifest.json")
                {
                    // 매니페스트가 아닌 파일은 그대로 보낸다.
                    c.Response.StatusCode = 200;
                    c.Response.ContentLength64 = body.Length;
                    c.Response.OutputStream.Write(body, 0, body.Length);
                    return;
                }

                bool gz = Gzip && accept.IndexOf("gzip", StringComparison.OrdinalIgnoreCase) >= 0;
                // The ETag is the first 16 hash characters of the uncompressed body, plus -gz when
                // gzipped, so the plain and compressed variants never validate each other.
                string etag = "\"" + PatchFixture.Sha(body).Substring(0, 16) + (gz ? "-gz" : "") + "\"";
                // A request without If-None-Match is never answered with 304.
                if (ifNone.Length > 0 && (Always304 || (Etags && ifNone == etag)))
                {
                    c.Response.StatusCode = 304;
                    if (Etags) c.Response.AddHeader("ETag", etag);
                    return;
                }

                byte[] send = body;
                if (gz)
                {
                    send = BrokenGzip
                        ? Encoding.ASCII.GetBytes("this is definitely not gzip data, just text")
                        : PatchFixture.Gzip(body);
                    c.Response.AddHeader("Content-Encoding", "gzip");
                }
                if (Etags) c.Response.AddHeader("ETag", etag);
                c.Response.AddHeader("Vary", "Accept-Encoding");
                c.Response.StatusCode = 200;
                c.Response.ContentLength64 = send.Length;
                c.Response.OutputStream.Write(send, 0, send.Length);
            }

            /// <summary>
            /// Matches on the path followed by the separator, so "manifest.json" does not also
            /// count "manifest.json.bak".
            /// </summary>
            public int Count(string path)
            {
                lock (_lock) return Log.Count(l => l.StartsWith(path + "|", StringComparison.Ordinal));
            }
            /// <summary>
            /// Returns the newest log entry for path, or null if there is none.
            /// </summary>
            public string Last(string path)
            {
                lock (_lock) return Log.LastOrDefault(l => l.StartsWith(path + "|", StringComparison.Ordinal));
            }
            public void ClearLog()
            {
                lock (_lock) Log.Clear();
            }

            public void Dispose()
            {
                // Errors during shutdown are ignored; stopping the listener makes the serving loop
                // exit.
                try { Listener.Stop(); Listener.Close(); } catch { }
            }
        }
    }
}
