/*
 * Self-test cases for the patch network path, each driving the real UpdateManager, HttpDownloader,
 * NetLog or launcher rule against local fixtures and reporting every expectation through Check.
 * Most cases publish file sets through a PatchFixture, run a fresh UpdateManager and then compare
 * the result fields and the files on disk. The resume and manifest-cache cases stand up loopback
 * HttpListener servers whose behaviour the test flips between runs through shared flags. The
 * manifest-cache case is one ordered scenario: later steps depend on the cache files and server
 * table left by earlier ones. RunPatchNetTests runs the direct-host, NetLog and setup-rule checks
 * together with the other checks it lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using LauncherNet.Patch;
using PatchCore;

namespace LauncherNet
{
    internal static partial class SelfTest
    {
        /// <summary>
        /// Shows that version.dat travels as an ordinary patched file, so the local version comes
        /// only from what was downloaded, and that ReadVersion tolerates decoration around the
        /// number but yields 0 for anything non-numeric.
        /// </summary>
        private static void PatchVersionDat()
        {
            Section("패치 V3: version.dat 는 패치로 받는 일반 파일");

            PatchFixture fx = new PatchFixture("verdat");

            Dictionary<string, byte[]> files = SampleFiles();
            // The version file is put into the published set itself, next to the sample files,
            // with the same number the publish call below uses.
            files["version.dat"] = Encoding.ASCII.GetBytes("1111");
            fx.Publish(1111, files);

            // Nothing has been downloaded yet, so there is no version.dat and ReadVersion must
            // fall back to 0.
            Check(fx.Folder.ReadVersion() == 0, "받기 전 로컬 버전은 0 (version.dat 없음)",
                fx.Folder.ReadVersion().ToString());

            UpdateResult r1 = fx.Make().Run();
            Check(r1.Status == UpdateStatus.Success && fx.Folder.ReadVersion() == 1111,
                "패치 뒤 version.dat 를 읽으면 1111 (런처가 쓰지 않고 패치로 받은 파일)",
                r1.Status + " " + r1.Error + " " + fx.Folder.ReadVersion());

            // Only version.dat changes between 1111 and 1112; every other file keeps its content,
            // which is why the next check expects exactly one download.
            files["version.dat"] = Encoding.ASCII.GetBytes("1112");
            fx.Publish(1112, files);
            UpdateResult r2 = fx.Make().Run();
            Check(r2.Status == UpdateStatus.Success && r2.DownloadedCount == 1
                  && fx.Folder.ReadVersion() == 1112,
                "1112 패치: version.dat 한 개만 받고 로컬 버전 1112",
                r2.Status + " " + r2.DownloadedCount + " " + fx.Folder.ReadVersion());

            // The check below expects these bytes to read as 77, so ReadVersion has to skip a
            // leading byte-order mark and a trailing line break rather than reject them.
            File.WriteAllBytes(fx.Folder.VersionFilePath,
                new byte[] { 0xEF, 0xBB, 0xBF, 0x37, 0x37, 0x0D, 0x0A });
            Check(fx.Folder.ReadVersion() == 77, "BOM + 줄바꿈이 붙은 version.dat 도 읽음 (77)",
                fx.Folder.ReadVersion().ToString());

            File.WriteAllText(fx.Folder.VersionFilePath, "abc");
            Check(fx.Folder.ReadVersion() == 0, "숫자가 아닌 version.dat → 0",
                fx.Folder.ReadVersion().ToString());
        }

        /// <summary>
        /// Publishes 20 files behind a slowed server and checks that all of them install correctly
        /// while the server never sees more blob requests at once than the UpdateManager limit.
        /// </summary>
        private static void PatchConcurrency()
        {
            Section("패치 V3: 동시 다운로드 (최대 4개)");

            Check(UpdateManager.MaxParallelDownloads == 4, "MaxParallelDownloads = 4",
                UpdateManager.MaxParallelDownloads.ToString());

            Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
            // Each of the 20 entries gets its own Bytes arguments, so no two files share an
            // argument pair, and every one of them has to be fetched.
            for (int i = 0; i < 20; i++) files["Data/p" + i + ".bin"] = Bytes(200 + i, 1000 + i);

            PatchFixture fx = new PatchFixture("parallel");
            fx.Publish(1111, files);
            fx.Server.DelayMs = 40;  // 응답을 늦춰 동시에 받는 모습을 잡을 수 있게 한다.

            UpdateResult r = fx.Make().Run();
            // FilesMatch compares the installed files against the published set; its diff text is
            // not used in this message.
            Check(r.Status == UpdateStatus.Success && FilesMatch(fx, files, out string diff)
                  && r.DownloadedCount == 20,
                "20개 모두 정상 설치", r.Status + " " + r.Error);
            // A peak of at least 2 shows downloads really overlapped under the 40 ms delay, and a
            // peak of at most MaxParallelDownloads shows the limit held.
            Check(fx.Server.BlobPeak >= 2 && fx.Server.BlobPeak <= UpdateManager.MaxParallelDownloads,
                "동시에 받은 blob 의 최대치 = " + fx.Server.BlobPeak + " (2 이상 4 이하)",
                fx.Server.BlobPeak.ToString());
        }

        // ---------------- HttpDownloader 의 Range 이어받기 ----------------

        private static void PatchHttpResume()
        {
            // Drives HttpDownloader against a hand-written Range server through four cases: resume
            // with 206, a server ignoring Range, 416 for an oversized piece, and resume disabled.
            Section("패치 V3: HttpDownloader Range 이어받기 (127.0.0.1 HttpListener)");

            // Binding port 0 lets the OS pick an unused loopback port; the probe is stopped at
            // once so HttpListener can take that port in the prefix.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            HttpListener listener = new HttpListener();
            string prefix = "http://127.0.0.1:" + port + "/";
            try
            {
                listener.Prefixes.Add(prefix);
                listener.Start();
            }
            catch (Exception e)
            {
                // If the listener cannot start (for example, no URL reservation), the case is
                // reported as skipped instead of failed.
                Skip("HttpDownloader Range 이어받기", "HttpListener 를 시작할 수 없음: " + e.Message);
                return;
            }

            // The 100000 here is what makes the 150000 written in case 3 larger than the served
            // file.
            byte[] data = Bytes(301, 100000);
            // Both locals are captured by the server thread: ignoreRange is set by the test to
            // switch behaviour, and lastRange is written by the server so the test can read the
            // last Range header after each download.
            bool ignoreRange = false;
            string lastRange = null;

            Thread serverThread = new Thread(delegate ()
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    // Once the listener is stopped in the finally block, GetContext throws and the
                    // loop breaks, ending the thread.
                    try { ctx = listener.GetContext(); } catch { break; }
                    try
                    {
                        // The raw Range header is stored before any parsing, so the test sees
                        // exactly what the client sent, including null when there was no header.
                        string range = ctx.Request.Headers["Range"];
                        lastRange = range;
                        long start = 0;
                        bool has = false;
                        if (!ignoreRange && range != null && range.StartsWith("bytes=", StringComparison.Ordinal))
                        {
                            // Cutting the six characters of "bytes=" and the trailing '-' turns
                            // "bytes=1000-" into 1000; when the number does not parse, start stays
                            // 0 while has is still true, so the whole body goes out as a 206.
                            long.TryParse(range.Substring(6).TrimEnd('-'), out start);
                            has = true;
                        }

                        if (has && start >= data.Length)
                        {
                            ctx.Response.StatusCode = 416;
                            ctx.Response.AddHeader("Content-Range", "bytes */" + data.Length);
                        }
                        else if (has)
                        {
                            // A partial reply covering start through the last byte: for start 1000
                            // the header reads "bytes 1000-99999/100000" and 99000 bytes are sent.
                            ctx.Response.StatusCode = 206;
                            ctx.Response.AddHeader("Content-Range",
                                "bytes " + start + "-" + (data.Length - 1) + "/" + data.Length);
                            ctx.Response.ContentLength64 = data.Length - start;
                            ctx.Response.OutputStream.Write(data, (int)start, data.Length - (int)start);
                        }
                        else
                        {
                            // Used without a Range header, or when ignoreRange is set, so the
                            // client gets a full 200 even if it asked for a range.
                            ctx.Response.StatusCode = 200;
                            ctx.Response.ContentLength64 = data.Length;
                            ctx.Response.OutputStream.Write(data, 0, data.Length);
                        }
                    }
                    catch { }
                    finally { try { ctx.Response.Close(); } catch { } }
                }
            });
            // As a background thread it cannot keep the process alive if the listener is never
            // stopped.
            serverThread.IsBackground = true;
            serverThread.Start();

            try
            {
                string dir = NewDir(@"patch\http");
                string dest = Path.Combine(dir, "file.part");
                string url = prefix + "blob.gz";

                // 1) 이전에 받던 조각('.part')이 있으면 그 뒤부터 Range 로 받는다.
                byte[] part = new byte[1000];
                Array.Copy(data, part, 1000);
                File.WriteAllBytes(dest, part);
                // Cleared before the download so the check below sees only the Range header of
                // this request.
                lastRange = null;
                long total = HttpDownloader.Download(url, dest, true, null, null);
                // Passing needs three things: the file equals the full data, the returned total is
                // the full length, and the request asked for "bytes=1000-".
                Check(FileEquals(dest, data) && total == data.Length && lastRange == "bytes=1000-",
                    "206: 조각 뒤부터 Range 로 요청해 이어 붙임 (Range: bytes=1000-)",
                    total + " / range " + lastRange);

                // 2) 서버가 Range 를 무시하고 200 을 돌려주는 경우 → 서버가 주는 처음부터 다시 받는다.
                ignoreRange = true;
                // The leftover piece here holds different bytes, so matching content afterwards
                // proves the 200 body replaced it instead of being appended after it.
                File.WriteAllBytes(dest, Bytes(302, 1000));
                HttpDownloader.Download(url, dest, true, null, null);
                Check(FileEquals(dest, data), "200 (Range 무시): 처음부터 다시 써서 내용이 같음", "다름");
                ignoreRange = false;

                // 3) 조각이 현재 파일보다 크면(416) 조각을 버리고 처음부터 받는다.
                File.WriteAllBytes(dest, Bytes(303, 150000));
                HttpDownloader.Download(url, dest, true, null, null);
                Check(FileEquals(dest, data), "416: 조각을 버리고 처음부터 받아 내용이 같음", "다름");

                // 4) resume=false 면 Range 를 보내지 않는다.
                File.WriteAllBytes(dest, part);
                // Set to a non-null marker so that reading null afterwards proves the server saw a
                // request with no Range header.
                lastRange = "unset";
                HttpDownloader.Download(url, dest, false, null, null);
                Check(FileEquals(dest, data) && lastRange == null, "resume=false: Range 없이 처음부터",
                    "range " + lastRange);
            }
            finally
            {
                // Stopping the listener also makes GetContext throw, which is what lets the server
                // thread leave its loop.
                try { listener.Stop(); listener.Close(); } catch { }
            }
        }

        /// <summary>
        /// Runs one ordered scenario against ManifestHttpServer: gzip manifest transfer, the three
        /// cache files, ETag and 304 reuse, recovery from a wrong 304 or a damaged cache, rejection
        /// of a wrongly signed manifest and a broken gzip reply. Each step depends on the cache and
        /// server tables left by the steps before it.
        /// </summary>
        private static void PatchManifestGzipAndCache()
        {
            Section("패치 V3: manifest gzip 전송 + ETag 캐시 (127.0.0.1 HttpListener)");

            PatchFixture fx = new PatchFixture("mcache");
            using (ManifestHttpServer srv = new ManifestHttpServer())
            {
                if (!srv.Start())
                {
                    Skip("manifest gzip/캐시", "HttpListener 를 시작할 수 없음");
                    return;
                }

                // 300개 파일 → manifest 원본은 충분히 커서 gzip 효과가 보인다.
                Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
                // Three hundred entries make the manifest large enough that its gzip body is
                // clearly smaller; the D4 format yields names like file_0000.
                for (int i = 0; i < 300; i++) files["Resource/Data/file_" + i.ToString("D4") + ".bin"] = Bytes(1000 + i, 20);
                fx.Publish(1, files);

                // ManifestHttpServer 는 blobs/manifest.json/manifest.sig 를 자체 파일표에 들고 있으므로
                // 발행물을 그리로 옮긴다.
                foreach (var kv in fx.Server.Files) srv.Files[kv.Key] = kv.Value;

                // Every run gets a new UpdateManager aimed at the fixture folder and this server,
                // with retries waiting only 5 ms each.
                Func<UpdateManager> mk = delegate ()
                {
                    UpdateManager u = new UpdateManager();
                    u.RootPath = fx.Folder.Root; u.ServerPath = srv.Prefix;
                    u.PublicKeyBase64 = fx.PublicKey; u.RetryDelaysMs = new int[] { 5, 5 };
                    return u;
                };
                // The three cache files sit in the game root next to the patched files, which is
                // why the folder snapshots later remove them before comparing.
                Func<string> cacheM = delegate () { return fx.Folder.Combine("patch_manifest.json"); };
                Func<string> cacheS = delegate () { return fx.Folder.Combine("patch_manifest.sig"); };
                Func<string> cacheE = delegate () { return fx.Folder.Combine("patch_manifest.etag"); };
                Func<bool> cacheOk = delegate ()
                {
                    return File.Exists(cacheM()) && File.Exists(cacheS()) && File.Exists(cacheE());
                };
                // Copies the fixture's latest publish into the server table; it must be called
                // after each Publish, or the server keeps serving the older manifest.
                Action publish = delegate ()
                {
                    foreach (var kv in fx.Server.Files) srv.Files[kv.Key] = kv.Value;
                };

                // 1) 평범한 설치: manifest 는 gzip 으로 오고, 풀어서 서명 확인 뒤 캐시에 넣는다.
                UpdateResult r1 = mk().Run();
                Check(r1.Status == UpdateStatus.Success && FilesMatch(fx, files, out string diff),
                    "gzip 응답: 풀어서 서명 확인 후 정상 설치", r1.Status + " " + r1.Error);
                // ManifestBytes must match the manifest stored on the server, and the bytes on the
                // wire must be fewer, which is only possible when the body arrived compressed.
                Check(!r1.ManifestFromCache && r1.ManifestBytes == srv.Files["manifest.json"].Length
                      && r1.ManifestBytesOnWire > 0 && r1.ManifestBytesOnWire < r1.ManifestBytes,
                    "전체 받음: 원본 " + r1.ManifestBytes + " bytes, 전송 " + r1.ManifestBytesOnWire + " bytes (압축)",
                    r1.ManifestBytes + " / " + r1.ManifestBytesOnWire);
                // The checks read each log entry as name, Accept-Encoding and If-None-Match
                // separated by '|', so "|gzip|" marks a gzip request.
                Check((srv.Last("manifest.json") ?? "").Contains("|gzip|"),
                    "manifest.json 요청에 Accept-Encoding: gzip", srv.Last("manifest.json"));
                // The cached ETag must end in -gz", the form this check expects for an ETag taken
                // from a gzip reply.
                Check(cacheOk() && FileEquals(cacheM(), srv.Files["manifest.json"])
                      && FileEquals(cacheS(), srv.Files["manifest.sig"])
                      && File.ReadAllText(cacheE()).Trim().EndsWith("-gz\"", StringComparison.Ordinal),
                    "서명 확인 뒤 캐시 3개(manifest/sig/etag) 생성, 내용이 원본과 같음", "캐시 없음/다름");

                // 2) blob 은 이미 gzip 이므로 Accept-Encoding 을 보내지 않는다.
                bool anyBlobAccept;
                // The log is read under its own lock because the server thread can still be
                // appending to it.
                lock (srv.Log) anyBlobAccept = srv.Log.Any(delegate (string l) { return l.StartsWith("blobs/", StringComparison.Ordinal) && l.Contains("gzip"); });
                Check(srv.Log.Any(delegate (string l) { return l.StartsWith("blobs/", StringComparison.Ordinal); })
                      && !anyBlobAccept,
                    "blob 요청에는 Accept-Encoding: gzip 을 보내지 않음",
                    string.Join(" ; ", srv.Log.Where(delegate (string l) { return l.StartsWith("blobs/", StringComparison.Ordinal); }).Take(2).ToArray()));

                // 3) 그대로의 manifest 로 다시 실행 → 서버는 304, 런처는 캐시로 서명 검증을 한 뒤 설치한다.
                srv.ClearLog();
                UpdateResult r2 = mk().Run();
                // The manifest did not change, so the server answers 304, the body comes from the
                // cache, and nothing is counted as sent.
                Check(r2.Status == UpdateStatus.Success && r2.ManifestFromCache && r2.ManifestBytesOnWire == 0,
                    "두 번째 실행: 304 → 캐시 사용 (전송 0 bytes)",
                    r2.Status + " " + r2.Error + " cache=" + r2.ManifestFromCache);
                // A log entry containing |" means the request carried a quoted ETag in
                // If-None-Match.
                Check(srv.Count("manifest.json") == 1 && (srv.Last("manifest.json") ?? "").Contains("|\""),
                    "If-None-Match 를 보냄", srv.Last("manifest.json"));
                // The signature is fetched again even on a 304, so a cached manifest is always
                // checked against the signature the server currently holds.
                Check(srv.Count("manifest.sig") == 1,
                    "304 여도 manifest.sig 는 새로 받음", srv.Count("manifest.sig").ToString());

                // 4) 버전이 올라 manifest 가 바뀌면 → 다시 받고, 캐시도 새 manifest 로 갱신된다.
                Dictionary<string, byte[]> files2 = new Dictionary<string, byte[]>(files);
                // One changed file and one new file; together with the version bump they make the
                // server's ETag no longer match the cache.
                files2["Resource/Data/file_0000.bin"] = Bytes(5000, 33);   // 바뀜
                files2["Resource/Data/extra.bin"] = Bytes(5001, 44);        // 새 파일
                fx.Publish(2, files2); publish();

                srv.ClearLog();
                UpdateResult r3 = mk().Run();
                Check(r3.Status == UpdateStatus.Success && !r3.ManifestFromCache && r3.ManifestVersion == 2
                      && FilesMatch(fx, files2, out diff),
                    "새 버전: 다시 받아 새 파일 적용", r3.Status + " " + r3.Error + " v" + r3.ManifestVersion);
                Check(FileEquals(cacheM(), srv.Files["manifest.json"]),
                    "캐시가 새 manifest 로 갱신됨", "다름");

                // 5) 서버가 내용이 다른데 304 를 돌려주는 경우: 캐시의 서명 검증이 실패하므로
                //    If-None-Match 를 빼고 다시 받는다.
                Dictionary<string, byte[]> files3 = new Dictionary<string, byte[]>(files2);
                files3["Resource/Data/extra.bin"] = Bytes(5002, 55);        // 캐시와 다른 파일이 서버에 있다
                fx.Publish(3, files3); publish();
                // The server now answers 304 no matter what, yet the cached version-2 manifest
                // fails against the version-3 signature, so the client must fetch the manifest a
                // second time without If-None-Match.
                srv.Always304 = true;
                srv.ClearLog();
                UpdateResult r4 = mk().Run();
                srv.Always304 = false;
                Check(r4.Status == UpdateStatus.Success && !r4.ManifestFromCache && r4.ManifestVersion == 3
                      && FilesMatch(fx, files3, out diff),
                    "잘못된 304: 캐시 서명 검증 실패 → If-None-Match 없이 다시 받아 성공",
                    r4.Status + " " + r4.Error + " v" + r4.ManifestVersion);
                // An entry ending in '|' has an empty If-None-Match field, which marks the retry
                // that went out without an ETag.
                Check(srv.Count("manifest.json") == 2
                      && srv.Log.Any(delegate (string l) { return l.StartsWith("manifest.json|", StringComparison.Ordinal) && l.EndsWith("|", StringComparison.Ordinal); }),
                    "두 번째 요청은 If-None-Match 없음", string.Join(" ; ", srv.Log.ToArray()));

                // 6) 깨진 캐시: 1바이트만 틀려도 서명이 실패하므로 서버에서 다시 받고 캐시를 복구한다.
                byte[] brokenM = File.ReadAllBytes(cacheM());
                // Flipping the lowest bit of the middle byte damages the cache while the ETag
                // still matches, so the server answers 304 and the first manifest request does not
                // bring a body.
                brokenM[brokenM.Length / 2] ^= 1;
                File.WriteAllBytes(cacheM(), brokenM);
                srv.ClearLog();
                UpdateResult r5 = mk().Run();
                // Two manifest requests (the 304 attempt, then a plain one) and a restored cache
                // show that the damaged cache led to a refetch, not a signature failure.
                Check(r5.Status == UpdateStatus.Success && !r5.ManifestFromCache
                      && srv.Count("manifest.json") == 2
                      && FileEquals(cacheM(), srv.Files["manifest.json"]),
                    "캐시 1바이트 변조: 다시 받아 성공하고 캐시 복구 (서명 오류 아님)",
                    r5.Status + " " + r5.Error);
                // A second run right after the repair must be served from the repaired cache
                // again.
                UpdateResult rOk = mk().Run();
                Check(rOk.Status == UpdateStatus.Success && rOk.ManifestFromCache,
                    "복구된 캐시는 다시 304 로 쓰임", rOk.Status + " cache=" + rOk.ManifestFromCache);

                // 7) 캐시가 깨진 상태로 남지 않음: 파일이 없으면 평범하게 받고 다시 만든다.
                File.Delete(cacheM());
                UpdateResult r6 = mk().Run();
                Check(r6.Status == UpdateStatus.Success && !r6.ManifestFromCache && cacheOk(),
                    "manifest 캐시 파일 삭제: 평범하게 받고 캐시 복구", r6.Status + " " + r6.Error);
                File.WriteAllText(cacheE(), "");   // ETag 가 비어 있으면 If-None-Match 를 보내지 않는다.
                UpdateResult r7 = mk().Run();
                Check(r7.Status == UpdateStatus.Success && !r7.ManifestFromCache,
                    "etag 파일이 비어 있음: 평범하게 받음", r7.Status + " " + r7.Error);
                File.WriteAllBytes(cacheM(), new byte[0]);   // 내용이 비어 있으면 캐시로 쓰지 않는다.
                UpdateResult r7b = mk().Run();
                Check(r7b.Status == UpdateStatus.Success && !r7b.ManifestFromCache,
                    "manifest 캐시가 0바이트: 평범하게 받음", r7b.Status + " " + r7b.Error);
                // The signature cache is filled with junk, but since the signature is downloaded
                // again on every run the install still succeeds and the cache is rewritten.
                File.WriteAllBytes(cacheS(), new byte[] { 1, 2, 3 });
                UpdateResult r7c = mk().Run();
                Check(r7c.Status == UpdateStatus.Success && FileEquals(cacheS(), srv.Files["manifest.sig"]),
                    "sig 캐시가 쓰레기여도 (sig 는 항상 새로 받음) 성공, 캐시는 올바르게 갱신",
                    r7c.Status + " " + r7c.Error);

                // 8) 압축하지 않는 서버에서는 평문으로 그대로 받는다.
                srv.Gzip = false;
                // Deleting the ETag stops the 304 path, so the plain, uncompressed body is
                // downloaded and wire size equals manifest size.
                File.Delete(cacheE());
                UpdateResult r8 = mk().Run();
                Check(r8.Status == UpdateStatus.Success && !r8.ManifestFromCache
                      && r8.ManifestBytesOnWire == r8.ManifestBytes,
                    "평문 응답: 그대로 받음 (전송 = 원본 크기)",
                    r8.Status + " " + r8.Error + " " + r8.ManifestBytesOnWire + "/" + r8.ManifestBytes);
                srv.Gzip = true;

                // 9) 서명이 틀린 manifest → 거부하고 게임 폴더를 건드리지 않는다 (200 경로·304 경로 모두).
                PatchFixture fx2 = new PatchFixture("mcache_bad");
                // A second key pair unrelated to fx2.PublicKey; anything signed with its secret
                // key must fail verification.
                string publicKey, secretKey;
                PatchCore.KeyGen.Generate(out secretKey, out publicKey);
                Dictionary<string, byte[]> bad1 = new Dictionary<string, byte[]>() { { "Client.exe", Bytes(7, 500) } };
                Dictionary<string, byte[]> bad2 = new Dictionary<string, byte[]>() { { "Client.exe", Bytes(8, 600) }, { "Evil.bin", Bytes(9, 100) } };
                fx2.Publish(10, bad1);
                // Iterates over a copy of fx2's file table while filling the server table.
                foreach (var kv in new Dictionary<string, byte[]>(fx2.Server.Files)) srv.Files[kv.Key] = kv.Value;

                Func<UpdateManager> mk2 = delegate ()
                {
                    UpdateManager u = new UpdateManager();
                    u.RootPath = fx2.Folder.Root; u.ServerPath = srv.Prefix;
                    u.PublicKeyBase64 = fx2.PublicKey; u.RetryDelaysMs = new int[] { 5, 5 };
                    return u;
                };
                UpdateResult rok = mk2().Run();
                Check(rok.Status == UpdateStatus.Success, "(준비) 정상 서명으로 설치", rok.Status + " " + rok.Error);
                Dictionary<string, string> goodSnap = Snap(fx2.Folder.Root);

                // Only the new blobs are copied to the server; the manifest and signature are set
                // by hand below so that they do not match each other.
                fx2.Publish(11, bad2);   // 새 버전: Evil.bin 이 들어 있다
                byte[] goodManifest = fx2.Server.Files["manifest.json"];
                foreach (var kv in fx2.Server.Files)
                    if (kv.Key.StartsWith("blobs/", StringComparison.Ordinal))
                        srv.Files[kv.Key] = kv.Value;
                srv.Files["manifest.json"] = goodManifest;
                // A real manifest paired with a signature from the wrong key: the shape is valid
                // but verification against fx2's public key has to fail.
                srv.Files["manifest.sig"] = Encoding.UTF8.GetBytes(ManifestSigner.Sign(goodManifest, secretKey));
                // 200 경로: 서명이 틀림
                UpdateResult rBad = mk2().Run();
                Check(rBad.Status == UpdateStatus.Failed && rBad.Error.Contains("서명이 올바르지 않습니다")
                      && !File.Exists(fx2.Local("Evil.bin")),
                    "서명이 틀린 manifest (200 경로): 거부, 적용 안 됨", rBad.Status + " " + rBad.Error);
                // The rejected manifest must not reach the cache, or a later 304 could reuse it.
                Check(!FileEquals(fx2.Folder.Combine("patch_manifest.json"), goodManifest),
                    "틀린 manifest 는 캐시에 남지 않음", "캐시에 들어감");
                // 다시 받아도, 서버가 304 를 돌려줘도 틀린 서명은 거부된다.
                srv.Files["manifest.json"] = fx2.Server.Files["manifest.json"];
                UpdateResult rBadAgain = mk2().Run();
                srv.Always304 = true;               // 이후 manifest 요청은 전부 304
                UpdateResult rBad304 = mk2().Run();
                srv.Always304 = false;
                Check(rBadAgain.Status == UpdateStatus.Failed && rBad304.Status == UpdateStatus.Failed
                      && !File.Exists(fx2.Local("Evil.bin")),
                    "서명이 틀린 manifest (304 경로 포함): 거부, 적용 안 됨",
                    rBadAgain.Status + " / " + rBad304.Status + " " + rBad304.Error);
                // 캐시(manifest/sig/etag)를 빼면 게임 폴더는 준비 때와 같다.
                Dictionary<string, string> snapAfter = Snap(fx2.Folder.Root);
                // Snapshot keys are root-relative paths with a leading backslash; the cache files
                // are dropped because failed runs may rewrite them.
                snapAfter.Remove("\\patch_manifest.json");
                snapAfter.Remove("\\patch_manifest.sig");
                snapAfter.Remove("\\patch_manifest.etag");
                // The copy uses a case-insensitive comparer and leaves the snapshot taken before
                // the bad runs untouched.
                Dictionary<string, string> goodSnapNoCache = new Dictionary<string, string>(goodSnap, StringComparer.OrdinalIgnoreCase);
                goodSnapNoCache.Remove("\\patch_manifest.json");
                goodSnapNoCache.Remove("\\patch_manifest.sig");
                goodSnapNoCache.Remove("\\patch_manifest.etag");
                Check(SameSnap(goodSnapNoCache, snapAfter), "거부 뒤 게임 폴더가 그대로", "바뀜");

                // 10) 캐시를 지운 상태에서 깨진 gzip 을 받는다.
                // 전송이 실패하면 파일이 하나도 바뀌지 않는다(적용 전에 실패).
                fx2.Publish(12, bad2);
                foreach (var kv in fx2.Server.Files) srv.Files[kv.Key] = kv.Value;
                foreach (string stale in new string[] { "patch_manifest.json", "patch_manifest.sig", "patch_manifest.etag" })
                    if (File.Exists(fx2.Folder.Combine(stale))) File.Delete(fx2.Folder.Combine(stale));
                // Taken after the cache files are removed, so the comparison below also proves
                // that no cache file was written by the failed run.
                Dictionary<string, string> beforeBroken = Snap(fx2.Folder.Root);
                srv.BrokenGzip = true;
                UpdateResult rBroken = mk2().Run();
                srv.BrokenGzip = false;
                Check(rBroken.Status == UpdateStatus.Failed && SameSnap(beforeBroken, Snap(fx2.Folder.Root)),
                    "깨진 gzip 응답: 실패하고 게임 폴더/캐시 불변",
                    rBroken.Status + " " + rBroken.Error);
                Check(!File.Exists(fx2.Local("Evil.bin")), "깨진 gzip 응답: 새 파일이 적용되지 않음", "적용됨");
            }
        }

        /// <summary>
        /// Runs each listed check through Guarded, in the listed order.
        /// </summary>
        private static void RunPatchNetTests()
        {
            Guarded(PatchDirectHost);
            Guarded(PatchNetLog);
            Guarded(PatchManifestProgress);
            Guarded(PatchOneShotFiles);
            Guarded(PatchSetupAfterPatchRule);
        }

        // 설정 프로그램(ClientSetup)은 파일을 실제로 받거나 지웠을 때만 거친다.
        private static void PatchSetupAfterPatchRule()
        {
            Section("패치 V3: 설정 프로그램(ClientSetup)은 파일을 실제로 받거나 지웠을 때만 거친다");
            // The arguments are the counts of downloaded and deleted files; nothing changed means
            // the setup program is not shown.
            Check(!Ui.LauncherRules.ShouldCheckSetupAfterPatch(0, 0),
                "바뀐 것이 없으면(받음 0, 지움 0) 설정 창을 띄우지 않음 (매 실행마다 뜨던 문제)", "띄움");
            // A single download, deletions alone, or a large mix must each trigger the setup
            // program.
            Check(Ui.LauncherRules.ShouldCheckSetupAfterPatch(1, 0)
                  && Ui.LauncherRules.ShouldCheckSetupAfterPatch(0, 3)
                  && Ui.LauncherRules.ShouldCheckSetupAfterPatch(30056, 2),
                "파일을 받았거나 지웠으면 설정 프로그램을 한 번 거침", "안 거침");
        }

        // 사설 주소의 패치 서버(192.168/172.16-31/10/127/169.254)는 프록시를 쓰지 않는다.
        private static void PatchDirectHost()
        {
            Section("패치 시작: 프록시를 쓰지 않을 주소 판정 (IsDirectHost)");
            foreach (KeyValuePair<string, bool> c in new KeyValuePair<string, bool>[]
            {
                new KeyValuePair<string, bool>("http://192.168.219.124:9878/row/", true),
                new KeyValuePair<string, bool>("http://192.168.0.1/", true),
                new KeyValuePair<string, bool>("http://10.1.2.3/x", true),
                new KeyValuePair<string, bool>("http://172.16.0.1/", true),
                new KeyValuePair<string, bool>("http://172.31.255.254/", true),   // 172.16.0.0/12 의 끝
                new KeyValuePair<string, bool>("http://172.15.0.1/", false),
                new KeyValuePair<string, bool>("http://172.32.0.1/", false),
                new KeyValuePair<string, bool>("http://169.254.10.20/", true),
                new KeyValuePair<string, bool>("http://127.0.0.1:8080/", true),
                new KeyValuePair<string, bool>("http://127.5.6.7/", true),
                new KeyValuePair<string, bool>("http://[::1]:80/", true),
                new KeyValuePair<string, bool>("http://[fe80::1]/", true),
                new KeyValuePair<string, bool>("http://localhost:9878/", true),
                new KeyValuePair<string, bool>("http://192.169.0.1/", false),
                new KeyValuePair<string, bool>("http://11.0.0.1/", false),
                new KeyValuePair<string, bool>("http://8.8.8.8/", false),
                new KeyValuePair<string, bool>("https://patch.game.example/row/", false),  // 공개 서버
                new KeyValuePair<string, bool>("http://[2001:db8::1]/", false),
            })
            {
                bool got = HttpDownloader.IsDirectHost(new Uri(c.Key));
                Check(got == c.Value, "IsDirectHost(" + c.Key + ") = " + c.Value, got.ToString());
            }
            // A null Uri has to give false rather than throw.
            Check(!HttpDownloader.IsDirectHost(null), "IsDirectHost(null) = false", "true");
        }

        // 문제가 저절로 풀린 뒤에도 근거를 파일로 남긴다(temp\launcher_net.log).
        // 기록하다 실패해도 런처는 절대 중단되지 않는다.
        private static void PatchNetLog()
        {
            Section("패치 시작: NetLog (temp\\launcher_net.log)");
            // NetLog.Path is static and shared by the whole process, so it is saved here and
            // restored in finally no matter how the case ends.
            string saved = NetLog.Path;
            try
            {
                string dir = NewDir("netlog");
                // The temp folder does not exist under the new directory, so the first Write must
                // create it.
                NetLog.Path = Path.Combine(dir, "temp", "launcher_net.log");

                NetLog.Write("첫 줄");
                Check(File.Exists(NetLog.Path) && File.ReadAllText(NetLog.Path).Contains("첫 줄"),
                    "폴더가 없어도 만들고 한 줄 기록", "없음");

                // 256KB 를 넘으면 0으로 만들고 새로 시작한다.
                string pad = new string('x', 200);
                // 1800 lines each with 200 padding characters add up to at least 360000 bytes,
                // more than the 262144 of 256KB, so the log has to reset at least once during the
                // loop.
                for (int i = 0; i < 1800; i++) NetLog.Write("채움 " + i + " " + pad);
                long size = new FileInfo(NetLog.Path).Length;
                string body = File.ReadAllText(NetLog.Path);
                // Allowing 1024 bytes over MaxBytes leaves room for the line written at the reset;
                // the last line must remain and the first line must be gone.
                Check(size <= NetLog.MaxBytes + 1024 && body.Contains("채움 1799") && !body.Contains("첫 줄"),
                    "256KB 를 넘으면 지우고 새로 시작 (최근 줄은 남음)", size + " bytes");

                // 경로를 쓸 수 없어도 예외를 던지지 않는다(로그는 보조 기능이다).
                NetLog.Path = Path.Combine(saved == null ? dir : NetLog.Path, "sub", "x.log");
                NetLog.Write("무시");
                // Reaching this line is the test: Write did not throw on the bad path.
                Check(true, "쓸 수 없는 경로에서도 예외를 던지지 않음", "");
            }
            finally
            {
                // Puts back the process-wide log path so that later checks and the launcher log to
                // the original place.
                NetLog.Path = saved;
            }
        }
    }
}
