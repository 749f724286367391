/*
 * Runs one patch pass over a game folder. It fetches a signed manifest, reusing a cached copy
 * through an ETag when allowed, and checks each listed file against the disk and the previous
 * patch state. It then installs whatever is missing or changed, either by pulling a split zip pack
 * or by fetching gzip blobs one at a time. Run drives the fixed order LoadManifest, CompareFiles,
 * CollectDeletes, DecidePack, optionally RunPackPhase, then DownloadAll and Apply, and finally
 * saves patch_state.json. Those steps hand work to each other through instance fields such as
 * _plan, _directInstalled, _directPaths, _temps and _downloadFloor, so they only make sense inside
 * one Run. Loose files are staged by up to four worker threads and moved into place only after
 * every one of them succeeded, while pack entries are written straight to their targets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using PatchCore;

namespace LauncherNet.Patch
{
    /// <summary>
    /// 패치 진행을 지휘한다. 파일을 내려받아 교체만 하고, 프로그램 실행·재연결은 하지 않는다.
    /// </summary>
    public sealed class UpdateManager
    {
        /// <summary>
        /// Name of the manifest on the server; CombineUrl joins it to ServerPath, and its signature
        /// is fetched separately under the next name.
        /// </summary>
        public const string ManifestName = "manifest.json";
        public const string SignatureName = "manifest.sig";
        /// <summary>
        /// Lives under RootPath; Run loads it as the previous state and rewrites it with the new
        /// file list after a successful apply, or earlier as a partial save after pack extraction.
        /// </summary>
        public const string StateFileName = "patch_state.json";
        /// <summary>실행 중인 프로그램이 쓰는 자기 자신의 새 버전. 파일 잠김을 피하기 위해 따로 받아 둔다.</summary>
        public const string LoginNewName = "Login.new";
        /// <summary>
        /// The three cache files sit directly in RootPath; ReadManifestCache only trusts them when
        /// all three exist and the manifest and ETag are non-empty.
        /// </summary>
        public const string CachedManifestName = "patch_manifest.json";
        public const string CachedSignatureName = "patch_manifest.sig";
        /// <summary>
        /// The ETag file is the last one written and the first one deleted, so its presence is what
        /// marks the cache as complete.
        /// </summary>
        public const string CachedEtagName = "patch_manifest.etag";
        /// <summary>
        /// Appended to a target path to name the staged, already-verified file that Apply later
        /// moves over the target.
        /// </summary>
        public const string TempSuffix = ".patchtmp";
        /// <summary>
        /// Appended to a target path for the compressed body that the downloader resumes into
        /// before it is unzipped into the TempSuffix file.
        /// </summary>
        public const string PartSuffix = ".patchtmp.part";
        /// <summary>
        /// Upper bound on worker threads for loose files; DownloadAll starts fewer when fewer files
        /// are queued.
        /// </summary>
        public const int MaxParallelDownloads = 4;
        /// <summary>
        /// Attempts per blob or pack part; with the default delays, six attempts wait at most
        /// 1+2+4+8+15 = 30 seconds between them.
        /// </summary>
        public const int MaxAttempts = 6;
        /// <summary>받은 뒤 제자리에 없을 수 있는 일회성 파일.</summary>
        public static readonly string[] OneShotFiles = new[] { LoginNewName, "lc2.new" };
        // ---- 매니페스트 캐시 ----
        /// <summary>이전 세션의 manifest.json·manifest.sig·ETag 를 재사용해 본문 재전송을 막는다. false 면 항상 새로 받는다.</summary>
        public bool UseManifestCache = true;

        /// <summary>게임 폴더. patch_state.json·매니페스트 캐시가 이 아래에 놓인다.</summary>
        public string RootPath = "";    // 게임 폴더
        /// <summary>
        /// Passed to PlatformTag.Filter in Run so that entries meant for the other bitness are
        /// removed before any comparison.
        /// </summary>
        public bool Is64Os = Environment.Is64BitOperatingSystem;
        /// <summary>
        /// Base address for every request; CombineUrl trims spaces and trailing slashes before
        /// appending a file name.
        /// </summary>
        public string ServerPath = "";
        /// <summary>
        /// Base64 public key handed to ManifestVerifier.Verify; LoadManifest refuses to run when
        /// this is empty.
        /// </summary>
        public string PublicKeyBase64 = "ONEO847zQmr3AhVvrzTrKaBmnKfBs19+9IZY4ZTFBTU4pIQC+cUpMAEaKyd0jX7j3MNK5ZfeHml3WU/L/SMPnw==";
        /// <summary>
        /// Replaceable transfer routine: it writes the URL's body into destFile, continues an
        /// existing file when resume is true, reports (done, total) and polls cancel.
        /// </summary>
        public DownloadHandler Downloader = DefaultDownload;

        /// <summary>
        /// Indexed by attempt number with the last entry repeating: attempt 0 waits 1000 ms,
        /// attempt 7 waits 15000 ms; null or empty means no wait.
        /// </summary>
        public int[] RetryDelaysMs = { 1000, 2000, 4000, 8000, 15000 };
        /// <summary>
        /// Serializes Progress callbacks, which are raised from several download threads at once.
        /// </summary>
        private readonly object _reportLock = new object();
        /// <summary>
        /// Guards _temps, _verifiedTemps and _preVerified, which worker threads and Run's cleanup
        /// both touch.
        /// </summary>
        private readonly object _tempLock = new object();
        /// <summary>
        /// Every temp path registered during a run; Run's finally deletes those not also in
        /// _verifiedTemps.
        /// </summary>
        private readonly List<string> _temps = new List<string>();
        /// <summary>끝까지 받아 크기·해시 검증까지 마친 임시 파일. 그다음에 쓰는 State.Save 가 실패해도
        /// 다음 실행이 받은 내용을 재사용한다.</summary>
        private readonly HashSet<string> _verifiedTemps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Runs once per process before any instance is used, so the connection limit is already
        /// raised when the first worker thread starts.
        /// </summary>
        static UpdateManager()
        {
            // HTTP/1.1 연결은 한 호스트에 기본 2개뿐이라, 병렬 받기를 실제로 살리려면 늘려둔다.
            if (ServicePointManager.DefaultConnectionLimit < 16)
                ServicePointManager.DefaultConnectionLimit = 16;
        }
        /// <summary>
        /// ManifestFetch is assigned here because its default is an instance method, which a field
        /// initializer cannot reference.
        /// </summary>
        public UpdateManager()
        {
            // Tests may overwrite ManifestFetch after construction; LoadManifest always calls
            // through the field.
            ManifestFetch = DefaultFetchManifest;
        }
        /// <summary>
        /// Exact, case-insensitive match of a manifest path against OneShotFiles; a path inside a
        /// folder with the same file name does not match.
        /// </summary>
        public static bool IsOneShotFile(string manifestPath)
        {
            foreach (string n in OneShotFiles)
                if (string.Equals(manifestPath, n, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        /// <summary>매니페스트 ETag 조건부 요청. 테스트에서는 다른 대리자로 바꿀 수 있다.</summary>
        public ManifestFetcher ManifestFetch;
        public Action<long, long> ManifestProgress;
        /// <summary>
        /// Default ManifestFetcher: it forwards to HttpDownloader.FetchManifest and maps byte
        /// progress onto the 0 to PctManifestMid band, e.g. 50 of 200 bytes gives p = 25 and a
        /// total of 0.5%.
        /// </summary>
        private byte[] DefaultFetchManifest(string url, string cachedEtag, out string newEtag, out long bytesOnWire)
        {
            return HttpDownloader.FetchManifest(url, cachedEtag, out newEtag, out bytesOnWire,
                () => Report(UpdateStage.Manifest, 0f, 0f, " Download File = manifest.json"),
                (long done, long total) =>
                {
                    // The handler is copied to a local first so that a concurrent reset to null
                    // cannot cause a call on null.
                    var h = ManifestProgress; if (h != null) h(done, total);
                    // Clamped to 100 in case more bytes arrive than the announced total; an
                    // unknown total (0) reports 0%.
                    float p = total > 0 ? Math.Min(100f, done * 100f / total) : 0f;
                    Report(UpdateStage.Manifest, PctManifestMid * p / 100f, p,
                        string.Format(" {0} / {1} Download File = {2}", done, total, ManifestName));
                });
        }

        /// <summary>
        /// Contract: returns the body, or null when the server answered 304 to the given ETag;
        /// newEtag and bytesOnWire describe this response.
        /// </summary>
        public delegate byte[] ManifestFetcher(string url, string cachedEtag, out string newEtag, out long bytesOnWire);
        /// <summary>
        /// Signature of Downloader; cancel is polled by the transfer and by the retry loops that
        /// wrap it.
        /// </summary>
        public delegate void DownloadHandler(string url, string destFile, bool resume, Action<long, long> progress, Func<bool> cancel);
        /// <summary>서버가 돌려준 매니페스트를 캐시에서 찾았는지(304) — 화면·결과 표시용.</summary>
        public bool ManifestFromCache;
        /// <summary>이번 실행에 실제로 받은 바이트(재사용했으면 0).</summary>
        public long ManifestBytesOnWire;
        /// <summary>매니페스트 크기(바이트) — 화면 표시용.</summary>
        public long ManifestBytes;

        public bool FileCheckMode;  // true: 크기만이 아니라 해시로 비교
        public bool DryRun;         // true: 비교와 결과 집계까지만 하고 받기·교체·상태 저장은 하지 않는다(테스트용)
        /// <summary>
        /// Volatile because worker threads read it in their loops while Terminate sets it from
        /// another thread.
        /// </summary>
        private volatile bool _terminate;
        /// <summary>
        /// A path recorded here survives Run's cleanup, so a later run can find it by size and hash
        /// instead of downloading again.
        /// </summary>
        private void MarkVerified(string temp)
        {
            lock (_tempLock) { _verifiedTemps.Add(temp); }
        }
        /// <summary>
        /// Only raises a flag; work stops at the next ThrowIfTerminated, worker loop check, cancel
        /// poll or 50 ms Sleep slice.
        /// </summary>
        public void Terminate() { _terminate = true; }

        /// <summary>
        /// Thin adapter so the static HttpDownloader.Download fits the DownloadHandler field's
        /// default.
        /// </summary>
        private static void DefaultDownload(string url, string destFile, bool resume, Action<long, long> progress, Func<bool> cancel)
        {
            HttpDownloader.Download(url, destFile, resume, progress, cancel);
        }

        /// <summary>
        /// Percent bands: manifest 0 to 3, compare 3 to PctCompareEnd, download up to 97, and
        /// install plus delete from 97 to 100.
        /// </summary>
        private const float PctManifestMid = 2f;
        private const float PctManifestEnd = 3f;
        private const float PctDownloadEnd = 97f;

        /// <summary>
        /// Invoked under _reportLock, so a slow handler holds up every thread that reports.
        /// </summary>
        public Action<UpdateProgress> Progress;
        /// <summary>
        /// Sum of compressed bytes actually transferred, added with Interlocked from worker
        /// threads; Apply copies it into the result and resets it.
        /// </summary>
        private long _downloadedBytes;
        private volatile bool _abort;   // 내려받기 중 실패해 다른 스레드도 더 받지 않게 한다

        /// <summary>
        /// Runs a whole patch pass and never throws: cancellation maps to Cancelled and any other
        /// exception to Failed with its message.
        /// </summary>
        public UpdateResult Run()
        {
            // Per-run flags and counters are reset here so that the same instance can be reused
            // across runs.
            var result = new UpdateResult { FileCheckMode = FileCheckMode, DryRun = DryRun };
            _terminate = false;
            _abort = false;
            _downloadedBytes = 0;
            // _preVerified is cleared together with _temps because both belong to the previous
            // run's temp bookkeeping.
            lock (_tempLock) { _temps.Clear(); _preVerified.Clear(); }
            // 이전 실행에서 묶음으로 풀어 둔 목록이 남아 있으면 이번 실행에 섞인다.
            _directInstalled.Clear(); _directPaths.Clear();
            try
            {
                // LoadManifest throws for missing settings, bad signature or bad JSON; the general
                // catch below turns that into a Failed result.
                var manifest = LoadManifest();
                // 이 OS 에 맞지 않는 파일은 처음부터 없는 것으로 친다.
                // 비교·삭제·상태 저장 전부 이 목록을 쓰므로 한 곳에서 거르면 된다.
                var platformSkipped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // After this line manifest.Files holds only entries for this OS, and
                // platformSkipped holds the paths that were filtered out.
                manifest.Files = PlatformTag.Filter(manifest.Files, Is64Os, platformSkipped);
                result.PlatformSkippedCount = platformSkipped.Count;

                // 화면 표시용: 이 실행이 어떤 매니페스트를 어떻게 얻었는지 알린다.
                result.ManifestFromCache = ManifestFromCache;
                result.ManifestBytesOnWire = ManifestBytesOnWire;
                result.ManifestBytes = ManifestBytes;

                result.ManifestVersion = manifest.Version;
                result.ManifestFileCount = manifest.Files.Count;

                // The previous state is loaded from the same path the new state is saved to at the
                // end.
                string statePath = Path.Combine(RootPath, StateFileName);
                var previous = PatchState.Load(statePath);
                var newState = new PatchState { Version = manifest.Version };

                // Fills _plan with files to fetch and copies up-to-date entries into newState.
                CompareFiles(manifest, previous, result, newState);
                // 이 OS 에서 받지 않는 파일의 상태는 유지한다 — 다른 OS 에서 갱신하던 설정을 지우지 않는다.
                foreach (string keep in platformSkipped)
                {
                    // The entry is carried over only if the previous state knew the path; an
                    // unknown skipped path simply stays unknown.
                    var prev = previous.TryGet(keep);
                    if (prev != null)
                        newState.Files.Add(new StateFile { Path = prev.Path, Size = prev.Size, MtimeUtcTicks = prev.MtimeUtcTicks, Sha256 = prev.Sha256 });
                }
                // Must run after filtering so that files skipped for this platform are excluded
                // from deletion.
                CollectDeletes(manifest, previous, result, platformSkipped);

                // ---- 내려받기/묶음 방식 결정 ----
                // 받을 양이 임계값 이상이면 묶음 조각을 받아 풀고, 나머지는 낱개로 받는다.
                bool needPack = DecidePack(manifest, result);

                // 비교·갱신 내역만 계산하는 테스트 모드: 서버 파일과 현재 폴더는 건드리지 않는다.
                if (DryRun) { result.Status = UpdateStatus.Success; return result; }

                // The download band starts where comparison ended; RunPackPhase moves this floor
                // upward when it uses part of the band.
                _downloadFloor = PctCompareEnd;
                if (needPack)
                {
                    // Any non-cancel failure inside is swallowed there, and the files it did not
                    // install fall through to DownloadAll below.
                    RunPackPhase(manifest, result);
                    // 묶음에 든 파일은 풀어 넣어 이미 제자리에 놓였다 — 상태 파일에도 넣는다(빠뜨리면 다음엔 전부 다시 받는다).
                    foreach (var s in _directInstalled)
                    {
                        // These entries already carry size, mtime and hash read after extraction,
                        // so the next run can skip rehashing them.
                        newState.Files.Add(s);
                        result.DownloadedCount++;
                        if (string.Equals(s.Path, LoginNewName, StringComparison.OrdinalIgnoreCase))
                            result.LoginUpdated = true;
                    }
                    if (_directInstalled.Count > 0)
                    {
                        // 여기까지의 결과를 먼저 저장한다 — 낱개로 받는 나머지가 실패해도 묶음에 든 파일을 다시 받지 않게 한다.
                        var partial = new PatchState { Version = newState.Version };
                        // Partial state: unchanged files, carried-over platform entries and the
                        // pack-installed files, but not the files still to be fetched loose.
                        partial.Files.AddRange(newState.Files);
                        var pendingDeletes = new HashSet<string>(result.Deletes, StringComparer.OrdinalIgnoreCase);
                        foreach (var prev in previous.Files)
                            if (pendingDeletes.Contains(prev.Path)) partial.Files.Add(prev); // 지울 파일은 아직 지우지 않았으니 그대로 적어 둔다
                        // Overwrites the previous state file, so from here on a failed run falls
                        // back to this list, not the original one.
                        partial.Save(statePath);
                    }
                }
                // Skips files in _directPaths; returns only after every queued file is staged or
                // an exception has been rethrown.
                var staged = DownloadAll(result);
                // Moves staged temps over their targets, then deletes the removed files, adding
                // each installed file to newState.
                Apply(staged, result, newState);
                // Reached only if Apply finished; if Apply throws, the earlier state file
                // (previous or partial) stays on disk.
                newState.Save(statePath);
                // Only on success; after a failure the parts remain so that FetchPart can reuse
                // them by size and hash.
                DeletePackDir();      // 묶음 조각은 남겨 두지 않는다

                Report(UpdateStage.Done, 100f, 100f, "Done");
                result.Status = UpdateStatus.Success;
            }
            catch (OperationCanceledException)
            {
                // Thrown by ThrowIfTerminated, Sleep or a worker-side cancel, and rethrown by
                // DownloadAll and PackPhaseCore after joining.
                result.Status = UpdateStatus.Cancelled;
                result.Error = "취소되었습니다.";
            }
            catch (Exception ex)
            {
                // Only the message is kept; the exception object and stack trace are not stored in
                // the result.
                result.Status = UpdateStatus.Failed;
                result.Error = ex.Message;
            }
            finally
            {
                // Paths are copied under the lock and deleted after it is released, so file I/O
                // never runs while holding _tempLock.
                string[] toDelete;
                lock (_tempLock)
                {
                    // 검증해 둔 파일은 남겨 둔다 — 다음 실행이 그대로 재사용한다.
                    var keep = new List<string>();
                    // Temps without a verified mark, such as half-written or failed ones, are the
                    // only ones removed.
                    foreach (string path in _temps) if (!_verifiedTemps.Contains(path)) keep.Add(path);
                    toDelete = keep.ToArray();
                    _temps.Clear();
                    // Verified marks are cleared after use, so the next run must check a reused
                    // temp again with a hash.
                    _verifiedTemps.Clear();
                    _preVerified.Clear();
                }
                foreach (string path in toDelete) TryDelete(path);
            }
            return result;
        }

        /// <summary>중지 요청을 받았는지.</summary>
        private bool IsTerminated() { return _terminate; }

        /// <summary>
        /// Cancellation point for the main thread; worker threads check _terminate directly through
        /// their cancel callbacks.
        /// </summary>
        private void ThrowIfTerminated()
        {
            if (_terminate)
                throw new OperationCanceledException();
        }

        /// <summary>
        /// Hash mode gives comparison 47 percentage points instead of 5, because every file goes
        /// through HashUtil.
        /// </summary>
        private float PctCompareEnd { get { return FileCheckMode ? 50f : 8f; } }

        /// <summary>
        /// Builds one UpdateProgress per call; nothing is reported when no handler is attached.
        /// </summary>
        private void Report(UpdateStage stage, float total, float file, string status)
        {
            var handler = Progress;
            if (handler == null) return;
            var p = new UpdateProgress { Stage = stage, TotalPercent = total, FilePercent = file, Status = status };
            lock (_reportLock) { handler(p); }
        }

        /// <summary>
        /// Registers the path for Run's final cleanup; it is called before the file is created, so
        /// failed writes are covered too.
        /// </summary>
        private void TrackTemp(string path)
        {
            lock (_tempLock) _temps.Add(path);
        }

        // ---------------- 1단계: 매니페스트 ----------------

        /// <summary>서버 주소와 파일 이름을 슬래시 하나로 잇는다.</summary>
        public static string CombineUrl(string serverPath, string fileName)
        {
            return (serverPath ?? "").Trim().TrimEnd('/') + "/" + fileName;
        }

        /// <summary>
        /// 서버에서 manifest.json 과 서명을 받아 검증한 뒤 해석한다. 캐시가 있으면 ETag 조건부 요청을 쓴다.
        /// </summary>
        public Manifest LoadManifest()
        {
            // These checks run before any network access, so a bad configuration fails without
            // touching the cache.
            if (string.IsNullOrEmpty(ServerPath))
                throw new InvalidOperationException("패치 주소가 비어 있습니다.");
            if (!Directory.Exists(RootPath))
                throw new DirectoryNotFoundException("게임 폴더가 없습니다: " + RootPath);
            if (string.IsNullOrEmpty(PublicKeyBase64))
                throw new InvalidOperationException("공개키가 설정되지 않았습니다. 패치를 진행할 수 없습니다.");

            // Status only; the total percent stays at 0 until the manifest body arrives.
            Report(UpdateStage.Manifest, 0f, 0f, "Get Patchinfo");

            // Reset first so that a failed call never leaves the previous run's cache flags
            // behind.
            ManifestFromCache = false;
            ManifestBytesOnWire = 0;
            ManifestBytes = 0;

            // 받은 내용이 서명 검증에 실패하면 한 번만 캐시를 버리고 처음부터(캐시 없이) 다시 받는다.
            byte[] cachedManifest = null; string cachedEtag = null;
            // A missing, empty or unreadable cache leaves both values null, which makes the first
            // attempt unconditional.
            if (UseManifestCache) ReadManifestCache(out cachedManifest, out cachedEtag);

            byte[] body = null, sigBytes = null; string sig = null;
            string newEtag = "";
            bool verified = false;
            // At most two passes: the first may use the cached ETag, and the second runs only
            // after a cached copy failed verification, without an ETag.
            for (int attempt = 0; attempt < 2 && !verified; attempt++)
            {
                // The second pass never uses the cache, because cachedManifest has been cleared
                // before it starts.
                bool useCache = attempt == 0 && cachedManifest != null;
                newEtag = "";
                long wire;
                // Passing null for the ETag asks for an unconditional response, so a null body on
                // such a request is treated as a protocol error.
                byte[] fresh = FetchManifestBytes(useCache ? cachedEtag : null, out newEtag, out wire);
                if (fresh == null)
                {
                    // 조건 없는 요청에 서버가 304를 준 경우 — 쓸 본문이 없다.
                    if (!useCache) throw new InvalidDataException("서버가 조건 없는 요청에 304 를 보냈습니다.");
                    // On 304 the cached bytes become the body and nothing counts as transferred.
                    body = cachedManifest; ManifestFromCache = true; ManifestBytesOnWire = 0;
                }
                else { body = fresh; ManifestFromCache = false; ManifestBytesOnWire = wire; }

                // The body length is recorded before verification, so a rejected manifest still
                // reports its size.
                ManifestBytes = body.Length;

                // The signature is always fetched fresh, even when the manifest came from cache,
                // so a changed key or signature is noticed.
                sigBytes = FetchSmallFile(SignatureName, PctManifestMid);
                // Decoded as UTF-8 and trimmed, so a trailing newline in the signature file does
                // not affect verification.
                sig = Encoding.UTF8.GetString(sigBytes).Trim();
                // Routes the verifier's log lines into the same NetLog used for the pack decision
                // messages.
                ManifestVerifier.Log = NetLog.Write;
                // Verifies the raw bytes exactly as received or cached, before any parsing takes
                // place.
                verified = ManifestVerifier.Verify(body, sig, PublicKeyBase64);
                if (!verified && !ManifestFromCache) break; // 막 받은 파일이 틀린 것 — 재시도해도 같다
                if (!verified) { DeleteManifestCache(); cachedManifest = null; cachedEtag = null; } // 캐시만 틀렸다 — 버리고 다시 받는다
            }
            // Also reached when the second, uncached pass fails, so a bad signature is never
            // accepted.
            if (!verified)
                throw new InvalidDataException("패치 목록의 서명이 올바르지 않습니다.");

            Manifest parsed;
            // Only InvalidDataException is wrapped with context; other parse exceptions pass
            // through as they are.
            try { parsed = ManifestJson.Parse(body); }
            catch (InvalidDataException ex) { throw new InvalidDataException("패치 목록을 읽을 수 없습니다: " + ex.Message, ex); }
            // 버전은 PatchState.Version(int)에 담는다 — 범위를 벗어나면 조용히 잘리므로 여기서 막는다.
            if (parsed.Version < 0 || parsed.Version > int.MaxValue)
                throw new InvalidDataException(string.Format("패치 목록의 버전 값이 올바르지 않습니다: {0}", parsed.Version));

            // The cache is written only for a freshly received body with an ETag; a dry run never
            // writes it.
            if (UseManifestCache && !DryRun && !ManifestFromCache && !string.IsNullOrEmpty(newEtag))
                WriteManifestCache(body, sigBytes, newEtag);
            else if (UseManifestCache && !DryRun && ManifestFromCache)
            {
                // A 304 reused the cached body but the signature was fetched again; if it differs
                // byte for byte, the cached copy is replaced.
                try
                {
                    var cachedSig = File.ReadAllBytes(CachePath(CachedSignatureName));
                    bool same = cachedSig.Length == sigBytes.Length;
                    // Manual byte comparison; the loop stops at the first difference and does
                    // nothing when the lengths already differ.
                    for (int i = 0; same && i < cachedSig.Length; i++) same = cachedSig[i] == sigBytes[i];
                    if (!same) AtomicWrite(CachePath(CachedSignatureName), sigBytes);
                }
                catch (Exception) { /* 캐시 갱신 실패는 넘어간다 */ }
            }
            // Marks the manifest band as finished at 3% before comparison begins.
            Report(UpdateStage.Manifest, PctManifestEnd, 100f, "Get Patchinfo");

            return parsed;
        }

        /// <summary>캐시한 ETag 로 조건부 요청을 한다. 304 면 null 을 돌려준다.</summary>
        private byte[] FetchManifestBytes(string cachedEtag, out string newEtag, out long wire)
        {
            // The host:port text is used only for the status line; an unparsable URL is shown in
            // full instead.
            string url = CombineUrl(ServerPath, ManifestName);
            string host = url;
            try { var u = new Uri(url); host = u.Host + ":" + u.Port.ToString(CultureInfo.InvariantCulture); }
            catch (UriFormatException) { }
            Report(UpdateStage.Manifest, 0f, 0f, "Connecting to " + host);

            // Goes through the replaceable delegate, so tests can simulate 304s and failures.
            byte[] body = ManifestFetch(url, cachedEtag, out newEtag, out wire);

            ThrowIfTerminated();   // 중지하면 304(null)를 받아도 여기서 끝낸다 — 캐시로 넘어가지 않는다

            // Either way the manifest sub-band reaches PctManifestMid (2%) before the signature
            // download starts.
            if (body == null) Report(UpdateStage.Manifest, PctManifestMid, 100f, " manifest.json: not modified");
            else Report(UpdateStage.Manifest, PctManifestMid, 100f, " Download File = manifest.json");
            return body;
        }

        // ---------------- 매니페스트 캐시 파일 ----------------

        private string CachePath(string name) { return Path.Combine(RootPath, name); }

        /// <summary>캐시한 매니페스트·ETag. 정상이 아니면 null(과 null ETag).</summary>
        private void ReadManifestCache(out byte[] manifest, out string etag)
        {
            // Outputs are set to null first so that every early return and the catch report "no
            // cache".
            manifest = null; etag = null;
            try
            {
                string mPath = CachePath(CachedManifestName);
                string sPath = CachePath(CachedSignatureName);
                string ePath = CachePath(CachedEtagName);
                // All three files must exist, although only the manifest and ETag are read here;
                // the signature is compared later in LoadManifest.
                if (!File.Exists(mPath) || !File.Exists(sPath) || !File.Exists(ePath)) return;
                string e = File.ReadAllText(ePath, Encoding.UTF8).Trim();
                byte[] m = File.ReadAllBytes(mPath);
                // An empty ETag or an empty manifest makes the whole cache count as absent.
                if (e.Length == 0 || m.Length == 0) return;
                manifest = m; etag = e;
            }
            catch (Exception) { manifest = null; etag = null; }
        }

        /// <summary>
        /// The ETag goes first, so an interrupted delete still leaves a cache that
        /// ReadManifestCache ignores.
        /// </summary>
        private void DeleteManifestCache()
        {
            TryDelete(CachePath(CachedEtagName));
            TryDelete(CachePath(CachedManifestName));
            TryDelete(CachePath(CachedSignatureName));
        }

        /// <summary>매니페스트·서명·ETag 를 게임 폴더에 쓴다. ETag 를 맨 뒤에 써서 일부만 쓰인 캐시가 쓰이지 않게 한다.</summary>
        private void WriteManifestCache(byte[] manifest, byte[] sig, string etag)
        {
            try
            {
                // Removing the old ETag first means that a failure midway leaves no ETag, so the
                // half-written cache is never read.
                TryDelete(CachePath(CachedEtagName));
                AtomicWrite(CachePath(CachedManifestName), manifest);
                AtomicWrite(CachePath(CachedSignatureName), sig);
                // Written last: only once this write succeeds does the cache count as complete.
                AtomicWrite(CachePath(CachedEtagName), Encoding.UTF8.GetBytes(etag)); // 셋 다 갖춰진 뒤에
            }
            catch (Exception) { DeleteManifestCache(); } // 일부만 쓰인 채 남지 않게 지운다
        }

        /// <summary>임시 파일에 다 쓴 뒤 바꿔 넣는다.</summary>
        private static void AtomicWrite(string path, byte[] data)
        {
            // The data is fully written to a sibling ".tmp" file first, then the old file is
            // deleted and the temp is renamed into its place.
            string tmp = path + ".tmp";
            // Attributes such as read-only are cleared first, since they can make the write or the
            // delete fail.
            ClearBlockingAttributes(tmp);
            File.WriteAllBytes(tmp, data);
            ClearBlockingAttributes(path);
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        /// <summary>
        /// Downloads a small file without resume into RootPath/name.patchtmp, returns its bytes and
        /// deletes the temp in every case.
        /// </summary>
        private byte[] FetchSmallFile(string name, float basePercent)
        {
            string tmp = Path.Combine(RootPath, name + TempSuffix);
            // Tracked as well, so Run's cleanup would also catch it if the local finally could not
            // delete it.
            TrackTemp(tmp);
            ClearBlockingAttributes(tmp);
            try
            {
                // Progress keeps the total percent fixed at basePercent and only moves the
                // per-file percent.
                Downloader(CombineUrl(ServerPath, name), tmp, false, (done, total) =>
                {
                    float filePct = total > 0 ? done * 100f / total : 0f;
                    Report(UpdateStage.Manifest, basePercent, filePct,
                        string.Format(" {0} / {1} Download File = {2}", done, total, name));
                }, IsTerminated);
                // A cancel seen only by the downloader still surfaces here as an exception instead
                // of returning partial bytes.
                ThrowIfTerminated();
                return File.ReadAllBytes(tmp);
            }
            finally { TryDelete(tmp); }
        }

        // ---------------- 2단계: 비교 ----------------

        /// <summary>패치 목록 경로의 슬래시를 백슬래시로 바꿔 보인다.</summary>
        internal static string DisplayPath(string manifestPath)
        {
            // Display only; a null path becomes an empty string.
            return (manifestPath ?? "").Replace('/', '\\');
        }

        /// <summary>
        /// Filled by CompareFiles, then read by DecidePack, PackPhaseCore and DownloadAll; cleared
        /// at the start of each comparison.
        /// </summary>
        private readonly List<ToFetch> _plan = new List<ToFetch>();

        /// <summary>
        /// Splits the manifest into up-to-date files, which are recorded in newState, and files to
        /// fetch, which go into _plan and result.Downloads.
        /// </summary>
        private void CompareFiles(Manifest manifest, PatchState previous, UpdateResult result, PatchState newState)
        {
            _plan.Clear();
            int total = manifest.Files.Count;

            // 파일마다 보고하지 않고 100ms 마다 보고한다.
            var sw = Stopwatch.StartNew();
            // Starting at -1000 together with the i == 0 test makes the first file report at once.
            long lastMs = -1000;
            for (int i = 0; i < total; i++)
            {
                ThrowIfTerminated();
                var m = manifest.Files[i];
                if (sw.ElapsedMilliseconds - lastMs >= 100 || i == 0)   // 최초 1회는 즉시
                {
                    lastMs = sw.ElapsedMilliseconds;
                    // Example with FileCheckMode off, 200 files, i = 100: 3 + 5 * 100 / 200 = 5.5%
                    // total, 50% file.
                    Report(UpdateStage.Compare, PctManifestEnd + (PctCompareEnd - PctManifestEnd) * i / total,
                        (float)i * 100 / total,
                        string.Format("({0}/{1}) {2}", i, total, DisplayPath(m.Path)));
                }

                // ToLocalPath returns null for a path that leaves RootPath; one such entry fails
                // the whole run before anything is downloaded.
                string target = PathRules.ToLocalPath(RootPath, m.Path);
                if (target == null)
                    throw new InvalidDataException("패치 목록에 게임 폴더를 벗어나는 파일 이름이 있습니다: '" + m.Path + "'");

                // Returns a state entry to keep, or null when the file must be fetched.
                StateFile kept = IsUpToDate(m, target, previous);
                if (kept != null)
                {
                    newState.Files.Add(kept);
                    result.UnchangedCount++;
                }
                else
                {
                    // Queued files count their compressed size (CSize) toward the download total,
                    // not their unpacked size.
                    _plan.Add(new ToFetch { File = m, Target = target });
                    result.Downloads.Add(m);
                    result.DownloadTotalBytes += m.CSize;
                }
            }
            Report(UpdateStage.Compare, PctCompareEnd, 100f, total > 0 ? string.Format("({0}/{1}) Comparing", total, total) : "Comparing");
        }

        /// <summary>
        /// Size first, then a hash that is either reused from the previous state or computed; any
        /// I/O or access error means "fetch again".
        /// </summary>
        private StateFile IsUpToDate(ManifestFile m, string target, PatchState previous)
        {
            try
            {
                // 일회성 파일은 받은 뒤 다른 이름으로 옮겨져 없을 수 있다 — 이전 상태의 해시가 같으면 최신으로 본다.
                if (!File.Exists(target) && IsOneShotFile(m.Path))
                {
                    // A missing one-shot file counts as current if the previous state recorded the
                    // same hash; the hash comparison here ignores letter case.
                    var prev = previous.TryGet(m.Path);
                    if (prev != null && string.Equals(prev.Sha256, m.Sha256, StringComparison.OrdinalIgnoreCase))
                        return new StateFile { Path = prev.Path, Size = prev.Size, MtimeUtcTicks = prev.MtimeUtcTicks, Sha256 = prev.Sha256 };
                }

                var fi = new FileInfo(target);
                // Cheap rejection: a missing file or a size mismatch never gets hashed.
                if (!fi.Exists || fi.Length != m.Size) return null;

                long mtime = fi.LastWriteTimeUtc.Ticks;
                string sha = null;
                // Outside hash mode, the stored hash is trusted when size and write time both
                // match what was recorded, e.g. 1024 bytes at the same ticks.
                if (!FileCheckMode)
                {
                    var prev = previous.TryGet(m.Path);
                    if (prev != null && prev.Size == fi.Length && prev.MtimeUtcTicks == mtime && PathRules.IsSha256Hex(prev.Sha256))
                        sha = prev.Sha256;
                }
                // Hash mode, or any change in size or mtime, forces a full read of the file.
                if (sha == null) sha = HashUtil.Sha256HexOfFile(target);

                // Case-sensitive comparison, so a hex string in the other letter case counts as
                // changed.
                if (!string.Equals(sha, m.Sha256, StringComparison.Ordinal)) return null;

                // Records the current mtime so that the next run can take the fast path above.
                return new StateFile { Path = m.Path, Size = fi.Length, MtimeUtcTicks = mtime, Sha256 = sha };
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        /// <summary>
        /// Only paths recorded in the previous state can be deleted; files the patcher never
        /// installed are not touched.
        /// </summary>
        private static void CollectDeletes(Manifest manifest, PatchState previous, UpdateResult result, ISet<string> skippedByPlatform)
        {
            var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in manifest.Files) keep.Add(f.Path);
            if (skippedByPlatform != null)
                foreach (string p in skippedByPlatform) keep.Add(p); // 이 OS 에서 받지 않는 파일은 지우지 않는다
            foreach (var prev in previous.Files)
                if (!keep.Contains(prev.Path)) result.Deletes.Add(prev.Path);
        }

        /// <summary>
        /// A manifest entry paired with its resolved local path.
        /// </summary>
        private sealed class ToFetch { public ManifestFile File; public string Target; }
        /// <summary>
        /// A staged file ready for Apply: the entry, its final path and its verified temp.
        /// </summary>
        private sealed class DownloadedFile { public ManifestFile File; public string Target; public string Temp; }

        // ---------------- 3단계: 내려받기 ----------------

        // 여러 파일을 병렬로 임시 파일에 받고, 전부 받은 뒤 Apply 에서 순서대로 교체한다.

        private readonly HashSet<string> _preVerified = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Stages every planned file that is not already in place into a verified temp, reusing
        /// good temps from earlier runs and downloading the rest in parallel.
        /// </summary>
        private List<DownloadedFile> DownloadAll(UpdateResult result)
        {
            var staged = new List<DownloadedFile>();
            var queue = new List<ToFetch>();

            // 앞선 실행이 끝까지 받아 검증해 둔 임시 파일은 다시 받지 않는다.
            foreach (var item in _plan)
            {
                // 묶음에서 이미 풀어 넣은 파일은 다시 받지 않는다.
                if (_directPaths.Contains(item.File.Path)) continue;

                // The temp sits next to its target, so Apply's move stays within the same folder.
                string temp = item.Target + TempSuffix;
                TrackTemp(temp);

                // Zero-byte files are written locally and never requested from the server.
                if (item.File.Size == 0)
                {
                    ClearBlockingAttributes(temp);
                    Directory.CreateDirectory(Path.GetDirectoryName(temp));
                    File.WriteAllBytes(temp, new byte[0]);
                    // 크기 0이어도 해시를 확인한다.
                    if (!string.Equals(HashUtil.Sha256HexOfFile(temp), item.File.Sha256, StringComparison.Ordinal))
                        throw new InvalidDataException("받은 내용이 패치 목록과 다릅니다: " + item.File.Path + " (빈 파일 해시 불일치)");
                    staged.Add(new DownloadedFile { File = item.File, Target = item.Target, Temp = temp });
                    MarkVerified(temp);
                    continue;
                }

                // A temp left by an earlier run is reused only if it still matches; otherwise it
                // is deleted and the file is queued.
                if (File.Exists(temp))
                {
                    bool reuse = false;
                    bool verified;
                    // Temps listed in _preVerified are checked by size only; all others need size
                    // and hash.
                    lock (_tempLock) { verified = _preVerified.Contains(temp); }
                    try
                    {
                        // 이미 검증한 파일은 크기만, 그 밖의 파일은 해시까지 확인한다.
                        reuse = verified
                            ? new FileInfo(temp).Length == item.File.Size
                            : new FileInfo(temp).Length == item.File.Size
                              && string.Equals(HashUtil.Sha256HexOfFile(temp), item.File.Sha256, StringComparison.Ordinal);
                    }
                    catch (IOException) { reuse = false; }
                    catch (UnauthorizedAccessException) { reuse = false; }
                    if (reuse)
                    {
                        staged.Add(new DownloadedFile { File = item.File, Target = item.Target, Temp = temp });
                        MarkVerified(temp);
                        // Only reuses that needed a full hash check count in ReusedCount.
                        if (!verified) result.ReusedCount++;
                        continue;
                    }
                    // A mismatching or unreadable leftover is removed, so the fresh download does
                    // not mix with it.
                    TryDelete(temp);
                }
                queue.Add(item);
            }

            // ---- 파일을 병렬로 내려받는다 ----

            int count = queue.Count;
            // The byte total counts only queued files, so reused and zero-size files do not
            // inflate it.
            long totalBytes = 0;
            foreach (var q in queue) totalBytes += q.File.CSize;
            // The first report sits at _downloadFloor, which is higher after a pack phase.
            if (count > 0) Report(UpdateStage.Download, _downloadFloor, 0f, string.Format("(0/{0}) Downloading", count));

            // 전역 진행률은 여러 스레드가 받은 바이트를 합쳐 계산한다.
            var itemDone = new long[count];
            // overall is the sum of itemDone; both change only under progressLock.
            long overall = 0;
            int finished = 0;
            var progressLock = new object();
            var stagedLock = new object();
            // Turns a per-file absolute count into a delta: if item i reports 300 and then 500,
            // overall grows by 200.
            Action<int, long, long> onProgress = (i, done, total) =>
            {
                float filePct;
                float totalPct;
                int f;
                lock (progressLock)
                {
                    overall += done - itemDone[i];
                    itemDone[i] = done;
                    filePct = total > 0 ? Math.Min(100f, done * 100f / total) : 0f;
                    // Computed under the lock, so overall, finished and the percent form one
                    // consistent snapshot.
                    totalPct = DownloadPercent(overall, totalBytes, finished, count, _downloadFloor);
                    f = finished;
                }
                Report(UpdateStage.Download, totalPct, filePct,
                    string.Format("({0}/{1}) {2}", f, count, DisplayPath(queue[i].File.Path)));
            };

            // 스레드 하나가 받다 잘못되면 나머지도 받지 않도록 플래그를 둔다.
            int next = -1;
            // The first failure wins; it is guarded by stagedLock, and later failures are dropped.
            Exception firstError = null;
            _abort = false;

            // Each worker claims indices until the queue is empty, another worker failed, or
            // Terminate was called.
            ThreadStart worker = () =>
            {
                while (true)
                {
                    if (_abort || _terminate) return;
                    // next starts at -1, so the increments hand out 0, 1, 2 and so on, each index
                    // exactly once across threads.
                    int i = Interlocked.Increment(ref next);
                    if (i >= count) return;
                    var item = queue[i];
                    try
                    {
                        string temp = item.Target + TempSuffix;
                        // The cancel callback includes _abort, so one worker's failure also stops
                        // transfers already running in the others.
                        DownloadOne(item, temp, (done, total) => onProgress(i, done, total), delegate { return _abort || _terminate; }, result);
                        MarkVerified(temp);
                        lock (stagedLock) { staged.Add(new DownloadedFile { File = item.File, Target = item.Target, Temp = temp }); }
                        // Tops up overall to the full CSize, so the total percent is correct even
                        // if the downloader reported fewer bytes.
                        lock (progressLock) { finished++; overall += item.File.CSize - itemDone[i]; itemDone[i] = item.File.CSize; }
                        onProgress(i, item.File.CSize, item.File.CSize);
                    }
                    catch (OperationCanceledException) { return; }
                    catch (Exception ex)
                    {
                        lock (stagedLock) { if (firstError == null) firstError = ex; }
                        // Set after recording the error, so the other workers stop at their next
                        // check or cancel poll.
                        _abort = true;
                        return;
                    }
                }
            };

            // No threads start when nothing is queued, and the joins below then return at once.
            int workers = Math.Min(MaxParallelDownloads, count);
            var threads = new List<Thread>();
            for (int t = 0; t < workers; t++)
            {
                var th = new Thread(worker) { IsBackground = true, Name = "PatchDownload" + t };
                threads.Add(th);
                th.Start();
            }
            foreach (var th in threads) th.Join();

            // Cancellation takes priority over any error recorded at the same time.
            if (_terminate) throw new OperationCanceledException();
            // ExceptionDispatchInfo rethrows the worker's exception with its original stack trace.
            if (firstError != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(firstError).Throw();

            result.BlobFilesDownloaded = count;
            Report(UpdateStage.Download, PctDownloadEnd, 100f,
                count > 0 ? string.Format("({0}/{1}) Downloaded", count, count) : "Nothing to download");
            return staged;
        }

        /// <summary>전역 진행률(받은 바이트, 없으면 끝난 파일 수 기준).</summary>
        private static float DownloadPercent(long overall, long totalBytes, int finished, int count, float from)
        {
            // Byte-based fraction when sizes are known, otherwise finished/count, and 1.0 when
            // nothing is queued.
            double frac;
            if (totalBytes > 0) frac = (double)overall / totalBytes;
            else frac = count > 0 ? (double)finished / count : 1.0;
            if (frac < 0) frac = 0; if (frac > 1) frac = 1;
            // Example: from 8, 250 of 1000 bytes: 8 + 89 * 0.25 = 30.25%.
            return (float)(from + (PctDownloadEnd - from) * frac);
        }

        /// <summary>
        /// Fetches one gzip blob addressed by its hash, unpacks it into temp and verifies size and
        /// hash, retrying up to MaxAttempts times.
        /// </summary>
        private void DownloadOne(ToFetch item, string temp, Action<long, long> progress, Func<bool> cancel, UpdateResult result)
        {
            // 압축된 본문은 .part 에 이어받고, 풀어서 크기·해시를 확인한 내용만 임시 파일로 둔다.
            string download = item.Target + PartSuffix;
            // The blob URL is derived from the content hash, not from the file's path in the
            // manifest.
            string url = CombineUrl(ServerPath, PathRules.BlobRelativePath(item.File.Sha256));

            ClearBlockingAttributes(temp);
            Directory.CreateDirectory(Path.GetDirectoryName(temp));

            Exception last = null;
            for (int attempt = 0; attempt < MaxAttempts; attempt++)
            {
                if (cancel()) throw new OperationCanceledException();
                bool badData = false;
                try
                {
                    // Resume is on, so a .part file left by an earlier attempt or run is continued
                    // rather than restarted.
                    Downloader(url, download, true, progress, cancel);
                    if (cancel()) throw new OperationCanceledException();

                    long actualSize;
                    string fileSha;
                    try
                    {
                        using (var incoming = new FileStream(download, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            // Decompression and hashing happen in one pass; only the unpacked
                            // output goes into temp.
                            GzipUtil.GunzipToFileWithHash(incoming, temp, out fileSha, out actualSize);
                        }
                    }
                    catch (InvalidDataException gz)
                    {
                        // Marks the data as bad so the catch below discards the .part file and the
                        // next attempt starts from zero.
                        badData = true;
                        throw new InvalidDataException("받은 파일이 올바른 gzip 이 아닙니다: " + item.File.Path + " (" + gz.Message + ")", gz);
                    }
                    // Both the unpacked size and the SHA-256 must match the manifest; the hash
                    // check is case-sensitive.
                    if (actualSize != item.File.Size || !string.Equals(fileSha, item.File.Sha256, StringComparison.Ordinal))
                    {
                        badData = true;
                        throw new InvalidDataException(string.Format(
                            "받은 내용이 패치 목록과 다릅니다: {0} (size {1} / {2})",
                            item.File.Path, actualSize, item.File.Size));
                    }

                    // The .part length is the compressed byte count added to DownloadedBytes; an
                    // I/O error here counts it as 0.
                    long count = 0;
                    try { count = new FileInfo(download).Length; } catch (IOException) { }
                    TryDelete(download);   // 끝까지 받았으니 이어받을 조각을 남기지 않는다
                    Interlocked.Add(ref _downloadedBytes, count);
                    return;
                }
                catch (OperationCanceledException)
                {
                    // The unpacked temp is removed on cancel, while .part stays for a later
                    // resume.
                    TryDelete(temp);
                    throw;
                }
                catch (Exception ex)
                {
                    last = ex;
                    TryDelete(temp);
                    // 내용이 틀린 조각은 이어받지 않고 처음부터 다시 받는다.
                    if (badData || ex is InvalidDataException) TryDelete(download);
                }
                // No wait after the final attempt; the loop ends and rethrows the last error.
                if (attempt + 1 < MaxAttempts)
                    Sleep(RetryDelay(attempt), cancel);
            }
            if (last is InvalidDataException) TryDelete(download);
            // last is always set once all attempts failed; the fallback message covers the case
            // that it is not.
            throw last ?? new InvalidDataException("알 수 없는 오류: " + item.File.Path);
        }

        /// <summary>
        /// Clamps the attempt number to the last delay, e.g. with five entries attempt 9 uses index
        /// 4.
        /// </summary>
        private int RetryDelay(int attempt)
        {
            var delays = RetryDelaysMs;
            if (delays == null || delays.Length == 0) return 0;
            return delays[Math.Min(attempt, delays.Length - 1)];
        }

        /// <summary>
        /// Sleeps in slices of at most 50 ms and polls cancel between them; 1000 ms gives 20
        /// checks.
        /// </summary>
        private static void Sleep(int ms, Func<bool> cancel)
        {
            int waited = 0;
            while (waited < ms)
            {
                if (cancel()) throw new OperationCanceledException();
                int slice = Math.Min(50, ms - waited);
                Thread.Sleep(slice);
                waited += slice;
            }
        }

        // ---------------- 4단계: 교체 ----------------

        private void Apply(List<DownloadedFile> staged, UpdateResult result, PatchState newState)
        {
            // Taken before the reset so the result reflects the download phase that just finished.
            result.DownloadedBytes = Interlocked.Read(ref _downloadedBytes);
            _downloadedBytes = 0;   // 재사용하는 경우 누적을 비운다
            // Sorting gives a stable install order and progress text regardless of which thread
            // finished first.
            staged.Sort((a, b) => string.Compare(a.File.Path, b.File.Path, StringComparison.OrdinalIgnoreCase));

            // Installs and deletes share one counter for the 97 to 100% band.
            int total = staged.Count + result.Deletes.Count;
            int done = 0;

            foreach (var s in staged)
            {
                ThrowIfTerminated();

                done++;
                // Example with 4 steps, step 1: 97 + 3 * 1 / 4 = 97.75%.
                Report(UpdateStage.Extract, PctDownloadEnd + 3f * done / Math.Max(1, total), 100f,
                    string.Format("({0}/{1}) Installing {2}", done, total, s.File.Path));

                ClearBlockingAttributes(s.Target);
                Directory.CreateDirectory(Path.GetDirectoryName(s.Target));
                // The old target is deleted before the move, because File.Move fails when the
                // destination exists.
                if (File.Exists(s.Target)) File.Delete(s.Target);
                File.Move(s.Temp, s.Target);

                // Size and write time are read from the moved file, so the next comparison can
                // trust the stored hash.
                var fi = new FileInfo(s.Target);
                newState.Files.Add(new StateFile
                {
                    Path = s.File.Path,
                    Size = fi.Length,
                    MtimeUtcTicks = fi.LastWriteTimeUtc.Ticks,
                    Sha256 = s.File.Sha256,
                });
                result.DownloadedCount++;

                // Flags an update of the self-replacement file so the caller can act on it.
                if (string.Equals(s.File.Path, LoginNewName, StringComparison.OrdinalIgnoreCase))
                    result.LoginUpdated = true;
            }

            foreach (var path in result.Deletes)
            {
                ThrowIfTerminated();

                done++;
                Report(UpdateStage.Extract, PctDownloadEnd + 3f * done / Math.Max(1, total), 100f,
                    string.Format("({0}/{1}) Deleting {2}", done, total, path));

                // A delete path outside RootPath resolves to null and is skipped without error.
                string local = PathRules.ToLocalPath(RootPath, path);
                if (local != null && File.Exists(local))
                {
                    ClearBlockingAttributes(local);
                    File.Delete(local);
                    result.DeletedCount++;
                    // Only runs after an actual delete, so folders are pruned only where a file
                    // was removed.
                    RemoveEmptyParents(local);
                }
            }

            // The new state is written in path order, whatever order the entries were added in.
            newState.Files.Sort((a, b) => string.Compare(a.Path, b.Path, StringComparison.OrdinalIgnoreCase));
            // Called after the list was changed in place by the adds and the sort.
            newState.InvalidateIndex();

        }

        /// <summary>
        /// Walks up from the deleted file's folder, removing each empty folder until one is
        /// non-empty, fails, or is RootPath itself.
        /// </summary>
        private void RemoveEmptyParents(string deletedFile)
        {
            string root = Path.GetFullPath(RootPath).TrimEnd(Path.DirectorySeparatorChar);
            string dir = Path.GetDirectoryName(deletedFile);
            // The prefix check with a trailing separator keeps the walk strictly inside RootPath,
            // e.g. "C:\Game2" is never treated as inside "C:\Game".
            while (!string.IsNullOrEmpty(dir) && dir.Length > root.Length && dir.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    if (Directory.GetFileSystemEntries(dir).Length != 0) break;
                    Directory.Delete(dir);
                }
                catch (IOException) { break; }
                catch (UnauthorizedAccessException) { break; }
                dir = Path.GetDirectoryName(dir);
            }
        }

        // ---------------- 공용 ----------------

        /// <summary>숨김·읽기 전용·시스템 속성이면 지우고, 남는 속성이 없으면 기본 속성으로 둔다.</summary>
        public static void ClearBlockingAttributes(string path)
        {
            // Example: ReadOnly|Archive becomes Archive; ReadOnly alone leaves no bits, so Normal
            // is set.
            if (!File.Exists(path)) return;
            var attr = File.GetAttributes(path);
            const FileAttributes blocking = FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System;
            if ((attr & blocking) != 0)
            {
                var cleared = attr & ~blocking;
                File.SetAttributes(path, cleared == 0 ? FileAttributes.Normal : cleared);
            }
        }

        /// <summary>
        /// Swallows every error; callers use it where a leftover file is acceptable.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    // Attributes are reset to Normal first so that read-only files can be deleted.
                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);
                }
            }
            catch { }
        }

        // ---------------- 묶음으로 받기 ----------------

        public const double DefaultPackThreshold = 0.3;
        /// <summary>
        /// Parts are stored under RootPath in this folder, which DeletePackDir removes after a
        /// successful run.
        /// </summary>
        public const string PackDirName = ".patch_packs";
        /// <summary>
        /// Upper bound on parallel part downloads; PackPhaseCore starts fewer when there are fewer
        /// parts.
        /// </summary>
        public const int MaxParallelPackParts = 4;
        /// <summary>받을 양이 묶음에 든 전체 양의 이 비율 이상이면 묶음으로 받는다.</summary>
        public double PackThreshold = DefaultPackThreshold;
        /// <summary>디스크 여유 공간을 알려 주는 대리자(테스트용). null 이면 드라이브에서 읽는다.</summary>
        public Func<long> FreeSpaceProvider;
        /// <summary>
        /// Lower edge of the remaining download band; DownloadAll's percentages start from here.
        /// </summary>
        private float _downloadFloor;
        /// <summary>
        /// Separate from _abort so that a failed pack phase does not stop the loose downloads that
        /// follow.
        /// </summary>
        private volatile bool _packAbort;
        /// <summary>
        /// Files that extracted and verified straight from the pack; Run adds them to the state.
        /// </summary>
        private readonly List<StateFile> _directInstalled = new List<StateFile>();
        /// <summary>
        /// Same files by manifest path; DownloadAll skips these.
        /// </summary>
        private readonly HashSet<string> _directPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Serializes the part counters in the result, which several workers increment.
        /// </summary>
        private readonly object _packCountLock = new object();

        /// <summary>묶음 조각을 받아 둘 폴더. 게임 폴더 안에 둔다.</summary>
        private string PackDir
        {
            // Recomputed from RootPath on each use.
            get { return Path.Combine(RootPath, PackDirName); }
        }

        /// <summary>part/whole 의 백분율 문자열. whole 이 0 이하면 "-".</summary>
        private static string Pct(long part, long whole)
        {
            // Example: 30 of 200 gives "15.0%", formatted with the invariant culture so the
            // decimal point is always a dot.
            if (whole <= 0) return "-";
            return (part * 100.0 / whole).ToString("F1", CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>게임 폴더가 있는 드라이브의 여유 바이트. 알 수 없으면 long.MaxValue.</summary>
        private long GetFreeSpace()
        {
            // An injected provider wins; otherwise the drive of RootPath is queried, and any error
            // means unlimited space.
            var provider = FreeSpaceProvider;
            if (provider != null) return provider();
            try
            {
                string root = Path.GetPathRoot(Path.GetFullPath(RootPath));
                return new DriveInfo(root).AvailableFreeSpace;
            }
            catch (Exception) { return long.MaxValue; }
        }

        /// <summary>묶음으로 받을지 정하고, 그 이유를 결과에 남긴다.</summary>
        private bool DecidePack(Manifest manifest, UpdateResult result)
        {
            // Result fields are reset, so a decision of "loose" always carries a reason.
            result.PackThresholdUsed = PackThreshold;
            result.UsedPack = false;
            result.PackSkipReason = "";

            // Only planned files flagged Pack count; zero-byte ones add compressed size but not
            // unpacked size or file count.
            int neededFiles = 0;
            long neededCovered = 0;
            long neededSize = 0;
            foreach (var item in _plan)
            {
                if (!item.File.Pack) continue;
                neededCovered += item.File.CSize;
                if (item.File.Size > 0)
                {
                    neededSize += item.File.Size;
                    neededFiles++;
                }
            }
            long packCovered = 0;
            // packCovered is the compressed size of every pack file in the manifest, needed or
            // not.
            foreach (var f in manifest.Files)
                if (f.Pack) packCovered += f.CSize;

            result.PackNeededCovered = neededCovered;
            result.PackCovered = packCovered;
            result.PlannedBlobFiles = _plan.Count;
            var packs = manifest.Packs;
            result.HasPacks = packs != null;
            string detail = string.Format("neededCovered={0} packCovered={1} ({2}, 임계 {3})",
                neededCovered, packCovered, Pct(neededCovered, packCovered),
                PackThreshold.ToString("P0", CultureInfo.InvariantCulture));

            // Checks run in order: no packs, nothing in packs, nothing needed from packs, below
            // threshold, not enough disk.
            if (packs == null)
            {
                result.PackSkipReason = "매니페스트에 packs 가 없음";
            }
            else
            {
                result.PackPartCount = packs.Parts.Count;
                foreach (var part in packs.Parts) result.PackPartBytes += part.Size;

                if (packCovered <= 0)
                    result.PackSkipReason = "묶음에 든 파일이 없음";
                else if (neededCovered <= 0 || neededFiles == 0)
                    result.PackSkipReason = "받을 파일 중 묶음에 든 것이 없음";
                else if (!(neededCovered >= PackThreshold * packCovered))
                    result.PackSkipReason = "받을 양이 임계값 미만";
                else
                {
                    // 조각 전체와 풀어 놓을 파일이 함께 들어갈 자리가 있어야 한다.
                    long required = result.PackPartBytes + neededSize;
                    // Required space is all parts plus the unpacked size of the needed files, e.g.
                    // 500 MB of parts plus 200 MB of files needs 700 MB free.
                    long free = GetFreeSpace();
                    if (free < required)
                        result.PackSkipReason = string.Format("디스크 여유 부족 (필요 {0:N0} > 여유 {1:N0} 바이트)", required, free);
                    else
                        result.UsedPack = true;
                }
            }

            if (result.UsedPack)
            {
                // When packing, the blob count excludes non-empty pack files, since those should
                // come from the pack.
                int packed = 0;
                foreach (var item in _plan)
                    if (item.File.Pack && item.File.Size > 0) packed++;
                result.PlannedBlobFiles = _plan.Count - packed;
            }

            // One log line records either the chosen pack size or the skip reason, together with
            // the covered-size detail.
            NetLog.Write(result.UsedPack
                ? string.Format("방식 결정: 묶음 (조각 {0}개 {1:N0}바이트) {2}", result.PackPartCount, result.PackPartBytes, detail)
                : "방식 결정: 낱개 - " + result.PackSkipReason + " " + detail);
            return result.UsedPack;
        }

        /// <summary>묶음 단계. 실패하면 (취소가 아닌 한) 남은 파일을 낱개로 받도록 넘어간다.</summary>
        private void RunPackPhase(Manifest manifest, UpdateResult result)
        {
            // Reset here as well, so a failed pack phase leaves the loose downloads starting at
            // the compare end.
            _downloadFloor = PctCompareEnd;
            try
            {
                PackPhaseCore(manifest, result);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is not turned into a fallback; it ends the whole run.
                throw;
            }
            catch (Exception ex)
            {
                // Files that were already extracted stay in _directInstalled and _directPaths;
                // only the rest go to the loose download.
                result.UsedPack = false;
                result.PackSkipReason = "묶음 단계 실패, 낱개로 대체: " + ex.Message;
                NetLog.Write("묶음 단계 실패, 낱개 방식으로 넘어감: " + ex.Message);
            }
        }

        /// <summary>
        /// Downloads every pack part in parallel, then reads the joined parts as one zip and
        /// extracts only the needed entries straight into their targets.
        /// </summary>
        private void PackPhaseCore(Manifest manifest, UpdateResult result)
        {
            ThrowIfTerminated();
            var packs = manifest.Packs;
            string dir = PackDir;
            // Created before the workers start, since FetchPart writes into it.
            Directory.CreateDirectory(dir);

            float from = PctCompareEnd;
            float span = PctDownloadEnd - from;
            long partsTotal = 0;
            foreach (var part in packs.Parts) partsTotal += part.Size;

            // Maps manifest path to plan item for non-empty pack files; everything else in the
            // plan is loose and counts by compressed size.
            var packed = new Dictionary<string, ToFetch>(StringComparer.OrdinalIgnoreCase);
            long looseBytes = 0;
            foreach (var item in _plan)
            {
                if (item.File.Pack && item.File.Size > 0) packed[item.File.Path] = item;
                else looseBytes += item.File.CSize;
            }

            // 진행률 구간: 조각 몫은 받기 85%·풀기 15%, 나머지는 낱개 받기가 쓴다.
            double weight = partsTotal + looseBytes;
            // Example: span 89, parts 600 bytes, loose 400 bytes: packSlice 53.4, of which 45.39
            // download and 8.01 extraction.
            float packSlice = weight > 0 ? (float)(span * (partsTotal / weight)) : span;
            float dlSlice = packSlice * 0.85f;
            float unpackSlice = packSlice - dlSlice;

            int partCount = packs.Parts.Count;
            var done = new long[partCount];
            long overall = 0;
            int finished = 0;
            var lockObj = new object();
            // Same claiming scheme as DownloadAll: increments from -1 hand out each part index
            // once.
            int next = -1;
            Exception firstError = null;
            _packAbort = false;
            Report(UpdateStage.Download, from, 0f, string.Format("(0/{0}) {1}", partCount, packs.Parts[0].Name));

            ThreadStart worker = () =>
            {
                while (true)
                {
                    // Stops between parts after another worker's failure or a terminate.
                    if (_packAbort || _terminate) return;
                    int i = Interlocked.Increment(ref next);
                    if (i >= partCount) return;
                    var part = packs.Parts[i];
                    try
                    {
                        Action<long, long> onProgress = (got, length) =>
                        {
                            float filePct;
                            float totalPct;
                            int f;
                            lock (lockObj)
                            {
                                // Clamped to the part size, so a larger report cannot push overall
                                // past partsTotal.
                                long clamped = Math.Min(got, part.Size);
                                overall += clamped - done[i];
                                done[i] = clamped;
                                filePct = part.Size > 0 ? Math.Min(100f, clamped * 100f / part.Size) : 100f;
                                totalPct = partsTotal > 0 ? from + dlSlice * (float)((double)overall / partsTotal) : from + dlSlice;
                                f = finished;
                            }
                            Report(UpdateStage.Download, totalPct, filePct, string.Format("({0}/{1}) {2}", f, partCount, part.Name));
                        };
                        // Either reuses a verified part on disk or downloads it with retries;
                        // throws once it gives up.
                        FetchPart(part, dir, onProgress, result);

                        float pct;
                        int fin;
                        lock (lockObj)
                        {
                            finished++;
                            // Tops up to the full part size, so reused or under-reported parts
                            // still count fully.
                            overall += part.Size - done[i];
                            done[i] = part.Size;
                            fin = finished;
                            pct = partsTotal > 0 ? from + dlSlice * (float)((double)overall / partsTotal) : from + dlSlice;
                        }
                        Report(UpdateStage.Download, pct, 100f, string.Format("({0}/{1}) {2}", fin, partCount, part.Name));
                    }
                    catch (OperationCanceledException) { return; }
                    catch (Exception ex)
                    {
                        // Only the first error is kept; it is rethrown after all workers joined.
                        lock (lockObj) { if (firstError == null) firstError = ex; }
                        _packAbort = true;
                        return;
                    }
                }
            };

            int workers = Math.Min(MaxParallelPackParts, partCount);
            var threads = new List<Thread>();
            for (int t = 0; t < workers; t++)
            {
                var th = new Thread(worker) { IsBackground = true, Name = "PatchPack" + t };
                threads.Add(th);
                th.Start();
            }
            foreach (var th in threads) th.Join();

            // Cancellation is checked before errors, as in DownloadAll.
            if (_terminate) throw new OperationCanceledException();
            if (firstError != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(firstError).Throw();

            // ---- 조각을 이어 붙인 zip 을 풀어 받을 파일만 제자리에 놓는다 ----
            _downloadFloor = from + dlSlice;
            // Part paths in manifest order, which is the order ConcatStream joins them in.
            var partPaths = new List<string>();
            foreach (var part in packs.Parts) partPaths.Add(Path.Combine(dir, part.Name));

            int toExtract = packed.Count;
            int extracted = 0;
            // Guards against a zip that lists the same path twice; only the first matching entry
            // is used.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var sw = Stopwatch.StartNew();
            long lastMs = -1000;
            // The parts are read as one continuous stream, so a zip spanning several parts can be
            // opened as a single archive.
            using (var joined = new ConcatStream(partPaths))
            using (var zip = new ZipArchive(joined, ZipArchiveMode.Read, false))
            {
                foreach (var entry in zip.Entries)
                {
                    ThrowIfTerminated();
                    ToFetch item;
                    // Entries that were not requested or were already handled are skipped without
                    // being read.
                    if (!packed.TryGetValue(entry.FullName, out item) || !seen.Add(item.File.Path)) continue;

                    // A size mismatch is logged and left for the loose download instead of failing
                    // the pack phase.
                    if (entry.Length != item.File.Size)
                    {
                        NetLog.Write(string.Format("묶음 항목 크기가 다름, 낱개로 받음: {0} (묶음 {1} / 목록 {2})", item.File.Path, entry.Length, item.File.Size));
                        continue;
                    }
                    // This extracts straight into the final target path, not a temp file. On a
                    // mismatch the target is deleted and the file is not added to _directPaths, so
                    // DownloadAll fetches it again as a loose file.
                    if (!ExtractVerified(entry, item, item.Target))
                    {
                        // ExtractVerified has already deleted what it wrote, so the target is
                        // simply missing until DownloadAll replaces it.
                        NetLog.Write("묶음에서 푼 내용이 목록과 다름, 낱개로 받음: " + item.File.Path);
                        continue;
                    }

                    var fi = new FileInfo(item.Target);
                    // Size and mtime come from the file just written, so the next run can take the
                    // fast path in IsUpToDate.
                    _directInstalled.Add(new StateFile { Path = item.File.Path, Size = fi.Length, MtimeUtcTicks = fi.LastWriteTimeUtc.Ticks, Sha256 = item.File.Sha256 });
                    _directPaths.Add(item.File.Path);
                    extracted++;
                    result.PackFilesExtracted++;
                    // Reports at most every 100 ms, and always for the last expected entry.
                    if (sw.ElapsedMilliseconds - lastMs >= 100 || extracted == toExtract)
                    {
                        lastMs = sw.ElapsedMilliseconds;
                        Report(UpdateStage.Unpack,
                            _downloadFloor + unpackSlice * (toExtract > 0 ? (float)extracted / toExtract : 1f),
                            toExtract > 0 ? extracted * 100f / toExtract : 100f,
                            string.Format("({0}/{1}) Unpacking {2}", extracted, toExtract, DisplayPath(item.File.Path)));
                    }
                }
            }

            // The floor moves to the end of the pack slice, so loose downloads continue from
            // there.
            _downloadFloor = from + packSlice;
            Report(UpdateStage.Unpack, _downloadFloor, 100f, string.Format("({0}/{1}) Unpacked", extracted, toExtract));
            NetLog.Write(string.Format("묶음 단계 끝: 조각 {0}개 (받음 {1}, 재사용 {2}), 풀어 확인한 파일 {3}/{4}",
                partCount, result.PackPartsDownloaded, result.PackPartsReused, extracted, toExtract));
        }

        /// <summary>묶음 항목을 풀면서 크기·해시를 확인한다. 맞지 않으면 쓴 파일을 지우고 false.</summary>
        private bool ExtractVerified(ZipArchiveEntry entry, ToFetch item, string target)
        {
            // Writes straight to the target path, overwriting any existing file; the finally block
            // removes it unless the hash matched.
            ClearBlockingAttributes(target);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            bool ok = false;
            try
            {
                // Counts bytes as they are read, so an entry longer than the listed size is caught
                // even if its header claims otherwise.
                long written = 0;
                string sha;
                using (var hasher = SHA256.Create())
                {
                    using (var input = entry.Open())
                    using (var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 81920))
                    {
                        var buffer = new byte[81920];
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            written += read;
                            // Stops as soon as the count passes the listed size, e.g. listed 100
                            // and reading 120 stops at 120 without writing that last block.
                            if (written > item.File.Size) break;
                            hasher.TransformBlock(buffer, 0, read, null, 0);
                            output.Write(buffer, 0, read);
                        }
                    }
                    // A short or long write returns false here, and the finally deletes the
                    // partial target.
                    if (written != item.File.Size) return false;
                    hasher.TransformFinalBlock(new byte[0], 0, 0);
                    sha = HashUtil.ToHex(hasher.Hash);
                }
                // The case-sensitive comparison decides success; only a true result keeps the
                // file.
                ok = string.Equals(sha, item.File.Sha256, StringComparison.Ordinal);
                return ok;
            }
            catch (InvalidDataException ex)
            {
                NetLog.Write("묶음 항목을 풀 수 없음, 낱개로 받음: " + item.File.Path + " (" + ex.Message + ")");
                return false;
            }
            finally
            {
                if (!ok) TryDelete(target);
            }
        }

        /// <summary>묶음 조각 하나를 받는다. 이미 받아 검증되는 조각은 다시 받지 않는다.</summary>
        private void FetchPart(ManifestPackPart part, string dir, Action<long, long> progress, UpdateResult result)
        {
            // The final name holds only verified parts; downloads go to ".part" and are renamed
            // after passing the checks.
            string path = Path.Combine(dir, part.Name);
            string partial = path + ".part";
            string url = CombineUrl(ServerPath, "downloads/" + part.Name);
            // Stops on another worker's failure or on Terminate, as with the loose downloads.
            Func<bool> cancel = () => _packAbort || _terminate;

            // A part left by an earlier run is reused when its size and hash still match;
            // otherwise it is deleted.
            if (File.Exists(path))
            {
                bool reuse = false;
                try
                {
                    reuse = new FileInfo(path).Length == part.Size
                        && string.Equals(HashUtil.Sha256HexOfFile(path), part.Sha256, StringComparison.Ordinal);
                }
                catch (IOException) { reuse = false; }
                catch (UnauthorizedAccessException) { reuse = false; }
                if (reuse)
                {
                    lock (_packCountLock) { result.PackPartsReused++; }
                    // Reports the reused part as fully received so the byte-based percent stays
                    // correct.
                    progress(part.Size, part.Size);
                    return;
                }
                TryDelete(path);
            }

            Exception last = null;
            // Same retry policy as loose files: MaxAttempts tries with RetryDelaysMs between them.
            for (int attempt = 0; attempt < MaxAttempts; attempt++)
            {
                if (cancel()) throw new OperationCanceledException();
                try
                {
                    // 조각보다 큰 이어받기 파일은 쓸 수 없다 — 처음부터 받는다.
                    try
                    {
                        // A .part larger than the part cannot be resumed into a correct part, so
                        // it is deleted before the transfer.
                        if (File.Exists(partial) && new FileInfo(partial).Length > part.Size)
                            TryDelete(partial);
                    }
                    catch (IOException) { TryDelete(partial); }

                    // Resume is on: a .part smaller than the part is continued from its current
                    // length.
                    Downloader(url, partial, true, progress, cancel);
                    if (cancel()) throw new OperationCanceledException();

                    // Size is checked before hashing, so an obviously wrong file is rejected
                    // without being read.
                    long size = new FileInfo(partial).Length;
                    if (size != part.Size)
                    {
                        // Bad content is deleted so the next attempt downloads from zero instead
                        // of resuming.
                        TryDelete(partial);
                        throw new InvalidDataException(string.Format("받은 조각 크기가 다릅니다: {0} ({1} / {2})", part.Name, size, part.Size));
                    }
                    if (!string.Equals(HashUtil.Sha256HexOfFile(partial), part.Sha256, StringComparison.Ordinal))
                    {
                        TryDelete(partial);
                        throw new InvalidDataException("받은 조각의 해시가 목록과 다릅니다: " + part.Name);
                    }

                    ClearBlockingAttributes(path);
                    if (File.Exists(path)) File.Delete(path);
                    // Renamed into its final name only after both checks passed.
                    File.Move(partial, path);
                    lock (_packCountLock) { result.PackPartsDownloaded++; }
                    return;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    last = ex;
                    // Each failed attempt is logged with its number, e.g. "(2/6)".
                    NetLog.Write(string.Format("조각 받기 실패({0}/{1}): {2} - {3}", attempt + 1, MaxAttempts, part.Name, ex.Message));
                }
                if (attempt + 1 < MaxAttempts)
                    Sleep(RetryDelay(attempt), cancel);
            }
            // Rethrows the last attempt's error; PackPhaseCore records it and RunPackPhase turns
            // it into the loose fallback.
            throw last ?? new InvalidDataException("알 수 없는 오류: " + part.Name);
        }

        /// <summary>
        /// Removes the whole pack folder recursively; failures are ignored, and the folder is then
        /// left for the next run.
        /// </summary>
        private void DeletePackDir()
        {
            try
            {
                string dir = PackDir;
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
            catch (Exception) { }
        }
    }
}
