/*
 * Self-tests that drive Patch.UpdateManager against fixture-published files and check what it
 * reports, what it downloads and what it records. PatchManifestProgress serves a 300-file fixture
 * over a loopback HttpListener and runs a manager twice, the second run expecting a cached
 * manifest. It collects every UpdateProgress and checks status wording, stage percentage bands and
 * the NetLog file. PatchOneShotFiles publishes successive versions and deletes Login.new / lc2.new
 * between runs. PublishPacked turns published files into zip parts under downloads/ keys, and
 * PackThresholdDecision checks how needed and covered sizes choose pack or loose download.
 * NetLog.Path is static shared state, so it is swapped for the test and restored in a finally
 * block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace LauncherNet
{
    internal static partial class SelfTest
    {
        /// <summary>
        /// Used both as Packs.Id and inside every part name, so parts stored by PublishPacked match
        /// the manifest that lists them.
        /// </summary>
        private const string PackId = "0123abcd";

        private static void PatchManifestProgress()
        {
            Section("패치 시작: manifest 받는 동안 상태 문구 (127.0.0.1 HttpListener)");
            // NetLog.Path is static, so it is saved here and put back in the finally block;
            // otherwise later tests would keep logging into this test's temporary folder.
            var netLogSaved = Patch.NetLog.Path;
            var fx = new PatchFixture("mprog");
            using (var srv = new ManifestHttpServer())
            {
                // A listener that cannot start counts as a skip, not a failure; the return happens
                // inside the using block, so the server is still disposed.
                if (!srv.Start()) { Skip("manifest 진행 보고", "HttpListener 를 시작할 수 없음"); return; }
                try
                {
                    // A fresh log directory means the NetLog text read at the end holds only this
                    // test's requests.
                    Patch.NetLog.Path = Path.Combine(NewDir("netlog2"), "temp", "launcher_net.log");
                    var files = new Dictionary<string, byte[]>();
                    // Names run from file_0000 to file_0299 through the D4 format, each file 20
                    // bytes seeded by 2000 + i; the count of 300 is the total that the status
                    // regex below must report.
                    for (int i = 0; i < 300; i++) files["Resource/Data/file_" + i.ToString("D4") + ".bin"] = Bytes(2000 + i, 20);
                    fx.Publish(1, files);
                    // Copies every fixture-published key into the HTTP server, so the manager
                    // fetches the manifest and blobs over real HTTP.
                    foreach (var kv in fx.Server.Files) srv.Files[kv.Key] = kv.Value;
                    // A factory, so the second run gets a new manager with identical settings
                    // against the same root.
                    Func<Patch.UpdateManager> makeMgr = () =>
                    {
                        var m = new Patch.UpdateManager();
                        m.RootPath = fx.Folder.Root;
                        m.ServerPath = srv.Prefix;
                        m.PublicKeyBase64 = fx.PublicKey;
                        // Two short retry delays keep a failing request from stalling the test.
                        m.RetryDelaysMs = new[] { 5, 5 };
                        return m;
                    };
                    var log = new List<Patch.UpdateProgress>();
                    long lastDone = -1, lastTotal = -1;
                    var mgr = makeMgr();
                    // Reports are added and later read under the same lock, so the list is never
                    // read while an add is in progress.
                    mgr.Progress = p => { lock (log) { log.Add(p); } };
                    // Only the last (done, total) pair is kept; it is compared with
                    // ManifestBytesOnWire once the run ends.
                    mgr.ManifestProgress = (d, t) => { lastDone = d; lastTotal = t; };
                    var r = mgr.Run();
                    Check(r.Status == Patch.UpdateStatus.Success, "진행 보고를 붙여도 정상 설치", string.Format("{0} {1}", r.Status, r.Error));

                    // Matches statuses such as "(12/300) Resource\Data\file_0011.bin", with
                    // backslash separators; group 2 is the total count.
                    var shape = new Regex(@"^\((\d+)/(\d+)\) Resource\\Data\\file_\d{4}\.bin$");
                    List<Patch.UpdateProgress> compareProg, downProg;
                    lock (log)
                    {
                        compareProg = log.Where(p => p.Stage == Patch.UpdateStage.Compare && shape.IsMatch(p.Status)).ToList();
                        downProg = log.Where(p => p.Stage == Patch.UpdateStage.Download && shape.IsMatch(p.Status)).ToList();
                    }
                    // Every matching Compare status must carry the total 300; the detail shows the
                    // first two statuses on failure.
                    Check(compareProg.Count > 0 && compareProg.All(p => shape.Match(p.Status).Groups[2].Value == "300"),
                        "확인 단계 문구: (확인한 수/전체 300) 경로\\형식",
                        string.Join(" ; ", compareProg.Take(2).Select(p => p.Status)));
                    // Same rule for Download statuses: the second number is the count of files to
                    // fetch, 300 on this first install.
                    Check(downProg.Count > 0 && downProg.All(p => shape.Match(p.Status).Groups[2].Value == "300"),
                        "받기 단계 문구: (끝난 수/받을 300) 경로\\형식", string.Join(" ; ", downProg.Take(2).Select(p => p.Status)));
                    // 예전 파일별 바이트 문구("바이트 / 바이트 Download File = ...")는 더 이상 만들지 않는다.
                    Check(!log.Any(p => p.Stage == Patch.UpdateStage.Download && p.Status.Contains("Download File = Resource")),
                        "받기 단계에 옛 '바이트 / 바이트 Download File =' 문구가 없음", "남아 있음");

                    List<Patch.UpdateProgress> snapshot;
                    // One snapshot taken under the lock keeps the three stage lists consistent
                    // with each other.
                    lock (log) { snapshot = log.ToList(); }
                    var dlP = snapshot.Where(p => p.Stage == Patch.UpdateStage.Download).ToList();
                    var cmpP = snapshot.Where(p => p.Stage == Patch.UpdateStage.Compare).ToList();
                    var extP = snapshot.Where(p => p.Stage == Patch.UpdateStage.Extract).ToList();
                    // 받기 때 전체 막대가 비교 끝(8%)에서 출발하는지, 그래서 처음에 한 번에 튀어 보이지 않는지
                    Check(dlP.Count > 0 && dlP[0].TotalPercent <= 8.001f, "받기 시작 때 전체 막대는 비교 끝(8%) 이하에서 출발 (처음 설치에서 40% 로 뛰지 않음)",
                        dlP.Count > 0 ? dlP[0].TotalPercent.ToString() : "받기 보고 없음");
                    // Each stage must stay inside its band of the total bar: Compare 3 to 8,
                    // Download 8 to 97, Extract 97 to 100; the extra 0.001 absorbs float rounding.
                    Check(dlP.All(p => p.TotalPercent >= 7.999f && p.TotalPercent <= 97.001f)
                        && cmpP.All(p => p.TotalPercent >= 2.999f && p.TotalPercent <= 8.001f)
                        && extP.All(p => p.TotalPercent >= 96.999f && p.TotalPercent <= 100.001f),
                        "단계별 전체 막대 구간: 비교 3~8, 받기 8~97, 적용 97~100",
                        string.Format("비교 {0}~{1} / 받기 {2}~{3}",
                            cmpP.Count > 0 ? cmpP.Min(p => p.TotalPercent) : 0, cmpP.Count > 0 ? cmpP.Max(p => p.TotalPercent) : 0,
                            dlP.Count > 0 ? dlP.Min(p => p.TotalPercent) : 0, dlP.Count > 0 ? dlP.Max(p => p.TotalPercent) : 0));
                    var dlTotals = dlP.Select(p => p.TotalPercent).ToList();
                    // More than two reports and a rise of over 50 points show the bar tracks the
                    // amount fetched, for example from about 8 to about 97.
                    Check(dlTotals.Count > 2 && dlTotals.Last() > dlTotals.First() + 50, "받기 단계에서 전체 막대가 총 받은 양에 따라 8% 부근에서 97% 부근까지 오름",
                        string.Format("{0} -> {1}", dlTotals.First(), dlTotals.Last()));
                    var mp = log.Where(p => p.Stage == Patch.UpdateStage.Manifest).ToList();
                    // 요청 전에 연결 대상을 먼저 알리고, 받는 중에는 실제로 받은 양/컨텐츠 길이를 쓴다
                    int idxConnect = mp.FindIndex(p => p.Status.StartsWith("Connecting to 127.0.0.1:", StringComparison.Ordinal));
                    int idxDl = mp.FindIndex(p => p.Status.Contains("Download File = manifest.json"));
                    Check(idxConnect >= 0 && idxConnect < idxDl, "요청 전에 'Connecting to 127.0.0.1:포트' 를 먼저 알림", string.Format("{0} / {1}", idxConnect, idxDl));
                    Check(mp.Any(p => p.Status.Contains(" / ") && p.Status.Contains("Download File = manifest.json")),
                        "받는 중에는 '{받은} / {전체} Download File = manifest.json' 형식",
                        string.Join(" ; ", mp.Take(4).Select(p => p.Status).ToArray()));
                    // Manifest stage reports must stay in the first 10% of the total bar.
                    Check(mp.All(p => p.TotalPercent >= 0 && p.TotalPercent <= 10), "manifest 단계의 TotalPercent 는 0~10", "범위 밖");
                    // Done and total both equal to the bytes on the wire means the final report
                    // counts compressed bytes and ends at completion; lastDone > 0 rules out a
                    // report that never happened.
                    Check(lastDone == r.ManifestBytesOnWire && lastTotal == r.ManifestBytesOnWire && lastDone > 0,
                        "ManifestProgress 마지막 값 = 전송된 (압축) 바이트",
                        string.Format("{0} / {1} / {2}", lastDone, lastTotal, r.ManifestBytesOnWire));

                    // 두 번째 실행은 HTTP 304 로 저장해 둔 manifest 를 다시 쓴다
                    var log2 = new List<Patch.UpdateProgress>();
                    // Same root as the first run, so the manifest stored there is available; the
                    // check expects the run to report ManifestFromCache and the "not modified"
                    // wording.
                    var mgr2 = makeMgr();
                    mgr2.Progress = p => { lock (log2) { log2.Add(p); } };
                    var r2 = mgr2.Run();
                    Check(r2.Status == Patch.UpdateStatus.Success && r2.ManifestFromCache
                        && log2.Any(p => p.Status.Contains("manifest.json: not modified")), "304 이면 'manifest.json: not modified'", string.Format("{0} cache={1}", r2.Status, r2.ManifestFromCache));
                    // NetLog 에 manifest 요청마다 결과가 한 줄로 남는다
                    var logText = File.Exists(Patch.NetLog.Path) ? File.ReadAllText(Patch.NetLog.Path) : "";
                    Check(logText.Contains("manifest 요청:") && logText.Contains("프록시=직접")
                        && logText.Contains("HTTP 200") && logText.Contains("HTTP 304"),
                        "NetLog 에 manifest 요청마다 한 줄 (프록시=직접, 200 / 304)", logText.Length > 300 ? logText.Substring(0, 300) : logText);
                    // Successful fast blob fetches must leave no "(blob)" line, even though 300
                    // blobs were fetched.
                    Check(!logText.Contains("(blob)"), "빠르고 성공한 blob 요청은 NetLog 에 남기지 않음", "남음");
                }
                finally { Patch.NetLog.Path = netLogSaved; }
            }
        }
        private static void PatchOneShotFiles()
        {
            Section("패치 시작: 일회용 파일(Login.new / lc2.new)은 지워져도 다시 받지 않음");
            var fx = new PatchFixture("oneshot");
            var oldLogin = Bytes(61, 2000);
            var oldLc2 = Bytes(62, 2500);
            var resA = Bytes(63, 1500);
            var files = new Dictionary<string, byte[]> { { "Client.exe", Bytes(60, 3000) }, { "Login.new", oldLogin }, { "lc2.new", oldLc2 }, { "Resource/a.bin", resA } };
            // Looks for the blob key of the content's SHA in the server's request list; since
            // ClearStats runs before each later run, it refers to that run only.
            Func<byte[], bool> serverSawBlob = content => fx.Server.Requests.Contains(PatchFixture.BlobKey(PatchFixture.Sha(content)));

            fx.Publish(1, files);
            // Make's first argument is true only for the check-mode run below; the first run
            // fetches all four files and flags the Login update.
            var r1 = fx.Make(false, false).Run();
            Check(r1.Status == Patch.UpdateStatus.Success && r1.DownloadedCount == 4 && r1.LoginUpdated,
                "(a) 첫 update: 4개 받음, LoginUpdated", string.Format("{0} {1} {2} {3}", r1.Status, r1.DownloadedCount, r1.LoginUpdated, r1.Error));

            // Login.new / lc2.new 는 사용자가 실행하고 exe 가 스스로 지우는 일회용 파일이다.
            File.Delete(fx.Local("Login.new")); File.Delete(fx.Local("lc2.new"));
            // Clearing the stats before each run keeps request counts and serverSawBlob specific
            // to the next run.
            fx.Server.ClearStats();
            // (a) 지운 뒤 update: 해시가 state 와 같으면 Login.new / lc2.new 를 받지 않는다
            var r2 = fx.Make(false, false).Run();
            // All four files count as unchanged, including the two deleted one-shot files whose
            // state hash still matches the manifest, and neither file is restored.
            Check(r2.Status == Patch.UpdateStatus.Success && r2.DownloadedCount == 0 && r2.UnchangedCount == 4
                && !r2.LoginUpdated && !serverSawBlob(oldLogin) && !serverSawBlob(oldLc2) && !File.Exists(fx.Local("Login.new")) && !File.Exists(fx.Local("lc2.new")),
                "(a) 지운 뒤 update: Login.new / lc2.new 를 받지 않고 LoginUpdated 아님",
                string.Format("{0} {1}/{2} {3} {4}", r2.Status, r2.DownloadedCount, r2.UnchangedCount, r2.LoginUpdated, Join(fx.Server.Requests)));
            // 없는 파일도 상태에서 빠지지 않는다
            PatchCore.PatchState stRemoved = PatchCore.PatchState.Load(fx.StatePath);
            // The saved state still holds four entries, so the deleted files' hashes remain for
            // the next comparison.
            Check(stRemoved.Files.Count == 4 && stRemoved.TryGet("Login.new") != null && stRemoved.TryGet("lc2.new") != null,
                "새 상태에도 두 항목이 이월됨", stRemoved.Files.Count.ToString());
            fx.Server.ClearStats();
            // (a') 검사 모드도 없는 일회용 파일을 받지 않는다
            var rv = fx.Make(true, false).Run();
            // Check mode (first argument true) must also leave the missing one-shot files alone.
            Check(rv.Status == Patch.UpdateStatus.Success && rv.DownloadedCount == 0 && !rv.LoginUpdated && !serverSawBlob(oldLogin) && !serverSawBlob(oldLc2),
                "검사 모드: 없는 Login.new / lc2.new 를 복구하지 않음", string.Format("{0} {1} {2}", rv.Status, rv.DownloadedCount, rv.LoginUpdated));

            // (d) 일반 파일은 없으면 평소처럼 받는다 — 일회용 이름만 제외 대상
            File.Delete(fx.Local("Resource/a.bin"));
            fx.Server.ClearStats();
            // Only a.bin is fetched, so DownloadedCount is 1 while Login.new stays absent.
            var r4 = fx.Make(false, false).Run();
            Check(r4.Status == Patch.UpdateStatus.Success && r4.DownloadedCount == 1 && serverSawBlob(resA) && !serverSawBlob(oldLogin)
                && !r4.LoginUpdated && FileEquals(fx.Local("Resource/a.bin"), resA),
                "(d) 일반 파일은 없으면 받음 (Login.new 는 여전히 건너뜀)",
                string.Format("{0} {1} {2}", r4.Status, r4.DownloadedCount, Join(fx.Server.Requests)));

            // (b)(c) 해시가 state 와 다른 Login.new / lc2.new 는 평소대로 다시 받는다 (정상 갱신 경로)
            files["Login.new"] = Bytes(64, 2100); fx.Publish(2, files);
            fx.Server.ClearStats();
            // Version 2 changes only Login.new, so exactly one download; lc2.new is still missing
            // but its hash did not change, so its blob is not requested.
            var r5 = fx.Make(false, false).Run();
            Check(r5.Status == Patch.UpdateStatus.Success && r5.DownloadedCount == 1 && r5.LoginUpdated && serverSawBlob(files["Login.new"])
                && !serverSawBlob(oldLc2) && FileEquals(fx.Local("Login.new"), files["Login.new"]),
                "(b) 새 해시의 Login.new: 다시 받고 LoginUpdated", string.Format("{0} {1} {2}", r5.Status, r5.DownloadedCount, r5.LoginUpdated));

            // (b') 받은 새 Login.new 도 지워진 뒤에는 다시 받지 않는다
            File.Delete(fx.Local("Login.new"));
            fx.Server.ClearStats();
            // After the new Login.new is deleted, the state holds its new hash, so it is skipped
            // again.
            var r6 = fx.Make(false, false).Run();
            Check(r6.Status == Patch.UpdateStatus.Success && r6.DownloadedCount == 0 && !r6.LoginUpdated && !serverSawBlob(files["Login.new"]),
                "(b) 새 Login.new 도 지워진 뒤에는 다시 받지 않음", string.Format("{0} {1} {2}", r6.Status, r6.DownloadedCount, r6.LoginUpdated));

            // Version 3 changes only lc2.new; LoginUpdated must stay false because Login.new's
            // hash is unchanged.
            files["lc2.new"] = Bytes(65, 2600); fx.Publish(3, files);
            fx.Server.ClearStats();
            var r7 = fx.Make(false, false).Run();
            Check(r7.Status == Patch.UpdateStatus.Success && r7.DownloadedCount == 1 && serverSawBlob(files["lc2.new"]) && !r7.LoginUpdated
                && FileEquals(fx.Local("lc2.new"), files["lc2.new"]), "(c) 새 해시의 lc2.new 도 다시 받음", string.Format("{0} {1} {2}", r7.Status, r7.DownloadedCount, r7.LoginUpdated));
            // (c') 받은 새 lc2.new 는 지워진 뒤에는 다시 받지 않는다
            File.Delete(fx.Local("lc2.new"));
            fx.Server.ClearStats();
            // The deleted new lc2.new now matches the state hash and is not fetched.
            var r8 = fx.Make(false, false).Run();
            Check(r8.Status == Patch.UpdateStatus.Success && r8.DownloadedCount == 0 && !serverSawBlob(files["lc2.new"]),
                "(c) lc2.new 가 지워진 뒤에는 받지 않음", string.Format("{0} {1}", r8.Status, r8.DownloadedCount));
        }

        // ---------------------------------------------------------------- 조각 묶음(pack) 다운로드
        // 부족한 파일이 많을 때 loose blob 대신 조각 묶음을 받는다
        private static void RunPatchPackTests()
        {
            // Each pack scenario is handed to Guarded separately, in this order.
            Guarded(PackThresholdDecision);
            Guarded(PackFirstInstall);
            Guarded(PackStaleEntry);
            Guarded(PackBrokenPart);
            Guarded(PackResumePart);
            Guarded(PackLowDisk);
            Guarded(PackBelowThreshold);
            Guarded(PackCheckMode);
            Guarded(PackDryRun);
            Guarded(PackKeepVerifiedParts);
        }

        /// <summary>
        /// For index 7 this gives "pack_" + PackId + "_007.zip"; D3 pads the index to three digits.
        /// </summary>
        private static string PartName(int index) { return "pack_" + PackId + "_" + index.ToString("D3") + ".zip"; }
        /// <summary>
        /// Part keys sit under downloads/, the prefix PartRequests counts.
        /// </summary>
        private static string PartKey(int index) { return "downloads/" + PartName(index); }

        // 입력 파일들을 fastest 압축 zip 으로 묶어 partSize 크기 조각으로 잘라 PatchServer 로 내보낸다
        // zipContent 가 있으면 loose blob(입력 files)와 zip 안 내용을 따로 만든다
        private static PatchCore.Manifest PublishPacked(PatchFixture fx, long version, IDictionary<string, byte[]> files, int partSize = 60000, IDictionary<string, byte[]> zipContent = null)
        {
            // Publish creates the loose blobs and a manifest first; pack data is added to that
            // manifest, which is published again at the end.
            var m = fx.Publish(version, files);
            var source = zipContent ?? files;
            byte[] zip;
            using (var ms = new MemoryStream())
            {
                // leaveOpen true keeps the MemoryStream usable after the archive is disposed, and
                // the archive must be disposed before ToArray so the zip is complete.
                using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
                    foreach (var kv in source)
                        using (var s = z.CreateEntry(kv.Key, CompressionLevel.Fastest).Open()) s.Write(kv.Value, 0, kv.Value.Length);
                zip = ms.ToArray();
            }
            m.Packs = new PatchCore.ManifestPacks { Id = PackId };
            // Ceiling division: a 130000-byte zip with partSize 60000 gives 3 parts of 60000,
            // 60000 and 10000 bytes.
            int count = (zip.Length + partSize - 1) / partSize;
            for (int i = 0; i < count; i++)
            {
                var off = i * partSize;
                var part = Sub(zip, off, Math.Min(partSize, zip.Length - off));
                // Parts are numbered from 1, matching the names written into the manifest.
                fx.Server.Files[PartKey(i + 1)] = part;
                m.Packs.Parts.Add(new PatchCore.ManifestPackPart { Name = PartName(i + 1), Size = part.Length, Sha256 = PatchFixture.Sha(part) });
                // CSize ends up as the sum of all part sizes, which equals the zip length.
                m.Packs.CSize += part.Length;
            }
            // zip 에 들어간 파일만 묶음 대상으로 표시
            foreach (var f in m.Files) if (source.ContainsKey(f.Path)) f.Pack = true;
            fx.PublishManifest(m);
            return m;
        }

        /// <summary>
        /// Both counters match prefixes ordinally against the server's request list, so they count
        /// the requests since its last ClearStats.
        /// </summary>
        private static int PartRequests(PatchFixture fx) { int n = 0; foreach (var r in fx.Server.Requests) if (r.StartsWith("downloads/", StringComparison.Ordinal)) n++; return n; }
        private static int BlobRequests(PatchFixture fx) { int n = 0; foreach (var r in fx.Server.Requests) if (r.StartsWith("blobs/", StringComparison.Ordinal)) n++; return n; }
        /// <summary>
        /// Folder under the fixture root where downloaded parts are expected.
        /// </summary>
        private static string PackDirOf(PatchFixture fx) { return Path.Combine(fx.Folder.Root, ".patch_packs"); }

        // 방식 결정: 받아야 하는 묶음 대상 파일의 크기 합(needed)과 묶음 대상 전체 크기 합(packCovered)을 비교한다
        private static void PackThresholdDecision()
        {
            Section("조각 묶음: 방식 결정 (neededCovered >= 0.3 * packCovered)");
            var fx = new PatchFixture("packthr");
            // a, b 는 묶음 대상, c 는 묶음에 없는 파일
            Func<string, long, bool, PatchCore.ManifestFile> mf = (p, cs, pk) => new PatchCore.ManifestFile { Path = p, Size = Encoding.UTF8.GetByteCount(p), Sha256 = PatchFixture.Sha(Encoding.UTF8.GetBytes(p)), CSize = cs, Pack = pk };
            var m = new PatchCore.Manifest { Version = 5, Created = "2026-10-18T00:00:00Z" };
            m.Files.Add(mf("a.bin", 100, true));
            m.Files.Add(mf("b.bin", 100, true));
            m.Files.Add(mf("c.bin", 300, false));
            // 파일 크기 합은 500이지만 packCovered 는 200
            m.Packs = new PatchCore.ManifestPacks { Id = PackId, CSize = 10 };
            m.Packs.Parts.Add(new PatchCore.ManifestPackPart { Name = PartName(1), Size = 10, Sha256 = new string('1', 64) });
            fx.PublishManifest(m);
            // Writing the path bytes makes a present file match its manifest hash; an absent file
            // is deleted if it exists.
            Action<string, bool> put = (path, present) => { var p = fx.Local(path); if (present) File.WriteAllBytes(p, Encoding.UTF8.GetBytes(path)); else if (File.Exists(p)) File.Delete(p); };
            put("a.bin", false); put("b.bin", false); put("c.bin", true);
            // a and b missing: needed 200 of covered 200, so the pack is used; c's 300 does not
            // count toward either figure.
            var r = fx.Make(false, true).Run();
            Check(r.Status == Patch.UpdateStatus.Success && r.UsedPack && r.PackNeededCovered == 200 && r.PackCovered == 200 && r.HasPacks,
                "100%: 묶음 방식, 근거 수치 200 / 200",
                string.Format("{0} {1} used={2} {3}/{4}", r.Status, r.Error, r.UsedPack, r.PackNeededCovered, r.PackCovered));

            // Only a missing: needed 100 of 200 gives a ratio of exactly 0.5.
            put("a.bin", false); put("b.bin", true); put("c.bin", true);
            r = fx.Make(false, true).Run();
            Check(r.UsedPack && r.PackNeededCovered == 100 && r.PackCovered == 200,
                "정확히 50%: 묶음 방식 (경계값 포함)", string.Format("used={0} {1}/{2} {3}", r.UsedPack, r.PackNeededCovered, r.PackCovered, r.PackSkipReason));
            // 경계값 바로 위 0.5000001 로 바꾸면 같은 입력이 낱개 방식이 된다
            var mgr = fx.Make(false, true); mgr.PackThreshold = 0.5000001;
            // A threshold of 0.5000001 is above the 0.5 ratio, so the same input goes loose and
            // gives a skip reason.
            r = mgr.Run();
            Check(!r.UsedPack && r.PackSkipReason.Length > 0, "임계값 0.5000001: 같은 입력이 낱개 방식",
                string.Format("used={0} {1}", r.UsedPack, r.PackSkipReason));
            // 임계값을 0.4999 로 낮추면 묶음 방식
            var mgr2 = fx.Make(false, true); mgr2.PackThreshold = 0.4999;
            // A threshold of 0.4999 is below 0.5, so the pack is chosen.
            Check(mgr2.Run().UsedPack, "임계값 0.4999: 묶음 방식", "낱개");

            put("a.bin", true); put("b.bin", true); put("c.bin", false);
            // Only c missing: needed covered size is 0, so loose download with one planned
            // download.
            r = fx.Make(false, true).Run();
            Check(!r.UsedPack && r.PackNeededCovered == 0 && r.PackCovered == 200 && r.Downloads.Count == 1,
                "묶음에 없는 파일만 받을 때: 낱개 방식 (0 / 200)", string.Format("used={0} {1}/{2}", r.UsedPack, r.PackNeededCovered, r.PackCovered));

            // 전부 없을 때는 묶음 방식 (c 는 묶음에도 없으므로 loose 로 받는다)
            put("a.bin", false); put("b.bin", false); put("c.bin", false);
            // All missing: the pack serves a and b, and c, which is not in the pack, is planned as
            // one loose blob, giving 3 downloads.
            r = fx.Make(false, true).Run();
            Check(r.UsedPack && r.PlannedBlobFiles == 1 && r.Downloads.Count == 3,
                "전부 없을 때: 묶음 + 낱개 1개 (c)", string.Format("used={0} blobs={1}", r.UsedPack, r.PlannedBlobFiles));

            // packs 필드가 없는 매니페스트는 낱개 방식
            m.Packs = null; foreach (var f in m.Files) f.Pack = false; fx.PublishManifest(m);
            // With Packs null and every Pack flag cleared, HasPacks is false and all three files
            // are planned as loose blobs.
            r = fx.Make(false, true).Run();
            Check(!r.UsedPack && !r.HasPacks && r.PlannedBlobFiles == 3,
                "packs 필드가 없는 매니페스트: 낱개 방식", string.Format("used={0} has={1}", r.UsedPack, r.HasPacks));
        }
    }
}
