/*
 * These routines drive the patch updater through edge cases against a fake server held by a
 * PatchFixture, and assert on what comes out: retries, resumed partial downloads, deletions,
 * platform-tagged files, unsafe manifest paths, cancellation and manifest version bounds. Each
 * scenario publishes content or a hand-built manifest to the fixture's server and sets its fault
 * knobs (FailTimes, CutAfterBytes, CutTimes, IgnoreRange, DelayMs). It then runs an updater from
 * Make and checks the result counts, a before/after folder snapshot, the state file and the
 * server's request log through Check. Most scenarios use a fresh fixture. A second run on the same
 * fixture is used only to test what one run leaves behind for the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LauncherNet.Patch;
using PatchCore;

namespace LauncherNet
{
    internal static partial class SelfTest
    {
        /// <summary>
        /// Covers the retry budget, leaving the folder untouched once retries run out, reusing
        /// verified .patchtmp files on the next run, rejecting a stale .patchtmp, and writing the
        /// crash log.
        /// </summary>
        private static void PatchRetry()
        {
            Section("패치 V3: 중간에 끊김 → 재시도");
            PatchFixture fx = new PatchFixture("retry");
            // The two files get different first arguments to Bytes, so they hash to separate blobs
            // and a fault can target one of them alone.
            Dictionary<string, byte[]> files = new Dictionary<string, byte[]> { { "a.bin", Bytes(51, 3000) }, { "b.bin", Bytes(52, 4000) } };
            fx.Publish(1111, files);

            // The server's fault tables are keyed by blob path, which comes from the content's
            // sha256, so this makes only a.bin fail.
            string blobA = PathRules.BlobRelativePath(PatchFixture.Sha(files["a.bin"]));
            // Two failures followed by one good response means the check expects exactly three
            // requests for this blob: fail, fail, success.
            fx.Server.FailTimes[blobA] = 2;
            var r1 = fx.Make(false, false).Run();
            string err;
            Check(r1.Status == UpdateStatus.Success && FilesMatch(fx, files, out err) && fx.Server.CountRequests(blobA) == 3,
                  "끊김 2번 뒤 3번째 시도에 성공 (요청 3번)", r1.Status + " " + r1.Error + " / 요청 " + fx.Server.CountRequests(blobA));

            // 재시도 횟수를 넘기면 실패하고, 아무것도 바꾸지 않는다.
            PatchFixture fx2 = new PatchFixture("retry2");
            fx2.Publish(1111, files);
            // Setting the failure count to MaxAttempts makes every attempt fail, so the request
            // count must equal MaxAttempts exactly, with no extra attempt past the budget.
            fx2.Server.FailTimes[blobA] = UpdateManager.MaxAttempts;
            // Snapshot taken before the run so the check can show a failed run changed no file in
            // the game folder.
            Dictionary<string, string> s2 = Snap(fx2.Folder.Root);
            var r2 = fx2.Make(false, false).Run();
            // A failed run must not write version.dat (it still reads 0) and must not create the
            // state file.
            Check(r2.Status == UpdateStatus.Failed && fx2.Server.CountRequests(blobA) == UpdateManager.MaxAttempts
                  && SameSnap(s2, Snap(fx2.Folder.Root)) && fx2.Folder.ReadVersion() == 0 && !File.Exists(fx2.StatePath),
                  "끊김 6번: Failed (6번 시도), 폴더 / 상태 / 버전 그대로", r2.Status + " " + r2.Error + " / 요청 " + fx2.Server.CountRequests(blobA));

            // Read from a newly constructed UpdateManager, so these are the default backoff delays
            // in milliseconds: five waits of 1 s, 2 s, 4 s, 8 s and 15 s.
            int[] delays = new UpdateManager().RetryDelaysMs;
            Check(delays.Length == 5 && delays[0] == 1000 && delays[1] == 2000 && delays[2] == 4000 && delays[3] == 8000 && delays[4] == 15000,
                  "재시도 대기 기본값 1s / 2s / 4s / 8s / 15s", string.Join(",", Array.ConvertAll(delays, x => x.ToString())));

            // 한 파일만 실패시켜 .patchtmp 가 남게 한다.
            PatchFixture fxReuse = new PatchFixture("reuse");
            // Four files, so that some can finish and be verified before d.bin exhausts its
            // attempts.
            Dictionary<string, byte[]> reuseFiles = new Dictionary<string, byte[]> {
                { "a.bin", Bytes(61, 3000) }, { "b.bin", Bytes(62, 4000) }, { "c.bin", Bytes(63, 5000) }, { "d.bin", Bytes(64, 6000) } };
            fxReuse.Publish(1111, reuseFiles);
            string blobD = PathRules.BlobRelativePath(PatchFixture.Sha(reuseFiles["d.bin"]));
            // Only d.bin fails on every attempt. Whatever finished before that should stay on disk
            // as a verified .patchtmp.
            fxReuse.Server.FailTimes[blobD] = UpdateManager.MaxAttempts;
            var r3 = fxReuse.Make(false, false).Run();
            // The pattern can also match .patchtmp.part resume pieces, so those are filtered out.
            // Only whole verified .patchtmp files are counted.
            int leftover = Directory.GetFiles(fxReuse.Folder.Root, "*.patchtmp", SearchOption.TopDirectoryOnly)
                                    .Count(p => !p.EndsWith(".patchtmp.part", StringComparison.OrdinalIgnoreCase));
            // The check accepts one or more leftovers because it does not fix which of a, b and c
            // finish first. d.bin must have none, and a.bin must not have been moved into place.
            Check(r3.Status == UpdateStatus.Failed && leftover >= 1
                  && !File.Exists(fxReuse.Local("d.bin") + ".patchtmp") && !File.Exists(fxReuse.Local("a.bin")) && !File.Exists(fxReuse.StatePath),
                  "중간 실패: 확인된 .patchtmp 는 남고 실패한 파일의 것은 없으며 대상 파일 / 상태는 그대로",
                  r3.Status + " / 남은 .patchtmp " + leftover);

            // 실패를 풀고 요청 기록을 지운 뒤 다시 실행한다.
            fxReuse.Server.FailTimes.Remove(blobD);
            // Clears the request log so the counts below cover only the second run.
            fxReuse.Server.ClearStats();
            var r4 = fxReuse.Make(false, false).Run();
            int requestsForReused = 0;
            // Sums the requests for the three files that could have been left as .patchtmp.
            foreach (string name in new[] { "a.bin", "b.bin", "c.bin" })
                requestsForReused += fxReuse.Server.CountRequests(PathRules.BlobRelativePath(PatchFixture.Sha(reuseFiles[name])));
            // ReusedCount must equal the leftover count from the failed run. d.bin, now unblocked,
            // is fetched in a single request.
            Check(r4.Status == UpdateStatus.Success && FilesMatch(fxReuse, reuseFiles, out err) && r4.ReusedCount == leftover
                  && fxReuse.Server.CountRequests(blobD) == 1,
                  "다음 실행: 남은 .patchtmp 를 서버에서 다시 받지 않고 쓰고(" + leftover + "개), 못 받은 파일만 받아 성공",
                  r4.Status + " " + r4.Error + " / 재사용 " + r4.ReusedCount + " / d 요청 " + fxReuse.Server.CountRequests(blobD));
            // Each of a, b and c needs either one download or one reuse. For example, with two
            // leftovers the three files together should show 3 - 2 = 1 request.
            Check(requestsForReused == 3 - r4.ReusedCount,
                  "재사용한 파일은 요청이 없음 (a, b, c 의 요청 합 = 3 - 재사용 수)",
                  "요청 합 " + requestsForReused + ", 재사용 " + r4.ReusedCount);
            // After a successful run, neither .patchtmp nor .part files may remain.
            Check(Leftovers(fxReuse.Folder.Root).Length == 0, "성공하면 .patchtmp 가 남지 않음", Join(Leftovers(fxReuse.Folder.Root)));

            // 해시가 다른 .patchtmp 는 쓰지 않고 버린 뒤 서버에서 새로 받는다.
            PatchFixture fxStale = new PatchFixture("reuse_stale");
            fxStale.Publish(1111, reuseFiles);
            // A planted .patchtmp with the right length (3000) but different content, so only the
            // hash check can tell it is stale.
            File.WriteAllBytes(fxStale.Local("a.bin") + ".patchtmp", Bytes(99, 3000));
            fxStale.Server.ClearStats();
            var r5 = fxStale.Make(false, false).Run();
            // The stale file must not count as reused, and a.bin's blob must be fetched exactly
            // once from the server.
            Check(r5.Status == UpdateStatus.Success && FilesMatch(fxStale, reuseFiles, out err) && r5.ReusedCount == 0
                  && fxStale.Server.CountRequests(PathRules.BlobRelativePath(PatchFixture.Sha(reuseFiles["a.bin"]))) == 1,
                  "낡은 .patchtmp: 해시가 달라 쓰지 않고 서버에서 새로 받아 성공",
                  r5.Status + " " + r5.Error + " / 재사용 " + r5.ReusedCount);

            // 예기치 않은 종료를 남기는 WriteCrashLog 를 별도 임시 폴더로 직접 호출해 로그 파일이 쓰이는지 확인한다.
            string crashDir = Path.Combine(Path.GetTempPath(), "launcher_crashlog_" + Guid.NewGuid().ToString("N"));
            // The GUID-named directory keeps the crash log away from any real launcher folder. The
            // finally block removes it.
            try
            {
                // baseDir sends the log under crashDir. The check then expects the exception type,
                // its message and the terminating flag in the text.
                Program.WriteCrashLog("UnhandledException",
                    new InvalidOperationException("시험용 예외"), terminating: true, baseDir: crashDir);
                string crashFile = Path.Combine(crashDir, "temp", "launcher_error.log");
                // If the file is missing the body is empty, so the Check fails and reports that
                // instead of throwing.
                string crashBody = File.Exists(crashFile) ? File.ReadAllText(crashFile) : "";
                Check(crashBody.Contains("InvalidOperationException") && crashBody.Contains("시험용 예외")
                      && crashBody.Contains("terminating=True"),
                      "예기치 않은 종료: temp\\launcher_error.log 에 예외가 기록됨", crashBody);
                // A null exception must still produce an entry with the placeholder marker. This
                // second call writes to the same log file.
                Program.WriteCrashLog("UnhandledException", null, terminating: false, baseDir: crashDir);
                string crashBody2 = File.ReadAllText(crashFile);
                Check(crashBody2.Contains("(예외 객체 없음)"), "예외 객체가 없어도 기록됨", "다름");
            }
            finally
            {
                // Cleanup only swallows IOException, so a locked leftover directory does not fail
                // the test.
                try { if (Directory.Exists(crashDir)) Directory.Delete(crashDir, recursive: true); } catch (IOException) { }
            }
        }

        /// <summary>
        /// Covers resuming a cut download from its .patchtmp.part piece with a Range request, and
        /// the fallbacks when a resume cannot be used.
        /// </summary>
        private static void PatchResume()
        {
            Section("패치 V3: 이어받기 (.patchtmp.part + Range)");
            // 200000 bytes, so a cut after 50000 leaves a sizeable partial piece to resume from.
            byte[] big = Bytes(61, 200000);
            Dictionary<string, byte[]> files = new Dictionary<string, byte[]> { { "Data/big.bin", big } };
            string blobKey = PathRules.BlobRelativePath(PatchFixture.Sha(big));

            // 1. 보내는 도중 끊김 → 조각이 남고, 다음 시도는 Range 로 그 뒤부터 받는다.
            PatchFixture fx = new PatchFixture("resume");
            fx.Publish(1111, files);
            // The first response for this blob stops after 50000 bytes. CutTimes limits the cut to
            // one response.
            fx.Server.CutAfterBytes[blobKey] = 50000;
            fx.Server.CutTimes[blobKey] = 1;
            var r1 = fx.Make(false, false).Run();
            string err;
            Check(r1.Status == UpdateStatus.Success && FilesMatch(fx, files, out err),
                  "끊긴 뒤 이어받아 성공", r1.Status + " " + r1.Error);
            // ResumeOffsets records the starting offsets of Range requests. Exactly one resume,
            // starting at 50000 (the length of the kept piece), is expected.
            Check(fx.Server.ResumeOffsets.Count == 1 && fx.Server.ResumeOffsets[0] == 50000,
                  "두 번째 시도는 50000 바이트 뒤부터 이어 받음 (resume=true, 조각 길이 50000)", Join(fx.Server.ResumeOffsets.ConvertAll(x => x.ToString())));
            Check(Leftovers(fx.Folder.Root).Length == 0, "성공하면 .part 조각이 남지 않음", Join(Leftovers(fx.Folder.Root)));

            // 2. 서버가 Range 를 무시하면 조각을 버리고 처음부터 다시 받는다.
            PatchFixture fx2 = new PatchFixture("resume2");
            fx2.Publish(1111, files);
            // With Range ignored the server sends the whole body again. The check expects success
            // with no recorded resume offsets.
            fx2.Server.IgnoreRange = true;
            fx2.Server.CutAfterBytes[blobKey] = 50000;
            fx2.Server.CutTimes[blobKey] = 1;
            var r2 = fx2.Make(false, false).Run();
            Check(r2.Status == UpdateStatus.Success && FilesMatch(fx2, files, out err) && fx2.Server.ResumeOffsets.Count == 0,
                  "서버가 Range 를 무시해도 처음부터 다시 받아 성공", r2.Status + " " + r2.Error);

            // 3. 옛 .part 조각이 엉뚱해도: 조각을 얹어 받은 결과의 해시가 틀리면 조각을 지우고 0부터 다시 받는다.
            //    (조각이 blob 을 이루는 앞부분인지를 따로 확인하거나 머리말을 되짚지는 않는다 — 확정 기록이 없는 조각에는
            //    어차피 기대하는 sha256 이 없고, 남은 길이가 다 차면 그 최종 sha256 과 대조하는 것이 곧 결정적 검사다.)
            PatchFixture fx3 = new PatchFixture("resume3");
            fx3.Publish(1111, files);
            Directory.CreateDirectory(fx3.Local("Data"));
            // A 1000-byte piece with unrelated content. Appending the rest of the blob to it gives
            // a file whose sha256 is wrong, which is how it gets caught.
            File.WriteAllBytes(fx3.Local("Data/big.bin") + ".patchtmp.part", Bytes(62, 1000));   // 200000 보다 작으니 받는 도중 최종 sha256 에서 어긋난다
            fx3.Server.ClearStats();
            var r3 = fx3.Make(false, false).Run();
            // At least two requests are expected: the resume built on the bad piece fails the
            // hash, then a clean download from offset 0 succeeds.
            Check(r3.Status == UpdateStatus.Success && FilesMatch(fx3, files, out err) && fx3.Server.CountRequests(blobKey) >= 2,
                  "엉뚱한 옛 조각이 있어도: 해시가 틀리면 조각을 버리고 처음부터 받아 성공",
                  r3.Status + " " + r3.Error + " / 요청 " + fx3.Server.CountRequests(blobKey));
            Check(Leftovers(fx3.Folder.Root).Length == 0, "옛 조각 처리 뒤 임시 파일 없음", Join(Leftovers(fx3.Folder.Root)));

            // 4. 네트워크 오류로 끊긴 조각(.part)은 남고, 다시 실행하면 남은 조각 뒤부터 이어 받는다.
            PatchFixture fx4 = new PatchFixture("resume4");
            fx4.Publish(1111, files);
            fx4.Server.CutAfterBytes[blobKey] = 50000;
            // Every attempt is cut, so the run fails with a 50000-byte piece left on disk.
            fx4.Server.CutTimes[blobKey] = UpdateManager.MaxAttempts;   // 받는 시도가 전부 끊겨 실패한다
            var r4 = fx4.Make(false, false).Run();
            string partPath = fx4.Local("Data/big.bin") + ".patchtmp.part";
            // A network failure keeps the .part piece, but no finished .patchtmp or target file
            // may exist.
            Check(r4.Status == UpdateStatus.Failed && File.Exists(partPath)
                  && !File.Exists(fx4.Local("Data/big.bin") + ".patchtmp") && !File.Exists(fx4.Local("Data/big.bin")),
                  "네트워크 오류로 실패: .part 조각은 남고 .patchtmp 와 대상 파일은 없음",
                  r4.Status + " / part " + File.Exists(partPath));
            fx4.Server.ClearStats();
            // The check expects this run to resume once from the kept piece and finish the file.
            var r5 = fx4.Make(false, false).Run();
            Check(r5.Status == UpdateStatus.Success && FilesMatch(fx4, files, out err) && fx4.Server.ResumeOffsets.Count == 1,
                  "다음 실행이 남은 조각 뒤부터 이어 받아 성공", r5.Status + " " + r5.Error + " / 이어받기 " + fx4.Server.ResumeOffsets.Count);
        }

        /// <summary>
        /// Covers deleting only files recorded in the previous state, cleanup of emptied folders,
        /// clearing file attributes, and refusing state entries that point outside the folder.
        /// </summary>
        private static void PatchDeletes()
        {
            Section("패치 V3: 삭제 (상태에 있던 파일만) / 빈 폴더 정리 / 속성");
            PatchFixture fx = new PatchFixture("delete");
            Dictionary<string, byte[]> files1 = new Dictionary<string, byte[]> {
                { "keep.bin", Bytes(71, 100) }, { "Old/Sub/gone.bin", Bytes(72, 200) },
                { "Mixed/gone2.bin", Bytes(73, 300) }, { "Mixed/stay.bin", Bytes(74, 400) }, { "attr.bin", Bytes(75, 500) } };
            // Install lays down version 1111 and its state file, so all five files are known to
            // the updater as its own.
            Install(fx, 1111, files1);
            // These user files are never written to the state, so the deletion step must leave
            // them alone.
            Directory.CreateDirectory(fx.Local("UserData"));
            File.WriteAllText(fx.Local("UserData/x.sav"), "save");
            File.WriteAllText(fx.Local("user.cfg"), "cfg");
            File.WriteAllText(fx.Local("Old/Sub/user_in_old.txt"), "mine");
            File.WriteAllText(fx.Local("Old/Sub/gone.bin") + ".bak", "");
            File.Delete(fx.Local("Old/Sub/gone.bin") + ".bak");
            // Read-only and hidden attributes on a file due for deletion must not stop it from
            // being removed.
            File.SetAttributes(fx.Local("Mixed/gone2.bin"), FileAttributes.ReadOnly | FileAttributes.Hidden);
            File.SetAttributes(fx.Local("attr.bin"), FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System);

            // The new version keeps two files unchanged, replaces attr.bin with new content and
            // drops gone.bin and gone2.bin.
            Dictionary<string, byte[]> files2 = new Dictionary<string, byte[]> {
                { "keep.bin", files1["keep.bin"] }, { "Mixed/stay.bin", files1["Mixed/stay.bin"] }, { "attr.bin", Bytes(76, 600) } };
            fx.Publish(1112, files2);
            var r2 = fx.Make(false, false).Run();
            // Expected counts: 2 deleted (gone, gone2), 1 downloaded (attr.bin), 2 unchanged
            // (keep, stay).
            Check(r2.Status == UpdateStatus.Success && r2.DeletedCount == 2 && r2.DownloadedCount == 1 && r2.UnchangedCount == 2,
                  "삭제: 성공, 지움 2 / 받음 1 / 그대로 2", r2.Status + " " + r2.Error + " / " + r2.DeletedCount + " " + r2.DownloadedCount + " " + r2.UnchangedCount);
            Check(!File.Exists(fx.Local("Old/Sub/gone.bin")) && !File.Exists(fx.Local("Mixed/gone2.bin")),
                  "삭제: 새 매니페스트에 없는 파일이 지워짐 (읽기전용 / 숨김 속성이 있어도)", "남아 있음");
            Check(File.Exists(fx.Local("UserData/x.sav")) && File.Exists(fx.Local("user.cfg")) && File.Exists(fx.Local("Old/Sub/user_in_old.txt")),
                  "삭제: 상태에 없던 파일(유저가 만든 것)은 그대로", "지워짐");
            // Old/Sub still holds a user file and Mixed still holds stay.bin, so neither folder
            // may be removed.
            Check(Directory.Exists(fx.Local("Old/Sub")) && Directory.Exists(fx.Local("Mixed")),
                  "삭제: 유저 파일이 든 폴더 / 다른 파일이 든 폴더는 남음", "지워짐");
            // Replacing attr.bin must clear ReadOnly, Hidden and System. Otherwise the new content
            // could not be written over it.
            Check(FileEquals(fx.Local("attr.bin"), files2["attr.bin"]) && (File.GetAttributes(fx.Local("attr.bin")) & (FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System)) == 0,
                  "교체: ReadOnly+Hidden+System 파일을 덮어쓰고 속성이 풀림", "실패");
            // The state now lists exactly keep, stay and the new attr.bin.
            Check(PatchState.Load(fx.StatePath).TryGet("Old/Sub/gone.bin") == null && PatchState.Load(fx.StatePath).Files.Count == 3,
                  "삭제: 상태 파일에서도 빠짐 (3개)", "다름");

            // 비게 된 하위 폴더는 바닥까지 정리하고, 게임 폴더 자체는 지우지 않는다.
            File.Delete(fx.Local("Old/Sub/user_in_old.txt"));
            // The file is installed under a two-level folder and then dropped in the next version,
            // so deleting it empties Empty/Chain and then Empty.
            Dictionary<string, byte[]> files3 = new Dictionary<string, byte[]> { { "keep.bin", files1["keep.bin"] } };
            Dictionary<string, byte[]> files4 = new Dictionary<string, byte[]> {
                { "keep.bin", files1["keep.bin"] }, { "Empty/Chain/a.bin", Bytes(77, 10) } };
            Install(fx, 1113, files4);
            fx.Publish(1114, files3);
            var r4 = fx.Make(false, false).Run();
            // Both emptied levels must be removed, but the game folder root itself must remain.
            Check(r4.Status == UpdateStatus.Success && r4.DeletedCount == 1
                  && !Directory.Exists(fx.Local("Empty/Chain")) && !Directory.Exists(fx.Local("Empty")) && Directory.Exists(fx.Folder.Root),
                  "삭제: 비게 된 하위 폴더 / 상위 폴더가 정리되고 게임 폴더는 남음", r4.Status + " " + r4.Error);
            // 경로 이탈 항목(상태 파일을 변조한 경우)은 지우지 않는다.
            string victim = Path.Combine(_temp, "patch\\outside_victim.txt");
            // A file next to the game folder that a ../ entry would point to.
            File.WriteAllText(victim, "do not delete");
            PatchState badState = PatchState.Load(fx.StatePath);
            // A hand-added state entry that escapes the folder. It is missing from the manifest,
            // so it looks like a deletion candidate.
            badState.Files.Add(new StateFile { Path = "../outside_victim.txt", Size = 1, MtimeUtcTicks = 1, Sha256 = new string('0', 64) });
            // The index is invalidated after editing Files directly, then the state is saved for
            // the next run to load.
            badState.InvalidateIndex(); badState.Save(fx.StatePath);
            var r5 = fx.Make(false, false).Run();
            // The run must still succeed while leaving the outside file in place.
            Check(r5.Status == UpdateStatus.Success && File.Exists(victim),
                  "상태 파일에 경로 이탈 항목이 있어도 게임 폴더 밖은 지우지 않음", r5.Status + " " + r5.Error);
        }

        /// <summary>
        /// Covers x64-tagged manifest entries on 32-bit and 64-bit systems, including how state
        /// carries over between them.
        /// </summary>
        private static void PatchPlatformTag()
        {
            Section("패치 V3: 플랫폼 태그 (x64 파일은 32비트 OS 에서 받지 않고, 손상으로 보지 않고, 지우지 않는다)");
            PatchFixture fx = new PatchFixture("platform");
            byte[] exe32 = Bytes(81, 3000), exe64 = Bytes(82, 4000), data = Bytes(83, 500);
            // Builds the manifest by hand so that Platform can be set. Each blob is stored gzipped
            // under its sha256 key, with Size as the raw length and CSize as the gzipped length.
            Func<Manifest> pub = () => {
                var m = new Manifest { Version = 2001, Created = "2026-10-20T00:00:00Z" };
                foreach (var spec in new[] { Tuple.Create("Client.exe", exe32, (string)null), Tuple.Create("Client64.exe", exe64, "x64"), Tuple.Create("data.bin", data, (string)null) })
                {
                    byte[] c = PatchFixture.Gzip(spec.Item2); string s = PatchFixture.Sha(spec.Item2);
                    fx.Server.Files[PatchFixture.BlobKey(s)] = c;
                    m.Files.Add(new ManifestFile { Path = spec.Item1, Size = spec.Item2.Length, Sha256 = s, CSize = c.Length, Platform = spec.Item3 });
                }
                fx.PublishManifest(m); return m; };
            pub();

            // Is64Os is set directly so the test does not depend on the machine it runs on.
            var m1 = fx.Make(false, false); m1.Is64Os = false;
            var r1 = m1.Run();
            // The x64 entry counts as platform-skipped, leaving 2 applicable entries, and both are
            // downloaded.
            Check(r1.Status == UpdateStatus.Success && r1.PlatformSkippedCount == 1 && r1.ManifestFileCount == 2 && r1.DownloadedCount == 2,
                  "32비트 OS: 성공, 건너뜀 1 / 목록 2 / 받음 2", r1.Status + " " + r1.Error + " / " + r1.PlatformSkippedCount + " " + r1.ManifestFileCount + " " + r1.DownloadedCount);
            Check(File.Exists(fx.Local("Client.exe")) && !File.Exists(fx.Local("Client64.exe")), "32비트 OS: Client.exe 만 있고 Client64.exe 는 없음", "다름");
            // No request may name the x64 file's hash, so the skipped file was never fetched.
            Check(!Join(fx.Server.Requests).Contains(PatchFixture.Sha(exe64)), "32비트 OS: Client64.exe 의 blob 을 요청하지 않음", Join(fx.Server.Requests));

            // 32비트 OS 에서 검사만 해도 건너뜀으로 셈하지, 손상으로 보고하지 않는다.
            var m2 = fx.Make(true, false); m2.Is64Os = false;
            var r2 = m2.Run();
            Check(r2.Status == UpdateStatus.Success && r2.DownloadedCount == 0 && r2.UnchangedCount == 2 && r2.DeletedCount == 0,
                  "32비트 OS 검사 모드: 받을 것 0 / 그대로 2 / 지움 0", r2.Status + " " + r2.Error + " / " + r2.DownloadedCount + " " + r2.UnchangedCount + " " + r2.DeletedCount);

            // On 64-bit only Client64.exe is new. Client.exe and data.bin are already correct,
            // hence 1 downloaded and 2 unchanged.
            var m3 = fx.Make(false, false); m3.Is64Os = true;
            var r3 = m3.Run();
            Check(r3.Status == UpdateStatus.Success && r3.PlatformSkippedCount == 0 && r3.ManifestFileCount == 3 && r3.DownloadedCount == 1 && r3.UnchangedCount == 2
                  && FileEquals(fx.Local("Client64.exe"), exe64) && FileEquals(fx.Local("Client.exe"), exe32),
                  "64비트 OS: Client64.exe 를 받음 (Client.exe 는 그대로 유지)", r3.Status + " " + r3.Error + " / " + r3.DownloadedCount + " " + r3.UnchangedCount);
            Check(PatchState.Load(fx.StatePath).TryGet("Client64.exe") != null, "64비트 OS: 상태 파일에 Client64.exe 기록", "없음");

            // 64비트 OS 에서 받은 파일을 32비트 OS 에서 다시 실행해도 지우지 않는다 (상태를 이월).
            var m4 = fx.Make(false, false); m4.Is64Os = false;
            var r4 = m4.Run();
            Check(r4.Status == UpdateStatus.Success && r4.DeletedCount == 0
                  && File.Exists(fx.Local("Client64.exe")) && PatchState.Load(fx.StatePath).TryGet("Client64.exe") != null,
                  "64->32비트 OS: Client64.exe 를 지우지 않고 상태 항목도 유지", r4.Status + " " + r4.Error + " / 지움 " + r4.DeletedCount);

            // 매니페스트에서 정말로 빠지면, 이월된 상태로 지워지기도 한다.
            var pub2 = new Manifest { Version = 2002, Created = "2026-10-20T00:00:00Z" };
            // Version 2002 drops Client64.exe entirely, so the carried-over state entry now marks
            // it for deletion.
            pub2.Files.Add(new ManifestFile { Path = "Client.exe", Size = exe32.Length, Sha256 = PatchFixture.Sha(exe32), CSize = PatchFixture.Gzip(exe32).Length });
            pub2.Files.Add(new ManifestFile { Path = "data.bin", Size = data.Length, Sha256 = PatchFixture.Sha(data), CSize = PatchFixture.Gzip(data).Length });
            fx.PublishManifest(pub2);
            var m5 = fx.Make(false, false); m5.Is64Os = false;
            var r5 = m5.Run();
            Check(r5.Status == UpdateStatus.Success && r5.DeletedCount == 1 && !File.Exists(fx.Local("Client64.exe")),
                  "매니페스트에서 빠진 x64 파일은 지워짐 (상태에 이월돼 있었으므로)", r5.Status + " " + r5.Error + " / 지움 " + r5.DeletedCount);
        }

        /// <summary>
        /// Covers manifests that must be rejected when parsed, before any blob is requested or any
        /// file is touched.
        /// </summary>
        private static void PatchUnsafePaths()
        {
            Section("패치 V3: 경로 이탈 매니페스트는 파싱 단계에서 거부");
            // Parent-directory steps, absolute and drive paths, backslashes, empty, doubled or dot
            // segments, and a device-style name are each rejected.
            foreach (string bad in new[] { "../evil.bin", "a/../../evil.bin", "/abs/evil.bin", "C:/evil.bin", "a\\b.bin", "", "a//b.bin", "a/./b.bin", "con:x" })
            {
                PatchFixture fx = new PatchFixture("evil");
                byte[] content = Bytes(81, 100);
                Manifest m = new Manifest { Version = 1, Created = "2026-10-18T00:00:00Z" };
                string s = PatchFixture.Sha(content);
                m.Files.Add(new ManifestFile { Path = bad, Size = content.Length, Sha256 = s, CSize = 50 });
                fx.PublishManifest(m);
                // The blob is really uploaded, so only the path rule can stop the download.
                fx.Server.Files[PathRules.BlobRelativePath(s)] = PatchFixture.Gzip(content);
                // Clears the log so AnyBlobRequested reflects only this run.
                fx.Server.ClearStats();
                Dictionary<string, string> snap = Snap(fx.Folder.Root);
                var r = fx.Make(false, false).Run();
                // The error must be the manifest-read failure, with no blob request, no change to
                // the folder and no file written above the root.
                Check(r.Status == UpdateStatus.Failed && r.Error.Contains("패치 목록을 읽을 수 없습니다") && !fx.Server.AnyBlobRequested()
                      && SameSnap(snap, Snap(fx.Folder.Root)) && !File.Exists(Path.Combine(fx.Folder.Root, "..\\evil.bin")),
                      "서명이 정상이어도 path \"" + bad + "\" 는 거부 (blob 요청 없음)", r.Status + " / " + r.Error);
            }
            // Each case gets a fresh fixture with no blobs and reduces the outcome to "failed" or
            // "ok".
            Func<Manifest, string> tryIt = m => { PatchFixture fx = new PatchFixture("evil2"); fx.PublishManifest(m); return fx.Make(false, false).Run().Status == UpdateStatus.Failed ? "failed" : "ok"; };
            // 64 hex characters, a valid sha256 shape, so only the field under test is malformed.
            string h = new string('a', 64);
            var dup = new Manifest { Version = 1 };
            dup.Files.Add(new ManifestFile { Path = "a.bin", Size = 1, Sha256 = h, CSize = 1 });
            // A path equal to the first except for case must count as a duplicate.
            dup.Files.Add(new ManifestFile { Path = "A.BIN", Size = 1, Sha256 = h, CSize = 1 });
            Check(tryIt(dup) == "failed", "대소문자만 다른 중복 경로 → 거부", "통과함");
            var badHash = new Manifest { Version = 1 };
            badHash.Files.Add(new ManifestFile { Path = "a.bin", Size = 1, Sha256 = "XYZ", CSize = 1 });
            Check(tryIt(badHash) == "failed", "sha256 이 64자리 16진이 아님 → 거부", "통과함");
            // Format 2 with an otherwise empty manifest, so the format value is the only reason to
            // reject.
            var badFormat = new Manifest { Version = 1, Format = 2 };
            Check(tryIt(badFormat) == "failed", "지원하지 않는 format → 거부", "통과함");
        }

        /// <summary>
        /// Covers Terminate during the download and compare stages, and a clean run afterwards.
        /// </summary>
        private static void PatchCancel()
        {
            Section("패치 V3: 취소");
            Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
            // Eight files, enough that the download stage lasts long enough to be interrupted.
            for (int i = 0; i < 8; i++) files["Data/f" + i + ".bin"] = Bytes(100 + i, 2000 + i);
            PatchFixture fx = new PatchFixture("cancel");
            // A prior install means a state file exists whose bytes can be compared after the
            // cancel.
            Install(fx, 1111, new Dictionary<string, byte[]> { { "Data/f0.bin", Bytes(1, 10) } });
            fx.Publish(1112, files);
            // Each response is delayed by 100 ms, so Terminate lands while files are still in
            // flight.
            fx.Server.DelayMs = 100;
            Dictionary<string, string> before = Snap(fx.Folder.Root);
            byte[] stateBefore = File.ReadAllBytes(fx.StatePath);
            var m1 = fx.Make(false, false);
            // The first Download-stage progress report triggers Terminate. The callback captures
            // m1 to call it.
            m1.Progress = p => { if (p.Stage == UpdateStage.Download) m1.Terminate(); };
            var r1 = m1.Run();
            // .patchtmp 는 파일을 확인한 뒤 디스크에 남을 수 있다 — 취소가 “아직 확인하지 않은 .patchtmp 만” 지웠는지로
            // 확인한다 (확인 끝난 .patchtmp 는 있어도 된다, 다음 실행에서 그대로 쓴다). 이어받기 조각(.patchtmp.part)은 한 개도
            // 남지 않는다. 상태 파일은 기존 바이트와 같다.
            Check(r1.Status == UpdateStatus.Cancelled, "받는 도중 Terminate() → Cancelled", r1.Status + " " + r1.Error);
            // No target file changes and no .part piece remains. The state file's sha256 must
            // match its earlier bytes, while verified .patchtmp files may remain.
            Check(SameSnap(before, Snap(fx.Folder.Root)) && LeftoverParts(fx.Folder.Root).Length == 0 && PatchFixture.Sha(File.ReadAllBytes(fx.StatePath)) == PatchFixture.Sha(stateBefore),
                  "취소: 폴더 / 상태가 그대로이고 이어받기 조각이 남지 않음 (확인 끝난 .patchtmp 는 남을 수 있음)", Join(Leftovers(fx.Folder.Root)));
            PatchFixture fx2 = new PatchFixture("cancel2");
            fx2.Publish(1111, files);
            var m2 = fx2.Make(false, false);
            // Terminating at Compare must stop before any blob is requested.
            m2.Progress = p => { if (p.Stage == UpdateStage.Compare) m2.Terminate(); };
            Check(m2.Run().Status == UpdateStatus.Cancelled && !fx2.Server.AnyBlobRequested(), "비교 도중 Terminate() → Cancelled (blob 요청 없음)", "취소되지 않음");
            // 취소 뒤 새로 만들어 돌리면 정상 동작한다.
            var r3 = fx2.Make(false, false).Run();
            // A new manager on the same fixture runs normally after the cancelled one.
            Check(r3.Status == UpdateStatus.Success, "취소 뒤 새 실행은 정상", r3.Status + " " + r3.Error);
        }

        /// <summary>
        /// Covers manifest version bounds and shows the local version.dat is neither compared nor
        /// written.
        /// </summary>
        private static void PatchVersionRange()
        {
            Section("패치 V3: 매니페스트 버전 값");
            Dictionary<string, byte[]> files = new Dictionary<string, byte[]> { { "a.bin", Bytes(5, 50) } };
            // Versions above int.MaxValue (2147483648 is int.MaxValue + 1) or negative must be
            // rejected.
            foreach (long v in new long[] { 3000000000, -1, 2147483648 })
            {
                PatchFixture fx = new PatchFixture("verbad");
                fx.Publish(v, files);
                Dictionary<string, string> snap = Snap(fx.Folder.Root);
                var r = fx.Make(false, false).Run();
                // Rejection happens before downloading: the error mentions the version, nothing is
                // requested or changed, and version.dat still reads 0.
                Check(r.Status == UpdateStatus.Failed && r.Error.Contains("버전") && !fx.Server.AnyBlobRequested() && SameSnap(snap, Snap(fx.Folder.Root)) && fx.Folder.ReadVersion() == 0,
                      "버전 " + v + ": 범위를 넘어 실패, 아무것도 안 받고 안 바뀜", r.Status + " " + r.Error);
            }
            // 경계: int.MaxValue 는 허용. 로컬 버전(version.dat)이 더 커도(서버 롤백) 받는다.
            PatchFixture fx2 = new PatchFixture("verok");
            // The upper bound itself is accepted and reported unchanged as ManifestVersion.
            fx2.Publish(int.MaxValue, files);
            var ok = fx2.Make(false, false).Run();
            Check(ok.Status == UpdateStatus.Success && ok.ManifestVersion == int.MaxValue, "버전 int.MaxValue 는 허용", ok.Status + " " + ok.Error + " " + ok.ManifestVersion);
            PatchFixture fx3 = new PatchFixture("verlocal");
            // The local version is set higher than the published 1111.
            File.WriteAllText(fx3.Folder.VersionFilePath, "99999");
            fx3.Publish(1111, files);
            var local = fx3.Make(false, false).Run();
            // The file is still downloaded, and version.dat keeps 99999 because the updater leaves
            // it alone.
            Check(local.Status == UpdateStatus.Success && local.DownloadedCount == 1 && fx3.Folder.ReadVersion() == 99999,
                  "로컬 버전(99999)이 더 커도 받음 — 버전은 비교에 쓰지 않고 런처가 version.dat 를 건드리지 않음",
                  local.Status + " " + local.DownloadedCount + " " + fx3.Folder.ReadVersion());
        }
    }
}
