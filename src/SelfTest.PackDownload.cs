/*
 * Tests the updater's pack download path against a fake patch server and a fixture folder, and
 * defines two small test servers. Each Pack* test publishes a sample file set with PublishPacked
 * and may damage the served data or the local folder. It then runs an UpdateManager built by the
 * fixture's Make and uses Check to compare the UpdateResult, the server's request log and the
 * files on disk with what the pack rules predict. Between runs ClearStats resets the request log,
 * so PartRequests and BlobRequests describe the latest run. FakeLoginServer returns fixed JSON per
 * path over a loopback HttpListener, and the FakeServer members add request counting and manifest
 * fetching.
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
using System.Web.Script.Serialization;
using LauncherNet.Patch;
using PatchCore;

namespace LauncherNet
{
    /// <summary>
    /// 실제 실패를 흉내 낸 패치 시스템 자동 시험.
    /// </summary>
    internal static partial class SelfTest
    {
        private static readonly Encoding Cp949 = Encoding.GetEncoding(949);

        /// <summary>
        /// A fresh install through packs must make no blob requests and fewer requests in total
        /// than a blob-only install of the same files. Progress reporting is also checked, and a
        /// second run must fetch nothing.
        /// </summary>
        private static void PackFirstInstall()
        {
            Section("조각 묶음: 첫 설치 (낱개 요청 0, 요청 수가 낱개 방식보다 적음)");
            var files = SampleFiles();

            // 낱개 방식이라면 몇 요청이 필요한지: packs 가 없는 같은 시험을 따로 돌려 센다.
            var blobs = new PatchFixture("packfull_blob");
            // A separate fixture without packs gives the baseline request count that the packed
            // install has to beat further down.
            blobs.Publish(1111, files);
            UpdateResult rb = blobs.Make(false, false).Run();
            int blobRequests = blobs.Server.Requests.Count;
            // Six blobs are downloaded, yet seven files end up applied; the dry-run check below
            // notes a zero-byte file that is planned but never requested.
            Check(rb.Status == UpdateStatus.Success && !rb.UsedPack && rb.BlobFilesDownloaded == 6 && rb.PackFilesExtracted == 0,
                "(비교용) packs 없는 설치: 낱개 6개", rb.Status + " " + rb.BlobFilesDownloaded);

            var fx = new PatchFixture("packfull");
            // PublishPacked returns the manifest. At least two parts are needed so the part-count,
            // resume and reuse checks involve more than one part.
            int partCount = PublishPacked(fx, 1111, files).Packs.Parts.Count;
            Check(partCount >= 2, "시험 묶음이 여러 조각 (" + partCount + ")", partCount.ToString());

            var seen = new List<UpdateProgress>();
            // Progress is set before Run so that every report is captured in order; seen is
            // scanned afterwards for range, final value and labels.
            UpdateManager m = fx.Make(false, false);
            m.Progress = seen.Add;
            UpdateResult r = m.Run();
            string diff;
            Check(r.Status == UpdateStatus.Success && r.UsedPack && FilesMatch(fx, files, out diff),
                "묶음 첫 설치: 성공, 전부 내용이 같음 (한글 / 깊은 폴더 / 같은 내용 둘 / 0바이트)",
                r.Status + " " + r.Error + " used=" + r.UsedPack);
            // The counts have to line up: every part fetched, six files verified out of the pack,
            // none as blobs, and seven applied.
            Check(r.PackPartsDownloaded == partCount && r.PackFilesExtracted == 6 && r.BlobFilesDownloaded == 0 && r.DownloadedCount == 7,
                "조각 " + partCount + "개 받음 / 풀어서 확인한 파일 6 / 낱개 0 / 적용 7",
                "parts=" + r.PackPartsDownloaded + " extracted=" + r.PackFilesExtracted + " blobs=" + r.BlobFilesDownloaded + " applied=" + r.DownloadedCount);
            Check(BlobRequests(fx) == 0 && PartRequests(fx) == partCount,
                "낱개(blob) 요청 0, 조각 요청 " + partCount, "blob=" + BlobRequests(fx) + " part=" + PartRequests(fx));
            Check(fx.Server.Requests.Count < blobRequests,
                "요청 수가 낱개 방식보다 적음 (" + fx.Server.Requests.Count + " < " + blobRequests + ")",
                fx.Server.Requests.Count + " / " + blobRequests);
            // After success the pack working folder must be gone. PackDirOf names that folder, and
            // Leftovers lists temporary files anywhere under the root.
            Check(!Directory.Exists(PackDirOf(fx)) && Leftovers(fx.Folder.Root).Length == 0,
                "성공 뒤 .patch_packs 없음, 임시 파일 없음", Join(Leftovers(fx.Folder.Root)));
            Check(PatchState.Load(fx.StatePath).Files.Count == 7, "patch_state.json 7개", "다름");
            Check(r.LoginUpdated, "Login.new 도 묶음에서 받음 → LoginUpdated", "false");

            // inRange starts false when no report arrived, so a silent run fails. Each
            // TotalPercent must stay within 0 to 100, and the last one must be exactly 100.
            bool inRange = seen.Count > 0;
            float last = -1;
            foreach (UpdateProgress p in seen)
            {
                if (p.TotalPercent < 0f || p.TotalPercent > 100f) inRange = false;
                last = p.TotalPercent;
            }
            // Download reports must start with '(' and name part 1, matching the finished/total
            // label. Unpack reports must carry '/6)' and a backslash, that is, a count out of six
            // and a relative Windows path.
            bool partLabel = seen.Any(p => p.Stage == UpdateStage.Download
                && p.Status.Contains(PartName(1)) && p.Status.StartsWith("(", StringComparison.Ordinal));
            bool unpackLabel = seen.Any(p => p.Stage == UpdateStage.Unpack
                && p.Status.Contains("/6)") && p.Status.Contains("\\")); // 풀린/6, 상대 경로
            Check(inRange && last == 100f && partLabel && unpackLabel,
                "진행 표시: 0~100%, 조각 이름 (끝난/전체), 풀기 (풀린/6) 경로",
                "inRange=" + inRange + " last=" + last + " part=" + partLabel + " extract=" + unpackLabel);

            // Only statistics are cleared, so the installed folder and state remain and the second
            // run should find everything current.
            fx.Server.ClearStats();
            UpdateResult r2 = fx.Make(false, false).Run();
            Check(r2.Status == UpdateStatus.Success && r2.DownloadedCount == 0 && !r2.UsedPack
                    && PartRequests(fx) == 0 && BlobRequests(fx) == 0,
                "두 번째 실행: 받는 것 0, 조각 / 낱개 요청 0", r2.Status + " " + r2.DownloadedCount + " part=" + PartRequests(fx));
        }

        /// <summary>
        /// The served packs hold different bytes than the manifest for two entries. Only those two
        /// must be fetched as blobs, while the other four come from the pack.
        /// </summary>
        private static void PackStaleEntry()
        {
            Section("조각 묶음: 낡은 묶음 (푼 파일 해시가 매니페스트와 다르면 그 파일만 낱개로)");
            var files = SampleFiles();
            // actual starts as a copy, so files keeps the manifest content that FilesMatch
            // compares against; only the pack contents are altered.
            var actual = new Dictionary<string, byte[]>(files);
            actual["Resource/데이터/텍스처 a.dds"] = Bytes(777, 150000); // 해시가 다름 → 낱개로
            actual["Client.exe"] = Bytes(778, 4999);                     // 크기가 다름 → 낱개로

            var fx = new PatchFixture("packstale");
            PublishPacked(fx, 1111, files, 60000, actual);
            UpdateResult r = fx.Make(false, false).Run();
            string diff;
            Check(r.Status == UpdateStatus.Success && FilesMatch(fx, files, out diff),
                "낡은 묶음: 성공하고 매니페스트 내용 그대로", r.Status + " " + r.Error);
            // Four plus two makes the six content-checked files: the altered texture fails on
            // hash, Client.exe fails on size, and exactly two blob requests fill them in.
            Check(r.UsedPack && r.PackFilesExtracted == 4 && r.BlobFilesDownloaded == 2 && BlobRequests(fx) == 2,
                "묶음에서 4개 확인, 낡은 2개(해시 다름 / 크기 다름)만 낱개로",
                "extracted=" + r.PackFilesExtracted + " blobs=" + r.BlobFilesDownloaded + " blobReq=" + BlobRequests(fx));
            Check(!Directory.Exists(PackDirOf(fx)) && Leftovers(fx.Folder.Root).Length == 0,
                "성공 뒤 임시 파일 / .patch_packs 없음", Join(Leftovers(fx.Folder.Root)));
        }

        /// <summary>
        /// A part is corrupted or removed on the server. The whole pack stage must then be dropped
        /// in favour of blobs, with the reason recorded.
        /// </summary>
        private static void PackBrokenPart()
        {
            Section("조각 묶음: 조각 해시 불일치 → 재시도 → 낱개로 대체해 성공");
            var files = SampleFiles();

            var fx = new PatchFixture("packbroken");
            PublishPacked(fx, 1111, files);
            // Cloning leaves the published array intact. Only the served copy gets its middle byte
            // flipped, so the downloaded part 2 no longer matches its expected hash.
            byte[] part = (byte[])fx.Server.Files[PartKey(2)].Clone();
            part[part.Length / 2] ^= 0xFF; // 받는 쪽에서 조각 해시가 다르게
            fx.Server.Files[PartKey(2)] = part;

            UpdateResult r = fx.Make(false, false).Run();
            string diff;
            Check(r.Status == UpdateStatus.Success && FilesMatch(fx, files, out diff),
                "조각 하나가 깨져도 업데이트는 성공 (낱개로 대체)", r.Status + " " + r.Error);
            // The broken part must be requested exactly MaxAttempts times, which shows that
            // retries happen and then stop.
            Check(fx.Server.CountRequests(PartKey(2)) == UpdateManager.MaxAttempts,
                "깨진 조각은 " + UpdateManager.MaxAttempts + "번 시도", fx.Server.CountRequests(PartKey(2)).ToString());
            // Once the pack stage fails, nothing extracted counts. UsedPack is false,
            // PackSkipReason mentions the pack stage failure, and all six files arrive as blobs.
            Check(!r.UsedPack && r.PackSkipReason.Contains("묶음 단계 실패") && r.PackFilesExtracted == 0 && r.BlobFilesDownloaded == 6,
                "결과: UsedPack=false, 이유 기록, 낱개 6개",
                "used=" + r.UsedPack + " " + r.PackSkipReason + " blobs=" + r.BlobFilesDownloaded);
            Check(!Directory.Exists(PackDirOf(fx)) && Leftovers(fx.Folder.Root).Length == 0,
                "성공 뒤 .patch_packs 없음", Join(Leftovers(fx.Folder.Root)));

            var fx2 = new PatchFixture("packmissing");
            PublishPacked(fx2, 1111, files);
            // With the entry removed, the server answers part 1 with an error, which must lead to
            // the same blob fallback.
            fx2.Server.Files.Remove(PartKey(1)); // 조각이 404 로 오류 → 마찬가지로 낱개로
            UpdateResult r2 = fx2.Make(false, false).Run();
            Check(r2.Status == UpdateStatus.Success && FilesMatch(fx2, files, out diff)
                    && !r2.UsedPack && r2.BlobFilesDownloaded == 6,
                "조각 404: 낱개로 대체해 성공", r2.Status + " " + r2.Error + " used=" + r2.UsedPack);
        }

        /// <summary>
        /// Part 1 is cut once after 20000 bytes. The download must resume from that offset, or
        /// restart and still succeed when the server ignores Range.
        /// </summary>
        private static void PackResumePart()
        {
            Section("조각 묶음: 조각 받다 끊김 → 이어받기");
            var files = SampleFiles();

            var fx = new PatchFixture("packresume");
            PublishPacked(fx, 1111, files);
            string rel = PartKey(1);
            // CutAfterBytes and CutTimes together drop the connection after 20000 bytes on the
            // first request only; later requests are served in full.
            fx.Server.CutAfterBytes[rel] = 20000;
            fx.Server.CutTimes[rel] = 1;

            UpdateResult r = fx.Make(false, false).Run();
            string diff;
            Check(r.Status == UpdateStatus.Success && r.UsedPack && FilesMatch(fx, files, out diff)
                    && BlobRequests(fx) == 0,
                "중간에 끊겨도 묶음 방식으로 성공", r.Status + " " + r.Error + " used=" + r.UsedPack);
            // There must be two requests in total: the cut one, and a resume whose recorded offset
            // is 20000, the number of bytes already received.
            Check(fx.Server.CountRequests(rel) == 2 && fx.Server.ResumeOffsets.Contains(20000),
                "끊긴 조각을 20000 바이트 뒤부터 이어 받음 (요청 2번)",
                fx.Server.CountRequests(rel) + " / " + Join(fx.Server.ResumeOffsets.Select(x => x.ToString())));

            // Range 안 받는 서버: 처음부터 다시 받아도 결국 성공해야 한다
            var fx2 = new PatchFixture("packresume2");
            PublishPacked(fx2, 1111, files);
            // With IgnoreRange set, the resume request gets the whole part instead of the tail.
            // Only success, pack use and content are checked here.
            fx2.Server.IgnoreRange = true;
            string rel2 = PartKey(1);
            fx2.Server.CutAfterBytes[rel2] = 20000;
            fx2.Server.CutTimes[rel2] = 1;
            UpdateResult r2 = fx2.Make(false, false).Run();
            Check(r2.Status == UpdateStatus.Success && r2.UsedPack && FilesMatch(fx2, files, out diff),
                "Range 무시 서버: 처음부터 다시 받아 성공", r2.Status + " " + r2.Error);
        }

        /// <summary>
        /// The manager gets a fake free-space figure. Too little room must skip packs before any
        /// part is requested, and ample room must keep them.
        /// </summary>
        private static void PackLowDisk()
        {
            Section("조각 묶음: 디스크 여유 부족 → 낱개");
            var files = SampleFiles();

            var fx = new PatchFixture("packdisk");
            PublishPacked(fx, 1111, files);
            UpdateManager low = fx.Make(false, false);
            // FreeSpaceProvider replaces the real disk query. 1000 bytes is too little for the
            // sample parts, so the pack folder must never be created.
            low.FreeSpaceProvider = () => 1000; // 사용할 수 없는 적은 양
            UpdateResult r = low.Run();
            string diff;
            Check(r.Status == UpdateStatus.Success && FilesMatch(fx, files, out diff)
                    && !r.UsedPack && PartRequests(fx) == 0 && r.BlobFilesDownloaded == 6,
                "여유 1000바이트: 조각 요청 0, 낱개 6개로 성공",
                r.Status + " " + r.Error + " used=" + r.UsedPack + " part=" + PartRequests(fx));
            Check(r.PackSkipReason.Contains("디스크") && !Directory.Exists(PackDirOf(fx)),
                "이유에 디스크 여유 부족, .patch_packs 없음", r.PackSkipReason);

            var fx2 = new PatchFixture("packdisk2");
            PublishPacked(fx2, 1111, files);
            UpdateManager rich = fx2.Make(false, false);
            // long.MaxValue rules out free space as a reason for any fallback, so this run covers
            // only the positive case.
            rich.FreeSpaceProvider = () => long.MaxValue;
            Check(rich.Run().UsedPack, "여유가 충분하면 묶음 방식", "낱개");
        }

        /// <summary>
        /// After a packed install, one small file is deleted. The rerun must fetch just that file
        /// as a blob, because the needed share of the pack is below half.
        /// </summary>
        private static void PackBelowThreshold()
        {
            Section("조각 묶음: 임계값 미만이면 조각 요청 0 (낱개)");
            var files = SampleFiles();
            var fx = new PatchFixture("packbelow");
            PublishPacked(fx, 1111, files);
            UpdateResult first = fx.Make(false, false).Run();
            Check(first.Status == UpdateStatus.Success && first.UsedPack, "(준비) 묶음으로 설치", first.Status + " " + first.Error);

            // 작은 파일 하나가 사라졌다는 것을 흉내 낸다.
            // 이 파일은 묶음 안에서도 작은 파일이라, 근거 수치가 50% 미만이 되고 묶음을 받지 않는다.
            File.Delete(fx.Local("Resource/dup1.bin"));
            // Clearing statistics after the first install makes the part and blob counts below
            // belong to the repair run alone.
            fx.Server.ClearStats();
            UpdateResult r = fx.Make(false, false).Run();
            string diff;
            Check(r.Status == UpdateStatus.Success && !r.UsedPack
                    && PartRequests(fx) == 0 && BlobRequests(fx) == 1 && r.BlobFilesDownloaded == 1
                    && FileEquals(fx.Local("Resource/dup1.bin"), files["Resource/dup1.bin"]),
                "작은 파일 1개: 조각 요청 0, 낱개 1개", r.Status + " used=" + r.UsedPack + " part=" + PartRequests(fx) + " blob=" + BlobRequests(fx) + " " + r.PackNeededCovered + "/" + r.PackCovered);
            // The rule doubles instead of dividing. With 30 needed out of 100 covered, 60 < 100
            // chooses blobs; with 50 of 100, 100 >= 100 chooses the pack, as the check-mode test
            // expects. PackNeededCovered must also be above zero, which proves the deleted file
            // was counted.
            Check(r.PackNeededCovered > 0 && r.PackNeededCovered * 2 < r.PackCovered,
                "근거 수치: neededCovered < 50% of packCovered", r.PackNeededCovered + "/" + r.PackCovered);
        }

        /// <summary>
        /// The same half rule is applied to file-check runs, where damage is found by content
        /// rather than by absence. Make's first argument turns check mode on, as FileCheckMode
        /// confirms.
        /// </summary>
        private static void PackCheckMode()
        {
            Section("조각 묶음: 파일 검사 모드도 같은 50% 규칙 (손상 50% 이상 → 묶음, 미만 → 낱개)");
            var files = SampleFiles();
            var fx = new PatchFixture("packcheck");
            PublishPacked(fx, 1111, files);
            UpdateResult setup = fx.Make(false, false).Run();
            Check(setup.Status == UpdateStatus.Success, "(준비) 설치", setup.Status + " " + setup.Error);

            // The lambda flips one middle byte and restores the write time, so size and timestamp
            // look unchanged and only a content check can find the damage. The file must not be
            // empty.
            Action<string> corrupt = (string path) =>
            {
                string full = fx.Local(path);
                DateTime ts = File.GetLastWriteTimeUtc(full);
                byte[] b = File.ReadAllBytes(full);
                b[b.Length / 2] ^= 0xFF;
                File.WriteAllBytes(full, b);
                File.SetLastWriteTimeUtc(full, ts); // 시간은 되돌려 둔다
            };

            // 큰 파일 1개 손상 (50% 이상) → 묶음
            corrupt("Resource/데이터/텍스처 a.dds");
            fx.Server.ClearStats();
            UpdateResult big = fx.Make(true, false).Run();
            string diff;
            // One large damaged file outweighs the rest of the pack, so check mode repairs it by
            // fetching every part rather than one blob.
            Check(big.Status == UpdateStatus.Success && big.FileCheckMode && big.UsedPack && FilesMatch(fx, files, out diff),
                "검사 모드, 손상이 50% 이상: 묶음 방식으로 복구", big.Status + " " + big.Error + " used=" + big.UsedPack + " " + big.PackNeededCovered + "/" + big.PackCovered);
            // PackPartCount from the result is the expected number of part requests: every part is
            // fetched even though only one file was damaged.
            Check(BlobRequests(fx) == 0 && PartRequests(fx) == big.PackPartCount && big.PackNeededCovered * 2 >= big.PackCovered,
                "낱개(blob) 요청 0, 조각 전부 요청, 근거 needed >= 50% of covered",
                "blob=" + BlobRequests(fx) + " part=" + PartRequests(fx) + " " + big.PackNeededCovered + "/" + big.PackCovered);

            // 작은 파일 1개 손상 (50% 미만) → 낱개
            corrupt("Resource/dup2.bin");
            fx.Server.ClearStats();
            UpdateResult small = fx.Make(true, false).Run();
            // dup2 is small compared with the pack, so the same rule now picks one blob request
            // and no parts.
            Check(small.Status == UpdateStatus.Success && small.FileCheckMode && !small.UsedPack && FilesMatch(fx, files, out diff),
                "검사 모드, 손상이 50% 미만: 낱개 방식으로 복구", small.Status + " " + small.Error + " used=" + small.UsedPack + " " + small.PackNeededCovered + "/" + small.PackCovered);
            Check(PartRequests(fx) == 0 && BlobRequests(fx) == 1 && small.PackNeededCovered * 2 < small.PackCovered,
                "조각 요청 0, 낱개 1개, 근거 needed < 50% of covered",
                "part=" + PartRequests(fx) + " blob=" + BlobRequests(fx) + " " + small.PackNeededCovered + "/" + small.PackCovered);

            // 작은 파일 4개 손상 → 근거 수치에 따라 묶음 또는 낱개
            foreach (string path in new[] { "Client.exe", "Login.new", "Resource/dup1.bin", "Resource/dup2.bin" })
                corrupt(path);
            fx.Server.ClearStats();
            UpdateResult multi = fx.Make(true, false).Run();
            // The choice for four small damaged files depends on the sample sizes, so the expected
            // mode is computed from the reported numbers with the same >= rule. If blobs are
            // chosen, no part may be requested; in either case the content must match.
            bool shouldPack = multi.PackNeededCovered * 2 >= multi.PackCovered;
            Check(multi.Status == UpdateStatus.Success && multi.UsedPack == shouldPack
                    && (shouldPack || PartRequests(fx) == 0),
                "검사 모드: 작은 파일 4개 손상도 규칙대로 (" + (shouldPack ? "묶음" : "낱개") + ")",
                "used=" + multi.UsedPack + " " + multi.PackNeededCovered + "/" + multi.PackCovered + " part=" + PartRequests(fx));
            Check(FilesMatch(fx, files, out diff), "손상 4개 복구 뒤 전부 내용이 같음", "다름: " + diff);
        }

        /// <summary>
        /// Dry runs, set by Make's second argument, must report the planned mode and numbers
        /// without touching the server or the folder.
        /// </summary>
        private static void PackDryRun()
        {
            Section("조각 묶음: dry-run (방식과 근거 수치만, 아무것도 받지 않음)");
            var files = SampleFiles();
            var fx = new PatchFixture("packdry");
            PublishPacked(fx, 1111, files);

            // Snap records the folder before the run and SameSnap compares it afterwards, which
            // shows that nothing was written.
            Dictionary<string, string> before = Snap(fx.Folder.Root);
            UpdateResult r = fx.Make(false, true).Run();
            // On an empty folder every file is needed, so needed equals covered. The one planned
            // blob is the zero-byte file: it is in the plan but never causes a request.
            Check(r.Status == UpdateStatus.Success && r.UsedPack && r.HasPacks
                    && r.PackPartCount >= 2 && r.PackNeededCovered == r.PackCovered && r.PlannedBlobFiles == 1,
                "dry-run: 묶음 방식 예정, 근거 needed == covered, 낱개 예정 1 (0바이트 파일은 요청 없음이지만 계획에는 있음)",
                r.Status + " used=" + r.UsedPack + " " + r.PackNeededCovered + "/" + r.PackCovered + " blobs=" + r.PlannedBlobFiles);
            Check(PartRequests(fx) == 0 && BlobRequests(fx) == 0 && SameSnap(before, Snap(fx.Folder.Root))
                    && !Directory.Exists(PackDirOf(fx)) && r.PackPartsDownloaded == 0 && r.PackFilesExtracted == 0,
                "dry-run: 조각 / 낱개 요청 0, 폴더 그대로, .patch_packs 없음", Join(fx.Server.Requests));

            UpdateResult first = fx.Make(false, false).Run();
            Check(first.Status == UpdateStatus.Success, "(준비) 설치", first.Error);
            string full = fx.Local("Resource/dup1.bin");
            DateTime ts = File.GetLastWriteTimeUtc(full);
            byte[] b = File.ReadAllBytes(full);
            // Index 10 needs a file longer than ten bytes. Flipping the low bit keeps the size,
            // and restoring the timestamp leaves only the content changed, so only check mode can
            // notice it.
            b[10] ^= 1; // 크기는 그대로, 내용만 바꾼다 (파일 검사 모드 + 작은 파일 1개 → 낱개 방식)
            File.WriteAllBytes(full, b);
            File.SetLastWriteTimeUtc(full, ts);
            fx.Server.ClearStats();
            before = Snap(fx.Folder.Root);
            // Check mode plus dry run must plan one blob with one entry in Downloads and needed
            // under half of covered, and still make no part requests or folder changes.
            UpdateResult r2 = fx.Make(true, true).Run();
            Check(r2.Status == UpdateStatus.Success && r2.FileCheckMode && r2.DryRun
                    && !r2.UsedPack && r2.PlannedBlobFiles == 1 && r2.Downloads.Count == 1
                    && r2.PackNeededCovered > 0 && r2.PackNeededCovered * 2 < r2.PackCovered
                    && PartRequests(fx) == 0 && SameSnap(before, Snap(fx.Folder.Root)),
                "검사 모드 + dry-run: 낱개 1개 예정, 근거 수치 (needed < 50%), 아무것도 받지 않음",
                "used=" + r2.UsedPack + " " + r2.PackNeededCovered + "/" + r2.PackCovered + " blobs=" + r2.PlannedBlobFiles);
        }

        /// <summary>
        /// A packed install is made to fail after every part is verified. The verified parts must
        /// be kept and reused by the next run, and a kept part that was tampered with must be the
        /// only one fetched again.
        /// </summary>
        private static void PackKeepVerifiedParts()
        {
            Section("조각 묶음: 실패하면 확인된 조각을 남기고, 다음 실행은 다시 받지 않음");
            var files = SampleFiles();
            var pfiles = new Dictionary<string, byte[]>(files);
            // The pack holds different bytes for Client.exe, so extraction rejects that file and
            // it has to come as a blob, which the next lines make fail.
            pfiles["Client.exe"] = Bytes(901, 5000); // going-to-be-missing 파일은 낱개로
            var fx2 = new PatchFixture("packkeep");
            Manifest m = PublishPacked(fx2, 1111, files, 60000, pfiles);
            // The blob path comes from the hash of the manifest content, which is the blob
            // requested once the pack copy is rejected.
            string missingRel = PathRules.BlobRelativePath(PatchFixture.Sha(files["Client.exe"]));
            // Failing MaxAttempts times uses up every retry, so the run ends as Failed.
            fx2.Server.FailTimes[missingRel] = UpdateManager.MaxAttempts; // 낱개 받기가 결국 실패하게

            UpdateResult r = fx2.Make(false, false).Run();
            int partCount = m.Packs.Parts.Count;
            string packDir = PackDirOf(fx2);
            // A missing folder counts as zero leftovers, so the check reports a count instead of
            // throwing.
            string[] leftover = Directory.Exists(packDir) ? Directory.GetFiles(packDir) : new string[0];
            Check(r.Status == UpdateStatus.Failed && r.PackPartsDownloaded == partCount,
                "낱개 받기 실패로 Failed, 조각은 " + partCount + "개 받음", r.Status + " " + r.Error + " parts=" + r.PackPartsDownloaded);
            // Every kept file must be a finished part; a name ending in .part would mean an
            // unfinished download.
            Check(leftover.Length == partCount && leftover.All(p => !p.EndsWith(".part", StringComparison.OrdinalIgnoreCase)),
                "실패 뒤 .patch_packs 에 확인된 조각 " + partCount + "개가 남음 (.part 없음)", leftover.Length + ": " + Join(leftover.Select(Path.GetFileName)));
            // Extracted files and the state file are written before the failure, so Client.exe is
            // the only file absent.
            Check(!File.Exists(fx2.Local("Client.exe")) && File.Exists(fx2.StatePath) && File.Exists(fx2.Local("Resource/dup1.bin")),
                "실패 뒤: 묶음에서 푼 파일은 제자리에 있고 상태 기록됨, 못 받은 Client.exe 만 없음", "다름");

            // Clearing FailTimes lets the blob succeed. ClearStats leaves the failure settings
            // alone, so both calls are needed.
            fx2.Server.FailTimes.Clear();
            fx2.Server.ClearStats();
            UpdateResult r2 = fx2.Make(false, false).Run();
            string diff;
            Check(r2.Status == UpdateStatus.Success && FilesMatch(fx2, files, out diff),
                "다음 실행: 성공", r2.Status + " " + r2.Error);
            // The second run only needs Client.exe. It must arrive as one blob with no part
            // requests even though kept parts exist, and the pack folder must be removed on
            // success.
            Check(PartRequests(fx2) == 0 && r2.PackPartsDownloaded == 0 && !r2.UsedPack && r2.BlobFilesDownloaded == 1,
                "다음 실행은 이미 푼 파일을 다시 받지 않고 모자란 1개만 낱개로 받음 (조각 요청 0)",
                "part=" + PartRequests(fx2) + " used=" + r2.UsedPack + " blobs=" + r2.BlobFilesDownloaded);
            Check(!Directory.Exists(PackDirOf(fx2)) && Leftovers(fx2.Folder.Root).Length == 0,
                "성공 뒤 .patch_packs 와 임시 파일이 없어짐", Join(Leftovers(fx2.Folder.Root)));

            // 남은 조각을 재시작 사이에 변조하면 그 조각만 다시 받는다
            var fx3 = new PatchFixture("packkeep2");
            Manifest m3 = PublishPacked(fx3, 1111, files, 60000, pfiles);
            fx3.Server.FailTimes[missingRel] = UpdateManager.MaxAttempts;
            fx3.Make(false, false).Run();
            // Byte 5 of kept part 1 is flipped so its hash no longer matches, while the other kept
            // parts stay valid.
            string first = Path.Combine(PackDirOf(fx3), PartName(1));
            byte[] b = File.ReadAllBytes(first);
            b[5] ^= 0xFF; // 조각 1만 해시를 다르게
            File.WriteAllBytes(first, b);
            // Everything except .patch_packs is deleted, so every file is needed again and the
            // rerun has to take the pack path that reads the kept parts.
            foreach (string p in Directory.GetFileSystemEntries(fx3.Folder.Root)) // 원본 파일들도 없애서 강제한다
                if (!string.Equals(Path.GetFileName(p), ".patch_packs", StringComparison.OrdinalIgnoreCase))
                {
                    if (Directory.Exists(p)) Directory.Delete(p, true);
                    else File.Delete(p);
                }
            fx3.Server.FailTimes.Clear();
            fx3.Server.ClearStats();
            UpdateResult r3 = fx3.Make(false, false).Run();
            // Part 1 must be requested once and be the only part request. PackPartsReused equal to
            // the part count minus one shows the rest were taken from disk.
            Check(r3.Status == UpdateStatus.Success && fx3.Server.CountRequests(PartKey(1)) == 1
                    && PartRequests(fx3) == 1 && r3.PackPartsReused == m3.Packs.Parts.Count - 1,
                "변조된 남은 조각 1개만 다시 받음, 나머지는 재사용",
                r3.Status + " " + r3.Error + " part=" + PartRequests(fx3) + " reused=" + r3.PackPartsReused);
        }

        /// <summary>시험용 서버: 경로마다 정해진 문서를 돌려주는 작은 로컬 서버.</summary>
        private sealed class FakeLoginServer : IDisposable
        {
            public readonly string Base;
            /// <summary>
            /// LastQuery and LastMethod hold the query string and HTTP method of the latest
            /// request. Handlers run on pool threads, so these fields are volatile and keep
            /// whichever request wrote last.
            /// </summary>
            public volatile string LastQuery = "";
            public volatile string LastMethod = "";
            private readonly HttpListener _listener = new HttpListener();
            private readonly Thread _thread;

            /// <summary>
            /// A free port is found by binding a TcpListener to port 0, reading the assigned port
            /// and releasing it. HttpListener is then started on that prefix, with a background
            /// thread that accepts requests.
            /// </summary>
            public FakeLoginServer()
            {
                var tmp = new TcpListener(IPAddress.Loopback, 0);
                tmp.Start();
                int port = ((IPEndPoint)tmp.LocalEndpoint).Port;
                tmp.Stop();
                Base = "http://127.0.0.1:" + port + "/";
                _listener.Prefixes.Add(Base);
                _listener.Start();
                _thread = new Thread(Loop) { IsBackground = true };
                _thread.Start();
            }

            private void Loop()
            {
                // GetContext blocks until a request arrives. Once Dispose stops the listener it
                // throws, and the loop ends.
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = _listener.GetContext(); }
                    catch (Exception) { break; }
                    // Each request runs on a pool thread, so a slow path does not hold up the
                    // others. Exceptions are swallowed so that a failed response cannot end the
                    // process.
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        try { Handle(ctx); } catch (Exception) { }
                    });
                }
            }

            /// <summary>
            /// The path alone selects a fixed status and body; the query string is recorded but
            /// does not change the response.
            /// </summary>
            private void Handle(HttpListenerContext ctx)
            {
                string path = ctx.Request.Url.AbsolutePath;
                LastQuery = ctx.Request.Url.Query;
                LastMethod = ctx.Request.HttpMethod;

                int status = 200;
                string body;
                switch (path)
                {
                    case "/open":
                        body = "{\"open\":true,\"patchUrl\":\"https://patch.example/patch/win/\",\"message\":\"\"}";
                        break;
                    case "/closed":
                        body = "{\"open\":false,\"patchUrl\":\"https://patch.example/patch/win/\",\"message\":\"정기 점검 중입니다\"}";
                        break;
                    case "/extra":
                        // 모르는 항목이 섞여도 조용히 무시해야 한다.
                        body = "{\"future\":{\"a\":1},\"open\":true,\"patchUrl\":\"http://h/p/\",\"message\":\"\",\"z\":[1]}";
                        break;
                    case "/news":
                        body = NewsSample();
                        break;
                    case "/nopatch":
                        // This body is valid JSON but has no patchUrl or message field.
                        body = "{\"open\":true}";
                        break;
                    case "/bad":
                        // This body is not JSON, yet it is sent with status 200 and the JSON
                        // content type set below.
                        body = "<html>502 bad gateway</html>";
                        break;
                    case "/500":
                        status = 500;
                        body = "{\"open\":true}";
                        break;
                    case "/404":
                        status = 404;
                        body = "{\"open\":true}";
                        break;
                    case "/slow":
                        // The pool thread sleeps four seconds before answering, so a client with a
                        // shorter timeout gives up first.
                        Thread.Sleep(4000);
                        body = "{\"open\":true}";
                        break;
                    // Answers 302 pointing at the open path and closes without a body, so
                    // following the redirect yields the open response.
                    case "/redirect":
                        ctx.Response.StatusCode = 302;
                        ctx.Response.RedirectLocation = Base + "open";
                        ctx.Response.Close();
                        return;
                    default:
                        // Unknown paths get 404 with an empty body.
                        status = 404;
                        body = "";
                        break;
                }
                // The body is encoded as UTF-8 with an explicit length, so the Korean maintenance
                // message arrives intact.
                byte[] b = Encoding.UTF8.GetBytes(body);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.ContentLength64 = b.Length;
                ctx.Response.OutputStream.Write(b, 0, b.Length);
                ctx.Response.Close();
            }

            /// <summary>
            /// Stopping the listener ends Loop through the GetContext exception, and errors from a
            /// repeated Dispose are ignored.
            /// </summary>
            public void Dispose()
            {
                try { _listener.Stop(); _listener.Close(); } catch (Exception) { }
            }
        }

        private sealed partial class FakeServer
        {
            public const string Prefix = "http://patch.test/row/";

            /// <summary>
            /// When set, the server acts as one that ignores Range, which the resume test relies on
            /// to force a full restart.
            /// </summary>
            public bool IgnoreRange;
            public int DelayMs;
            /// <summary>
            /// ClearStats resets BlobPeak but leaves _blobActive unchanged.
            /// </summary>
            private int _blobActive;
            public int BlobPeak;

            /// <summary>
            /// Counts exact matches in the request log under the shared lock, so the result stays
            /// consistent while handlers add entries. The comparison is case-sensitive.
            /// </summary>
            public int CountRequests(string rel)
            {
                lock (_lock)
                {
                    int c = 0;
                    foreach (string r in Requests) if (r == rel) c++;
                    return c;
                }
            }

            /// <summary>
            /// Returns true when any logged path starts with blobs/, compared case-sensitively
            /// under the same lock.
            /// </summary>
            public bool AnyBlobRequested()
            {
                lock (_lock)
                {
                    foreach (string r in Requests)
                        if (r.StartsWith("blobs/", StringComparison.Ordinal)) return true;
                    return false;
                }
            }

            /// <summary>
            /// Resets statistics only. Files, cuts, failures and IgnoreRange are kept, which is why
            /// tests clear FailTimes separately.
            /// </summary>
            public void ClearStats()
            {
                lock (_lock)
                {
                    Requests.Clear();
                    ResumeOffsets.Clear();
                    BlobPeak = 0;
                }
            }

            /// <summary>
            /// A manifest fetch goes through the same Handle as other downloads by writing into a
            /// temp file and reading it back. cachedEtag is ignored, newEtag is always empty, and
            /// bytesOnWire is the full body length.
            /// </summary>
            public byte[] HandleManifest(string url, string cachedEtag, out string newEtag, out long bytesOnWire)
            {
                newEtag = "";
                bytesOnWire = 0;
                // The N format gives a 32-hex-digit name without dashes, so concurrent calls get
                // distinct files.
                string tmp = Path.Combine(Path.GetTempPath(), "lnfake_" + Guid.NewGuid().ToString("N"));
                // The finally deletes the temp file even when Handle or the read throws. A failed
                // delete is ignored so it cannot replace the original exception.
                try
                {
                    Handle(url, tmp, false, null, null);
                    byte[] body = File.ReadAllBytes(tmp);
                    bytesOnWire = body.Length;
                    return body;
                }
                finally { try { File.Delete(tmp); } catch { } }
            }
        }
    }
}
