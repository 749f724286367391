/*
 * Runs self-test checks for the launcher's account and password buttons and for the V3 patch
 * updater. The account tests cover URL fallback, setup.ini overrides, the show/enable rule per
 * environment, and the buttons on a real MainForm. Each patch scenario builds its own
 * PatchFixture, publishes a signed manifest and gzip blobs to the fixture server, and runs an
 * UpdateManager. It then checks the UpdateResult, the server's request log and before/after folder
 * snapshots. Snap and SameSnap are the shared tools that show a failed run left every local file
 * and folder as it was.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using LauncherNet.Core;
using LauncherNet.Patch;

namespace LauncherNet
{
    internal static partial class SelfTest
    {
    /// <summary>
    /// Checks the default URLs, ResolveUrl fallback and setup.ini overrides, then the rule that
    /// sets button visibility and enabled state per environment.
    /// </summary>
    private static void AccountButtonTests()
    {
        Section("계정 / 비밀번호 버튼: 주소 / 환경별 보임 / 켜짐");

        // 1) 주소.
        Check(Ui.LauncherRules.DefaultNewAccountUrl == "https://portal.example/member/add"
            && Ui.LauncherRules.DefaultChangePasswordUrl == "https://portal.example/member/password",
            "옛 주소 그대로 (member/add, member/password)", "다름");

        // ResolveUrl: 비어 있거나 다른 종류 주소로 적은 실수에 앱이 죽지 않고 기본 주소로 넘어갑니다.
        bool urlsOk =
            Ui.LauncherRules.ResolveUrl("", "d") == "d"
            && Ui.LauncherRules.ResolveUrl(null, "d") == "d"
            && Ui.LauncherRules.ResolveUrl("calc.exe", "d") == "d"
            && Ui.LauncherRules.ResolveUrl(" http://h/x ", "d") == "http://h/x";
        Check(urlsOk, "setup.ini 재정의는 http(s) 일 때만, 아니면 기본 주소", "다름");

        // Uses a fresh folder so the setup.ini written next is the only source of the override
        // values GameFolder reads back.
        GameFolder sg = new GameFolder(NewDir("acct"));
        WriteIni(sg, "[Client]\r\nNewAccountUrl=http://127.0.0.1:1/a\r\nChangePasswordUrl=https://x.test/p\r\n");
        Check(sg.NewAccountUrl == "http://127.0.0.1:1/a" && sg.ChangePasswordUrl == "https://x.test/p",
            "NewAccountUrl / ChangePasswordUrl 재정의", sg.NewAccountUrl);

        // 2) 환경별.
        bool show, on;
        // DecideAccountButton takes an environment name and a URL and sets two outputs. In
        // "release" with a URL the button is shown and enabled.
        Ui.LauncherRules.DecideAccountButton("release", "https://mog.zenvimex.com/member/add", out show, out on);
        Check(show && on, "release(win): 보이고 켜짐", show + " " + on);

        // In release_dev the button stays visible but is disabled, even though the URL is valid.
        Ui.LauncherRules.DecideAccountButton("release_dev", "https://mog.zenvimex.com/member/add", out show, out on);
        Check(show && !on, "release_dev(wintest): 보이되 꺼짐 (회색, 주소가 있어도)", show + " " + on);

        // "test" is treated the same as release_dev: shown but disabled.
        Ui.LauncherRules.DecideAccountButton("test", "https://mog.zenvimex.com/member/password", out show, out on);
        Check(show && !on, "test 별칭도 꺼짐", show + " " + on);

        // An empty URL hides the button and also reports it disabled, whatever the environment.
        Ui.LauncherRules.DecideAccountButton("release", "", out show, out on);
        Check(!show && !on, "주소가 비면 숨김", show + " " + on);

        // A null URL is handled like an empty one, so there is no null failure and the button is
        // hidden.
        Ui.LauncherRules.DecideAccountButton("release_dev", null, out show, out on);
        Check(!show && !on, "test 도 주소가 비면 숨김", show + " " + on);

        // 3) 실제 창에 적용.
        using (Ui.MainForm f = new Ui.MainForm(new GameFolder(NewDir("acctform")), "", false))
        {
            // 이 환경은 release_dev 입니다.
            bool isDev = true;
            // isDev is fixed to true because this form runs as release_dev, so both buttons must
            // be visible with Enabled false. A different environment would need this expectation
            // changed.
            Check(f.AccountButtonVisible && f.PasswordButtonVisible
                && f.AccountButtonEnabled == !isDev && f.PasswordButtonEnabled == !isDev,
                "창의 버튼 (release_dev): 보임, 켜짐 = " + (!isDev), f.AccountButtonEnabled + " " + f.PasswordButtonEnabled);
            // The account rule must not reach the run and settings buttons; they stay enabled.
            Check(f.RunButtonEnabled && f.SettingsButtonEnabled, "실행 / 설정 버튼은 그대로 켜짐", "꺼짐");
        }
    }

        // ------------------------------------------------------------------ 패치

        private static void RunPatchTests()
        {
            // Each scenario creates its own fixture under its own name, so the scenarios do not
            // share folders or server state. The only link between them is the static verifier
            // settings that PatchSignature resets.
            Guarded(PatchSignature);
            Guarded(PatchFullInstallAndRerun);
            Guarded(PatchCheckModeVsNormalMode);
            Guarded(PatchDryRun);
            Guarded(PatchBrokenBlob);
            Guarded(PatchRetry);
            Guarded(PatchResume);
            Guarded(PatchDeletes);
            Guarded(PatchPlatformTag);
            Guarded(PatchUnsafePaths);
            Guarded(PatchCancel);
            Guarded(PatchVersionRange);
            Guarded(PatchVersionDat);
            Guarded(PatchConcurrency);
            Guarded(PatchHttpResume);
            Guarded(PatchManifestGzipAndCache);
        }

        /// <summary>게임/패치 폴더의 모든 파일과 폴더의 해시. 실패 경로가 파일을 건드리지 않았는지 확인합니다.</summary>
        private static Dictionary<string, string> Snap(string root)
        {
            // Keys compare case-insensitively, so two snapshots of the same tree match even if
            // paths differ only in letter case.
            Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string f in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
            {
                // Partial temp files are skipped so that a verified .patchtmp kept for the next
                // run does not count as a change to the folder.
                if (f.EndsWith(".patchtmp", StringComparison.OrdinalIgnoreCase))
                    continue;   // 확인된 잔여물은 다음 실행에서 쓰는 재료이므로 비교 대상이 아니다.
                // The key is the path relative to root with backslashes, and the value is the
                // SHA-256 hex of the content. Changing even one byte of a file changes the
                // snapshot.
                d[f.Substring(root.Length).Replace('/', '\\')] = PatchCore.HashUtil.Sha256HexOfFile(f);
            }
            // Directories are stored too, with a trailing backslash and the marker "(dir)". A
            // folder that a failed run creates, even an empty one, therefore makes the snapshots
            // differ.
            foreach (string dir in Directory.GetDirectories(root, "*", SearchOption.AllDirectories))
                d[dir.Substring(root.Length).Replace('/', '\\') + "\\"] = "(dir)";
            return d;
        }

        private static bool SameSnap(Dictionary<string, string> a, Dictionary<string, string> b)
        {
            // Equal counts plus every key of a found in b with the same value means the two maps
            // are identical.
            if (a.Count != b.Count) return false;
            foreach (KeyValuePair<string, string> kv in a)
            {
                string value;
                if (!b.TryGetValue(kv.Key, out value) || value != kv.Value) return false;
            }
            return true;
        }

        private static string[] Leftovers(string root)
        {
            // The pattern "*.patchtmp*" matches both finished temp files (.patchtmp) and download
            // parts (.patchtmp.part).
            return Directory.GetFiles(root, "*.patchtmp*", SearchOption.AllDirectories);
        }

        /// <summary>blob 다운로드 전용 부분 파일(대상.patchtmp.part).</summary>
        private static string[] LeftoverParts(string root)
        {
            // Matches only the .part files, so a test can require those gone while verified
            // .patchtmp files may remain.
            return Directory.GetFiles(root, "*.patchtmp.part",
                SearchOption.AllDirectories);
        }

        /// <summary>
        /// Builds the comma-separated text used in failure messages, such as request lists and
        /// leftover paths.
        /// </summary>
        private static string Join(IEnumerable<string> items)
        {
            List<string> list = new List<string>(items);
            return string.Join(", ", list.ToArray());
        }

        /// <summary>이름과 내용이 한글 / 깊은 폴더 / 0바이트 / 같은 내용 둘을 모두 포함하는 fixture.</summary>
        private static Dictionary<string, byte[]> SampleFiles()
        {
            // Both dup entries point to one array, so they share a hash and a blob. The fixture
            // has seven entries in total, and later tests rely on that count of 7.
            byte[] dup = Bytes(31, 4000);
            Dictionary<string, byte[]> f = new Dictionary<string, byte[]>();
            f["Client.exe"] = Bytes(21, 5000);
            f["Login.new"] = Bytes(22, 3000);
            f[@"Resource/데이터/텍스처 a.dds"] = Bytes(23, 150000);
            // A zero-byte file; the install test checks that its blob is never requested.
            f["Resource/empty.bin"] = new byte[0];
            f[@"Resource/Sub/Deep/x.txt"] = Encoding.UTF8.GetBytes("hello 패치");
            f["Resource/dup1.bin"] = dup;
            f["Resource/dup2.bin"] = dup;
            return f;
        }

        /// <summary>
        /// Reports the first key whose local file differs. Files on disk that are not in the
        /// dictionary are not checked.
        /// </summary>
        private static bool FilesMatch(PatchFixture fx, IDictionary<string, byte[]> files, out string why)
        {
            foreach (KeyValuePair<string, byte[]> kv in files)
            {
                if (!FileEquals(fx.Local(kv.Key), kv.Value)) { why = kv.Key; return false; }
            }
            why = "";
            return true;
        }

        /// <summary>
        /// Publishes the given version and runs one normal update, with check mode and dry-run both
        /// off. This gives the later scenarios an installed baseline.
        /// </summary>
        private static UpdateResult Install(PatchFixture fx, long version, IDictionary<string, byte[]> files)
        {
            fx.Publish(version, files);
            return fx.Make(false, false).Run();
        }

        // ---- 서명 확인 ------------------------------------------

        private static void PatchSignature()
        {
            Section("패치 V3: 서명 확인 (실패하면 아무것도 받지 않고 로컬은 그대로)");

            // 1) 기본 공개키. 런처 소스에 들어 간 것과 같아야 합니다.
            Check(new UpdateManager().PublicKeyBase64 == "ONEO847zQmr3AhVvrzTrKaBmnKfBs19+9IZY4ZTFBTU4pIQC+cUpMAEaKyd0jX7j3MNK5ZfeHml3WU/L/SMPnw==",
                "PublicKeyBase64 기본값 = 내장 상수", "다름");

            // 2) ECDSA 경로와 관리 코드 경로가 같은 결과를 냅니다. 관리 코드 경로는
            //    SimulateEcdsaFailure 로 강제로 전환해 검증합니다.
            string pub, priv;
            // A second key pair is made only to show that a valid signature fails when checked
            // against another public key.
            PatchCore.KeyGen.Generate(out priv, out pub);
            string pub2, priv2;
            PatchCore.KeyGen.Generate(out priv2, out pub2);
            byte[] msg = Encoding.UTF8.GetBytes("{\"format\":1,\"version\":1,\"files\":[]}");
            string sig = PatchCore.ManifestSigner.Sign(msg, priv);
            byte[] tampered = (byte[])msg.Clone();
            // Flipping the low bit of byte 3 gives a message of the same length with different
            // content.
            tampered[3] ^= 1;
            bool fast = PatchCore.ManifestVerifier.Verify(msg, sig, pub);
            // fastBad is true if the verifier wrongly accepts either the altered message or the
            // other key; it must stay false.
            bool fastBad = PatchCore.ManifestVerifier.Verify(tampered, sig, pub) || PatchCore.ManifestVerifier.Verify(msg, sig, pub2);
            List<string> gateLog = new List<string>();
            // The log hook collects the verifier's messages so the simulated ECDsa failure can be
            // seen.
            PatchCore.ManifestVerifier.Log = s => gateLog.Add(s);
            // Forces Verify to take the managed-code path instead of ECDsa for the calls in the
            // try block.
            PatchCore.ManifestVerifier.SimulateEcdsaFailure = true;
            bool slow, slowBad;
            try
            {
                slow = PatchCore.ManifestVerifier.Verify(msg, sig, pub);
                slowBad = PatchCore.ManifestVerifier.Verify(tampered, sig, pub) || PatchCore.ManifestVerifier.Verify(msg, sig, pub2);
            }
            finally
            {
                // Both statics are reset in finally so that later scenarios go back to the ECDsa
                // path with no log hook, even if a check throws.
                PatchCore.ManifestVerifier.SimulateEcdsaFailure = false;
                PatchCore.ManifestVerifier.Log = null;
            }
            // Both paths must accept the valid message and reject the two bad cases, with results
            // that match case by case.
            Check(fast && !fastBad && slow == fast && slowBad == fastBad,
                "ECDsa 경로와 관리 코드 경로가 같은 결과 (정상 통과, 변조/다른 키 거부)",
                string.Format("{0} {1} {2} {3}", fast, fastBad, slow, slowBad));
            // Shows the forced failure went through Log with the text "ECDsa failed" rather than
            // being hidden.
            Check(gateLog.Exists(l => l.Contains("ECDsa failed")), "ECDsa 예외가 로그 훅으로 전달됨", string.Join("|", gateLog));

            // The local folder holds only the old Client.exe, while the server publishes version
            // 1111 with a changed Client.exe and a new Data/a.bin. Each failure case below must
            // leave this snapshot as it is.
            PatchFixture fx = new PatchFixture("sig");
            Dictionary<string, byte[]> oldFiles = new Dictionary<string, byte[]>();
            oldFiles["Client.exe"] = Bytes(1, 777);
            Dictionary<string, byte[]> newFiles = new Dictionary<string, byte[]>();
            newFiles["Client.exe"] = Bytes(2, 999);
            newFiles["Data/a.bin"] = Bytes(3, 100);
            File.WriteAllBytes(fx.Local("Client.exe"), oldFiles["Client.exe"]);
            fx.Publish(1111, newFiles);
            Dictionary<string, string> before = Snap(fx.Folder.Root);
            // The valid manifest and signature are kept so each case can restore them after
            // changing one part.
            byte[] validManifest = fx.Server.Files["manifest.json"];
            byte[] validSig = fx.Server.Files["manifest.sig"];

            // Clears the request log, runs a manager from make, and checks four things: Status is
            // Failed with errPart in the message, no blob was requested, the folder still matches
            // the snapshot, and no state file was written.
            Action<string, Func<UpdateManager>, string> expectFail = (what, make, errPart) =>
            {
                fx.Server.ClearStats();
                UpdateResult r = make().Run();
                Check(r.Status == UpdateStatus.Failed && r.Error.Contains(errPart),
                    what + ": Failed, 메시지에 \"" + errPart + "\"", r.Status + " / " + r.Error);
                Check(!fx.Server.AnyBlobRequested(), what + ": blob 을 받지 않음", Join(fx.Server.Requests));
                Check(SameSnap(before, Snap(fx.Folder.Root)) && !File.Exists(fx.StatePath),
                    what + ": 로컬 파일 그대로 (상태 파일도 없음)", "바뀜");
            };

            // 3) 매니페스트 변조.
            List<byte> tamperedManifest = new List<byte>(validManifest);
            // Adding one space after the JSON changes the signed bytes without breaking parsing,
            // so only the signature check can catch it.
            tamperedManifest.Add((byte)' ');
            fx.Server.Files["manifest.json"] = tamperedManifest.ToArray();
            expectFail("매니페스트 변조", () => fx.Make(false, false), "서명이 올바르지 않습니다");

            // 4) 서명 변조.
            fx.Server.Files["manifest.json"] = validManifest;
            // A genuine signature made with the fixture's own private key, but over different
            // bytes. This shows the check binds the signature to this manifest.
            fx.Server.Files["manifest.sig"] = Encoding.UTF8.GetBytes(PatchCore.ManifestSigner.Sign(new byte[] { 1, 2, 3 }, fx.PrivateKey));
            expectFail("서명 변조", () => fx.Make(false, false), "서명이 올바르지 않습니다");

            // 5) base64 가 아닌 서명.
            fx.Server.Files["manifest.sig"] = Encoding.UTF8.GetBytes("this is not base64 !!");
            expectFail("서명이 base64 가 아님", () => fx.Make(false, false), "서명이 올바르지 않습니다");
            // Restores the valid signature so the remaining cases fail only on the key.
            fx.Server.Files["manifest.sig"] = validSig;

            // 6) 다른 공개키로 서버의 것을 확인 — 거부.
            string otherPrivate, otherPublic;
            PatchCore.KeyGen.Generate(out otherPrivate, out otherPublic);
            // The server data is valid here; only the manager's public key is replaced after Make.
            expectFail("다른 공개키", () => { UpdateManager m = fx.Make(false, false); m.PublicKeyBase64 = otherPublic; return m; }, "서명이 올바르지 않습니다");

            // 7) 공개키 미설정 — 아무것도 하지 않고 실패.
            expectFail("공개키 미설정", () => { UpdateManager m = fx.Make(false, false); m.PublicKeyBase64 = ""; return m; }, "공개키가 설정되지 않았습니다");
            // With no key set, the run fails before any request is made, including manifest.json.
            Check(fx.Server.Requests.Count == 0, "공개키 미설정: 서버에 아무것도 요청하지 않음", Join(fx.Server.Requests));

            // 8) 내장 설정과 같은 서명은 그대로 통과해 실제로 동작합니다.
            UpdateResult ok = fx.Make(false, false).Run();
            // After all the failed runs, the untouched valid setup still succeeds. This shows
            // those failures left nothing that blocks a later update.
            Check(ok.Status == UpdateStatus.Success && FileEquals(fx.Local("Client.exe"), newFiles["Client.exe"]),
                "정상 서명: 성공하고 파일이 바뀜", ok.Status + " " + ok.Error);
        }

        // ---- 전체 설치와 재실행 -----------------------------

        private static void PatchFullInstallAndRerun()
        {
            Section("패치 V3: 새 폴더 전체 설치 / 두 번째 실행");
            PatchFixture fx = new PatchFixture("full");
            Dictionary<string, byte[]> files = SampleFiles();
            fx.Publish(1111, files);
            List<UpdateProgress> progress = new List<UpdateProgress>();
            UpdateManager mgr = fx.Make(false, false);
            mgr.Progress = p => progress.Add(p);
            UpdateResult r = mgr.Run();

            // All 7 SampleFiles entries appear in the manifest, including both dup files with the
            // same content.
            Check(r.Status == UpdateStatus.Success && r.ManifestVersion == 1111 && r.ManifestFileCount == 7,
                "설치: 성공, 매니페스트 버전 1111 / 7개", r.Status + " " + r.Error);
            Check(r.DownloadedCount == 7 && r.UnchangedCount == 0 && r.DeletedCount == 0,
                "설치: 7개 받음 / 그대로 0 / 지움 0",
                r.DownloadedCount + " / " + r.UnchangedCount + " / " + r.DeletedCount);
            string why;
            Check(FilesMatch(fx, files, out why), "설치: 한글 이름 / 깊은 폴더 / 0바이트 / 같은 내용 둘 포함 전부 내용이 같음", "다름: " + why);
            Check(File.Exists(fx.Local("Resource/empty.bin")) && new FileInfo(fx.Local("Resource/empty.bin")).Length == 0,
                "설치: 0바이트 파일이 만들어짐", "없음");
            // BlobRelativePath of the empty-content hash is the path the zero-byte file would use.
            // It must not appear in the request log.
            Check(!fx.Server.Requests.Contains(PatchCore.PathRules.BlobRelativePath(PatchFixture.Sha(new byte[0]))),
                "설치: 0바이트 파일의 blob 은 요청하지 않음", Join(fx.Server.Requests));
            // Login.new is part of the sample set, so a fresh install must report LoginUpdated.
            Check(r.LoginUpdated, "Login.new 를 받았으면 LoginUpdated", "false");
            // 매니페스트에 version.dat 가 없으면 런처가 버전 파일을 만들지 않습니다.
            Check(fx.Folder.ReadVersion() == 0 && !File.Exists(fx.Folder.VersionFilePath),
                "version.dat 가 매니페스트에 없으면 런처가 버전 파일을 만들지 않음", fx.Folder.ReadVersion().ToString());

            // DownloadTotalBytes is the sum of csize (compressed sizes), and the bytes actually
            // downloaded must be above zero but no more than that sum.
            Check(r.DownloadedBytes > 0 && r.DownloadedBytes <= r.DownloadTotalBytes,
                "받은 바이트가 기록됨 (<= csize 합)", r.DownloadedBytes + " / " + r.DownloadTotalBytes);

            PatchCore.PatchState st = PatchCore.PatchState.Load(fx.StatePath);
            Check(st.Version == 1111 && st.Files.Count == 7, "patch_state.json: 버전 1111 / 7개", st.Version + " / " + st.Files.Count);
            PatchCore.StateFile texture = st.TryGet(@"Resource/데이터/텍스처 a.dds");
            // The state entry stores size, SHA-256 and the mtime ticks of the written file. The
            // normal-mode cache relies on those three values.
            Check(texture != null && texture.Size == 150000
                && texture.Sha256 == PatchFixture.Sha(files[@"Resource/데이터/텍스처 a.dds"])
                && texture.MtimeUtcTicks == new FileInfo(fx.Local(@"Resource/데이터/텍스처 a.dds")).LastWriteTimeUtc.Ticks,
                "patch_state.json: 크기 / mtime / 해시가 실제 파일과 같음", "다름");
            Check(Leftovers(fx.Folder.Root).Length == 0, "임시 파일이 남지 않음", Join(Leftovers(fx.Folder.Root)));

            // 진행률: 0~100 사이, 단계마다 한 번 이상, 마지막은 Done 100%.
            HashSet<UpdateStage> stages = new HashSet<UpdateStage>();
            // pctOk goes false if any report falls outside 0 to 100. The stages set records which
            // stages appeared at least once.
            bool pctOk = true;
            foreach (UpdateProgress p in progress)
            {
                stages.Add(p.Stage);
                if (p.TotalPercent < 0 || p.TotalPercent > 100) pctOk = false;
            }
            Check(stages.Contains(UpdateStage.Manifest) && stages.Contains(UpdateStage.Compare) && stages.Contains(UpdateStage.Download)
                && stages.Contains(UpdateStage.Extract) && stages.Contains(UpdateStage.Done) && pctOk
                && progress.Count > 0 && progress[progress.Count - 1].Stage == UpdateStage.Done && progress[progress.Count - 1].TotalPercent == 100,
                "진행률: Manifest / Compare / Download / Extract / Done 단계, 0~100%, 마지막은 100%", Join(ToStrings(stages)));

            // 두 번째 실행: 받지 않음, manifest / sig 만 다시 받음.
            fx.Server.ClearStats();
            // With the state file matching, the second run needs only manifest.json and
            // manifest.sig, which makes exactly 2 requests.
            UpdateResult r2 = fx.Make(false, false).Run();
            Check(r2.Status == UpdateStatus.Success && r2.DownloadedCount == 0 && r2.UnchangedCount == 7 && r2.DeletedCount == 0,
                "두 번째 실행: 받는 것 0 / 그대로 7", r2.Status + " " + r2.DownloadedCount + " / " + r2.UnchangedCount);
            Check(!fx.Server.AnyBlobRequested() && fx.Server.Requests.Count == 2,
                "두 번째 실행: manifest.json / manifest.sig 만 요청", Join(fx.Server.Requests));
            Check(!r2.LoginUpdated, "두 번째 실행: LoginUpdated 아님", "true");
            Check(PatchCore.PatchState.Load(fx.StatePath).Files.Count == 7, "두 번째 실행 뒤에도 상태 7개", "다름");

            // 상태 파일이 없으면 해시를 계산해 같다고 봅니다.
            File.Delete(fx.StatePath);
            fx.Server.ClearStats();
            // With no state file, the files are hashed; all 7 match, nothing is downloaded, and
            // the state file is written again.
            UpdateResult r3 = fx.Make(false, false).Run();
            Check(r3.Status == UpdateStatus.Success && r3.DownloadedCount == 0 && r3.UnchangedCount == 7 && File.Exists(fx.StatePath),
                "상태 파일이 없어도: 해시를 계산해 전부 같다고 보고 상태를 새로 만듦",
                r3.Status + " " + r3.DownloadedCount + " / " + r3.UnchangedCount);

            // 파일이 없으면 그것만 받습니다.
            File.Delete(fx.Local("Client.exe"));
            fx.Server.ClearStats();
            // Only the missing Client.exe is downloaded, so DownloadedCount is 1.
            UpdateResult r4 = fx.Make(false, false).Run();
            Check(r4.Status == UpdateStatus.Success && r4.DownloadedCount == 1 && FileEquals(fx.Local("Client.exe"), files["Client.exe"]),
                "파일이 없으면 그것만 받음", r4.Status + " " + r4.DownloadedCount);
        }

        private static IEnumerable<string> ToStrings(IEnumerable<UpdateStage> stages)
        {
            foreach (UpdateStage s in stages) { yield return s.ToString(); }
        }

        // ---- 일반 모드 / 검사 모드 --------------------------------------

        private static void PatchCheckModeVsNormalMode()
        {
            // Shows that normal mode trusts the size and mtime cache while check mode rehashes
            // every file.
            Section("패치 V3: 일반 모드(상태 캐시) vs 파일 검사 모드");
            PatchFixture fx = new PatchFixture("check");
            Dictionary<string, byte[]> files = SampleFiles();
            Install(fx, 1111, files);
            string target = fx.Local("Client.exe");
            // Mono 는 mtime 을 µs 까지만 되돌린다 — 되돌릴 수 있는 값으로 맞춰 상태에 먼저 기록한다 (Windows 에서는 그대로).
            File.SetLastWriteTimeUtc(target, File.GetLastWriteTimeUtc(target)); fx.Make(false, false).Run();
            DateTime originalMtime = File.GetLastWriteTimeUtc(target);
            // Flipping byte 100 keeps the size at 5000 bytes, so only the hash can show the
            // change.
            byte[] corrupted = (byte[])files["Client.exe"].Clone();
            corrupted[100] ^= 0xFF;
            File.WriteAllBytes(target, corrupted);
            File.SetLastWriteTimeUtc(target, originalMtime);   // size 와 mtime 이 같으면 캐시가 잡지 못함

            // 일반 모드: 캐시가 맞다고 보고 건너뜀 (문서화된 동작).
            fx.Server.ClearStats();
            // Normal mode sees the same size and mtime as in the state file and skips the file, so
            // the corrupted content stays.
            UpdateResult normal = fx.Make(false, false).Run();
            Check(normal.Status == UpdateStatus.Success && normal.DownloadedCount == 0 && FileEquals(target, corrupted),
                "일반 모드: size 와 mtime 이 같은 변조는 캐시 때문에 못 잡음 (문서화된 동작)",
                normal.Status + " " + normal.DownloadedCount);

            // 검사 모드: 해시를 새로 계산해 바로 잡음.
            fx.Server.ClearStats();
            // Check mode is the first Make argument. It rehashes, finds Client.exe wrong,
            // downloads that one file, and leaves the other 6 unchanged.
            UpdateResult check = fx.Make(true, false).Run();
            Check(check.Status == UpdateStatus.Success && check.DownloadedCount == 1 && check.UnchangedCount == 6
                && FileEquals(target, files["Client.exe"]),
                "검사 모드: 같은 크기 변조도 잡아서 그 파일만 복구",
                check.Status + " " + check.DownloadedCount + " / " + check.UnchangedCount);
            Check(PatchCore.PatchState.Load(fx.StatePath).Version == 1111, "검사 모드 뒤 상태 파일은 정상 (버전 1111)", "다름");

            // 크기가 다르면 일반 모드도 바로 받습니다.
            File.WriteAllBytes(target, new byte[] { 1, 2, 3 });
            // Writing 3 bytes over a 5000-byte file changes the size, so normal mode downloads it
            // without checking the cache.
            UpdateResult sizeDiff = fx.Make(false, false).Run();
            Check(sizeDiff.Status == UpdateStatus.Success && sizeDiff.DownloadedCount == 1 && FileEquals(target, files["Client.exe"]),
                "일반 모드: 크기가 다르면 바로 받음", sizeDiff.Status + " " + sizeDiff.DownloadedCount);

            // mtime 이 달라지면 캐시가 무효 → 해시가 달라 그 파일만 받음.
            File.WriteAllBytes(target, corrupted);
            // Same size but an mtime 5 minutes later makes the cache entry stale, so the file is
            // hashed, the mismatch is found, and one file is downloaded.
            File.SetLastWriteTimeUtc(target, originalMtime.AddMinutes(5));
            UpdateResult mtimeDiff = fx.Make(false, false).Run();
            Check(mtimeDiff.Status == UpdateStatus.Success && mtimeDiff.DownloadedCount == 1 && FileEquals(target, files["Client.exe"]),
                "일반 모드: mtime 이 달라 캐시가 무효면 해시를 새로 계산해 잡음", mtimeDiff.Status + " " + mtimeDiff.DownloadedCount);
        }

        // ---- dry-run ----------------------------------------------------

        private static void PatchDryRun()
        {
            Section("패치 V3: dry-run");
            PatchFixture fx = new PatchFixture("dry");
            Dictionary<string, byte[]> files = SampleFiles();
            fx.Publish(1111, files);
            // Writing "5" as the version lets the test confirm that dry-run does not touch
            // version.dat.
            File.WriteAllText(fx.Folder.VersionFilePath, "5");
            Dictionary<string, string> before = Snap(fx.Folder.Root);
            // The second Make argument turns on dry-run: the manifest is fetched and compared, but
            // nothing is downloaded or written.
            UpdateResult r = fx.Make(false, true).Run();
            // Downloads lists all 7 planned files, yet DownloadedCount stays 0.
            Check(r.Status == UpdateStatus.Success && r.Downloads.Count == 7 && r.ManifestVersion == 1111 && r.DownloadedCount == 0,
                "dry-run: 성공, 받을 파일 7개 목록만", r.Status + " " + r.Error + " " + r.Downloads.Count);
            Check(!fx.Server.AnyBlobRequested() && SameSnap(before, Snap(fx.Folder.Root)) && fx.Folder.ReadVersion() == 5,
                "dry-run: blob 을 받지 않고 폴더 / 상태 / version.dat 가 그대로", Join(fx.Server.Requests));
        }

        // ---- 깨진 blob ------------------------------------

        private static void PatchBrokenBlob()
        {
            Section("패치 V3: 깨진 blob (해시 불일치) → 실패, 기존 파일 / 상태 그대로");
            PatchFixture fx = new PatchFixture("broken");
            Dictionary<string, byte[]> oldFiles = SampleFiles();
            Install(fx, 1111, oldFiles);

            // 버전 1112: Client.exe 변경 + 새 파일. 새 파일의 blob 을 다른 내용으로 바꿔치기합니다.
            Dictionary<string, byte[]> newFiles = SampleFiles();
            // Version 1112 changes Client.exe and adds Resource/new.bin. The other five files
            // match what is installed.
            newFiles["Client.exe"] = Bytes(41, 6000);
            newFiles["Resource/new.bin"] = Bytes(42, 20000);
            fx.Publish(1112, newFiles);
            string blobName = PatchCore.PathRules.BlobRelativePath(PatchFixture.Sha(newFiles["Resource/new.bin"]));
            // The replacement is valid gzip of the same length with different content, so it
            // unpacks fine and only the hash check rejects it.
            fx.Server.Files[blobName] = PatchFixture.Gzip(Bytes(99, 20000));

            Dictionary<string, string> before = Snap(fx.Folder.Root);
            // The raw state bytes are saved so the test can show patch_state.json was not
            // rewritten.
            byte[] stateBefore = File.ReadAllBytes(fx.StatePath);
            fx.Server.ClearStats();
            UpdateResult r = fx.Make(false, false).Run();
            Check(r.Status == UpdateStatus.Failed && r.Error.Contains("패치 목록과 다릅니다") && r.Error.Contains("Resource/new.bin"),
                "해시 불일치: Failed, 메시지에 파일 이름", r.Status + " / " + r.Error);
            // The bad blob is requested exactly MaxAttempts times, once per retry, before the run
            // gives up.
            Check(fx.Server.CountRequests(blobName) == UpdateManager.MaxAttempts,
                "해시 불일치: 파일당 " + UpdateManager.MaxAttempts + "번 시도", fx.Server.CountRequests(blobName).ToString());

            // 실패하면 다른 파일을 받았어도 게임 폴더의 기존 파일을 교체하지 않습니다.
            Check(SameSnap(before, Snap(fx.Folder.Root)), "해시 불일치: 게임 폴더의 기존 파일이 하나도 안 바뀜 (다른 파일은 받았어도 교체 안 함)", "바뀜");
            // Length and SHA-256 of patch_state.json must both match the saved copy.
            Check(File.ReadAllBytes(fx.StatePath).Length == stateBefore.Length
                && PatchFixture.Sha(File.ReadAllBytes(fx.StatePath)) == PatchFixture.Sha(stateBefore),
                "해시 불일치: patch_state.json 그대로", "바뀜");
            // The failing file's .patchtmp and all .part files are gone. Other files' verified
            // .patchtmp may remain, which is why Leftovers is only used in the message.
            Check(LeftoverParts(fx.Folder.Root).Length == 0 && !File.Exists(fx.Local("Resource/new.bin") + ".patchtmp"),
                "해시 불일치: 깨진 파일의 임시 파일 / .part 는 지워짐 (다른 파일의 확인된 .patchtmp 는 다음 실행용으로 남음)", Join(Leftovers(fx.Folder.Root)));

            // gzip 으로 풀리지 않는 blob 도 실패이고, 임시 파일 / .part 가 남지 않으며 기존 파일도 그대로입니다.
            fx.Server.Files[blobName] = Bytes(98, 5000);
            UpdateResult notGzip = fx.Make(false, false).Run();
            Check(notGzip.Status == UpdateStatus.Failed && notGzip.Error.Contains("gzip")
                && SameSnap(before, Snap(fx.Folder.Root)) && LeftoverParts(fx.Folder.Root).Length == 0
                && !File.Exists(fx.Local("Resource/new.bin") + ".patchtmp"),
                "gzip 이 아닌 blob: Failed, 폴더 그대로, 임시 파일 없음", notGzip.Status + " / " + notGzip.Error);

            // 서버에서 사라진 blob (404).
            fx.Server.Files.Remove(blobName);
            UpdateResult missing = fx.Make(false, false).Run();
            Check(missing.Status == UpdateStatus.Failed && missing.Error.Contains("404")
                && SameSnap(before, Snap(fx.Folder.Root)),
                "blob 404: Failed, 폴더 그대로", missing.Status + " / " + missing.Error);

            // 올바른 blob 으로 바꾸면 성공합니다.
            fx.Server.Files[blobName] = PatchFixture.Gzip(newFiles["Resource/new.bin"]);
            UpdateResult ok = fx.Make(false, false).Run();
            string why;
            Check(ok.Status == UpdateStatus.Success && FilesMatch(fx, newFiles, out why)
                && PatchCore.PatchState.Load(fx.StatePath).Version == 1112,
                "blob 을 고치면 성공하고 상태 버전 1112", ok.Status + " " + ok.Error);
        }
    }
}
