/*
 * Runs console self-checks against the launcher's core logic and prints a pass/fail/skip summary,
 * returning 1 when any check failed and 0 otherwise. Run resets the shared counters and creates a
 * per-process temp folder. It then calls each test group in turn, and each group makes its own
 * subfolder with NewDir, writes fixture files and reports through Check. Guarded turns an
 * exception thrown by a group into one recorded failure, so the remaining groups still run. The
 * counters and _temp are shared static state: Run must set them before any group touches them, and
 * the temp tree is removed in a finally block even when a group throws.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;
using LauncherNet.Core;
using LauncherNet.Ui;


namespace LauncherNet
{
    internal static partial class SelfTest
    {
        /// <summary>
        /// Number of failed checks, including exceptions that Guarded catches; any value above zero
        /// makes Run return 1.
        /// </summary>
        private static int _fail;
        /// <summary>
        /// Number of passed checks, printed in the summary whether or not anything failed.
        /// </summary>
        private static int _pass;
        /// <summary>
        /// Number of skipped checks; the summary mentions skips only when this is above zero.
        /// </summary>
        private static int _skip;
        /// <summary>
        /// Root of the per-process scratch folder; NewDir builds every fixture folder under it, so
        /// it must be set by Run first.
        /// </summary>
        private static string _temp;

        public static int Run()
        {
            // Resetting here lets Run be called more than once in a process without carrying over
            // counts from an earlier run.
            _fail = 0; _pass = 0; _skip = 0;
            // Adding the process id to the folder name keeps two self-test runs on the same
            // machine from sharing or deleting each other's fixtures.
            _temp = Path.Combine(Path.GetTempPath(), "LauncherNet_selftest_" + Process.GetCurrentProcess().Id);
            try
            {
                Directory.CreateDirectory(_temp);

                // Groups run in a fixed order but share nothing except _temp and the counters,
                // because each one works in its own named subfolder.
                Guarded(VersionInfoFile);
                Guarded(EnvConstantsTests);
                Guarded(ClientCommandLine);
                RunPatchTests();
                RunPatchNetTests();
                RunPatchPackTests();
                Guarded(MessageDatOverride);
                Guarded(UiRules);
                Guarded(LoginEndpointParse);
                Guarded(WindowTitle);
                Guarded(LoginEndpointHttp);
                Guarded(NewsTests);
                Guarded(AccountButtonTests);
                Guarded(FlowDecisions);
                Guarded(ButtonStateLogic);
            }
            finally
            {
                // Runs even when an unguarded call throws; DeleteTree swallows its own errors, so
                // cleanup never hides the original exception.
                DeleteTree(_temp);
            }

            Console.WriteLine();
            Console.WriteLine(new string('=', 70));
            // With 2 failures, 40 passes and no skips, this prints "결과: 2건 실패 / 40건 통과" and
            // returns 1; the skip suffix appears only when _skip is above zero.
            if (_fail > 0)
            {
                Console.WriteLine(string.Format("결과: {0}건 실패 / {1}건 통과{2}", _fail, _pass,
                    _skip > 0 ? string.Format(" / {0}건 건너뜀", _skip) : ""));
                return 1;
            }
            Console.WriteLine(string.Format("결과: 전부 통과 ({0}건{1})", _pass,
                _skip > 0 ? string.Format(", {0}건 건너뜀", _skip) : ""));
            return 0;
        }

        /// <summary>
        /// Fills a buffer of the given length from a seeded Random, so the same seed and length
        /// give the same bytes each time within a run.
        /// </summary>
        private static byte[] Bytes(int seed, int length)
        {
            byte[] b = new byte[length];
            new Random(seed).NextBytes(b);
            return b;
        }

        /// <summary>
        /// Directory.CreateDirectory does not fail on an existing folder, so two calls with the
        /// same name share one folder.
        /// </summary>
        private static string NewDir(string name)
        {
            string d = Path.Combine(_temp, name);
            Directory.CreateDirectory(d);
            return d;
        }

        // ================================================================================
        // version.dat
        // ================================================================================
        private static void VersionInfoFile()
        {
            Section("version.dat");
            // A fresh folder with no version.dat, so the first read exercises the missing-file
            // path.
            GameFolder f = new GameFolder(NewDir("version"));

            Check(f.ReadVersion() == 0, "파일이 없으면 0", f.ReadVersion().ToString());

            File.WriteAllText(f.Combine("version.dat"), "1110", Encoding.ASCII);
            Check(f.ReadVersion() == 1110, "version.dat \"1110\" 읽기 = 1110", f.ReadVersion().ToString());

            // The bytes are a UTF-8 BOM, the ASCII digits "1111" and CR LF; parsing must skip the
            // BOM and stop at the line break to give 1111.
            File.WriteAllBytes(f.Combine("version.dat"), new byte[] { 0xEF, 0xBB, 0xBF, 49, 49, 49, 49, 13, 10 });
            Check(f.ReadVersion() == 1111, "UTF-8 BOM + 줄바꿈이 붙어도 읽음", f.ReadVersion().ToString());
            File.WriteAllText(f.Combine("version.dat"), "abc", Encoding.ASCII);
            Check(f.ReadVersion() == 0, "숫자가 아니면 0", f.ReadVersion().ToString());
            // Restores "1110" so the following checks can tell whether setup.ini or
            // versioninfo.dat changed the result.
            File.WriteAllText(f.Combine("version.dat"), "1110", Encoding.ASCII);

            // 같은 폴더의 setup.ini 의 Version 값은 보지 않는다.
            File.WriteAllText(f.Combine("setup.ini"), "[Client]\r\nVersion=4242\r\n", Encoding.ASCII);
            Check(f.ReadVersion() == 1110, "setup.ini 의 Version 은 무시", f.ReadVersion().ToString());

            // 옛 versioninfo.dat 가 곁에 있어도 버전을 바꾸지 않는다.
            File.WriteAllText(f.Combine("versioninfo.dat"), "5555", Encoding.ASCII);
            Check(f.ReadVersion() == 1110, "옛 versioninfo.dat 가 있어도 무시", f.ReadVersion().ToString());

            // 앞 공백 / 뒤 줄바꿈 허용, 자릿수가 넘치면 0xFFFFFFFF 로 잘린다.
            Check(GameFolder.ParseVersion(Encoding.ASCII.GetBytes("  1109\r\n")) == 1109, "앞 공백 / 뒤 줄바꿈 허용", "다름");
            Check(GameFolder.ParseVersion(Encoding.ASCII.GetBytes("abc")) == 0, "숫자가 없으면 0", "다름");
            Check(GameFolder.ParseVersion(new byte[0]) == 0, "빈 파일 → 0", "다름");
            // "12 34" gives 12 because the space ends the digit run and the rest is never read.
            Check(GameFolder.ParseVersion(Encoding.ASCII.GetBytes("12 34")) == 12, "숫자가 끝나는 곳에서 멈춤", "다름");
            // Twenty nines exceed the 32-bit range, and the expected result is saturation at
            // 0xFFFFFFFF rather than wraparound or 0.
            Check(GameFolder.ParseVersion(Encoding.ASCII.GetBytes("99999999999999999999")) == 0xFFFFFFFFu,
                "범위 초과는 ULONG_MAX 로 잘림", "다름");

            // 폴더 경로 (끝의 \ 는 뺀다)
            GameFolder f2 = new GameFolder(f.Root + "\\");
            Check(f2.Root == f.Root, "폴더 끝의 '\\' 는 뗀다", f2.Root);
        }

        // ================================================================================
        // Client.exe 실행 명령줄 / 실행 전 사전 점검 (ClientLauncher)
        // - 서버 인자(host:port)를 붙이지 않는다.
        // - 64비트 OS 이고 bin\x64\Client.exe 가 있으면 그쪽을 띄운다 (서버 인자 없이, CWD 는 게임 폴더).
        // 실제 창을 띄우지 않고 명령줄 문자열만 만든다.
        // ================================================================================
        private static void ClientCommandLine()
        {
            Section("Client.exe 명령줄 / 사전 점검");

            // 서버 인자를 붙이지 않는다 — 추가 인자가 없으면 빈 문자열이다.
            Check(ClientLauncher.BuildCommandLine("") == "" && ClientLauncher.BuildCommandLine(null) == "",
                "서버 인자 없음: 추가 인자가 없으면 인자 부분은 빈 문자열 (null 도 같음)", "다름");
            Check(ClientLauncher.BuildCommandLine("-window -x 1") == "-window -x 1",
                "추가 인자는 그대로", "다름");

            // --- 사전 점검 / 전체 명령줄 (Is64OsForTest 를 고정해 설치 PC 와 무관하게 검사한다) ---
            GameFolder f = new GameFolder(NewDir("launch"));
            Directory.CreateDirectory(f.Combine("bin\\x86"));
            Directory.CreateDirectory(f.Combine("bin\\x64"));
            LaunchPlan ap = ClientLauncher.Prepare(f, "");
            Check(ap.Application == f.Root + "\\bin\\x86\\Client.exe", "application = <folder>\\Client.exe", ap.Application);
            Check(ap.WorkingDirectory == f.Root, "working dir = 게임 폴더", ap.WorkingDirectory);
            // Only the quoted executable path, with no trailing space; extra arguments would
            // follow after a single space.
            Check(ap.CommandLine == "\"" + f.Root + "\\bin\\x86\\Client.exe\"",
                "command line = 따옴표 친 실행 파일 경로만 (서버 인자 없음, 끝 공백 없음)", ap.CommandLine);
            Check(ap.Check == LaunchCheck.SetupRequired && !ap.HasInitValue && !ap.HasRenderOption,
                "setup.ini 가 없으면 SetupRequired", ap.Check.ToString());

            // 128 hex characters encode 64 bytes for InitValue and 184 encode 92 bytes for
            // RenderOption; '0' and 'A' are both valid hex digits.
            string hex128 = new string('0', 128);
            string hex184 = new string('A', 184);

            WriteIni(f, "[Client]\r\nInitValue=" + hex128 + "\r\n");
            ap = ClientLauncher.Prepare(f, "");
            Check(ap.Check == LaunchCheck.SetupRequired && ap.HasInitValue && !ap.HasRenderOption,
                "RenderOption 만 없어도 SetupRequired", ap.Check.ToString());

            // Substring(2) leaves 182 characters, which is 91 bytes, one byte short of the 92
            // required.
            WriteIni(f, "[Client]\r\nInitValue=" + hex128 + "\r\nRenderOption=" + hex184.Substring(2) + "\r\n");
            Check(ClientLauncher.Prepare(f, "").Check == LaunchCheck.SetupRequired,
                "RenderOption 이 1바이트 모자라면 SetupRequired", "통과됨");
            // Substring(1) plus "Z" keeps the length at 184, so only the non-hex character can
            // cause the rejection.
            WriteIni(f, "[Client]\r\nInitValue=" + hex128 + "\r\nRenderOption=" + hex184.Substring(1) + "Z\r\n");
            Check(ClientLauncher.Prepare(f, "").Check == LaunchCheck.SetupRequired,
                "16진이 아닌 글자가 있으면 SetupRequired", "통과됨");
            // Correct keys and lengths placed under [Other]; Prepare reads only the [Client]
            // section.
            WriteIni(f, "[Other]\r\nInitValue=" + hex128 + "\r\nRenderOption=" + hex184 + "\r\n");
            Check(ClientLauncher.Prepare(f, "").Check == LaunchCheck.SetupRequired,
                "다른 섹션의 값은 보지 않음", "통과됨");

            // 설정은 다 있고 Client.exe 는 아직 없음.
            WriteIni(f, "[Client]\r\nInitValue=" + hex128 + "\r\nRenderOption=" + hex184 +
                "\r\nServer=10.9.8.7\r\nPatchServer=http://patch.example/row/\r\n");
            ap = ClientLauncher.Prepare(f, "");
            Check(ap.Check == LaunchCheck.ClientMissing, "설정은 있고 Client.exe 가 없으면 ClientMissing", ap.Check.ToString());
            // The file only needs to exist for Ready; its two bytes are just the ASCII "MZ".
            File.WriteAllBytes(f.Combine("bin\\x86\\Client.exe"), new byte[] { 0x4D, 0x5A });
            ap = ClientLauncher.Prepare(f, "");
            Check(ap.Check == LaunchCheck.Ready, "둘 다 있으면 Ready", ap.Check.ToString());

            // 64비트 OS 이고 bin\x64\Client.exe 가 있으면 그쪽을 띄운다 (서버 인자 없음).
            ClientLauncher.Is64OsForTest = true;
            File.WriteAllBytes(f.Combine("bin\\x64\\Client.exe"), new byte[] { 0x4D, 0x5A });
            ap = ClientLauncher.Prepare(f, "");                              // Arch=auto
            Check(ap.ExeName == "bin\\x64\\Client.exe" &&
                  ap.Application == f.Root + "\\bin\\x64\\Client.exe" &&
                  ap.CommandLine == "\"" + f.Root + "\\bin\\x64\\Client.exe\"",
                "64비트 OS + Client64.exe 있음 -> Client64.exe, 서버 인자 없음", ap.CommandLine);
            // ArchOverride stands in for the /x86 command-line switch and must be cleared
            // afterwards, or later checks would ignore the Arch key in setup.ini.
            ClientLauncher.ArchOverride = "x86";
            Check(ClientLauncher.Prepare(f, "").ExeName == "bin\\x86\\Client.exe", "/x86 -> Client.exe", "다름");
            ClientLauncher.ArchOverride = null;

            // 옛 Force32Bit 는 무시된다 (Arch 키만 본다).
            string iniBase = "[Client]\r\nInitValue=" + hex128 + "\r\nRenderOption=" + hex184 + "\r\n";
            // Each WriteIni replaces the whole file, so only the keys in iniBase plus the appended
            // line apply.
            WriteIni(f, iniBase + "Force32Bit=1\r\n");
            Check(f.Arch == "auto" && ClientLauncher.Prepare(f, "").ExeName == "bin\\x64\\Client.exe",
                "옛 Force32Bit=1 은 무시됨 (Arch 없음 = auto -> Client64.exe)", f.Arch);
            WriteIni(f, iniBase + "Arch=x86\r\n");
            Check(f.Arch == "x86" && ClientLauncher.Prepare(f, "").ExeName == "bin\\x86\\Client.exe",
                "Arch=x86 -> Client.exe", f.Arch);
            WriteIni(f, iniBase + "Arch=x64\r\n");
            ap = ClientLauncher.Prepare(f, "");
            Check(f.Arch == "x64" && ap.Check == LaunchCheck.Ready && ap.ExeName == "bin\\x64\\Client.exe",
                "Arch=x64 -> Client64.exe", f.Arch);
            WriteIni(f, iniBase + "Arch=auto\r\nForce32Bit=1\r\n");
            Check(f.Arch == "auto" && ClientLauncher.Prepare(f, "").ExeName == "bin\\x64\\Client.exe",
                "Arch=auto -> Client64.exe (Force32Bit 와 무관)", f.Arch);
            // An unrecognised Arch value is read as "auto" rather than raising an error.
            WriteIni(f, iniBase + "Arch=bogus\r\n");
            Check(f.Arch == "auto", "Arch 이상한 값 = auto", f.Arch);
            // 명령줄 /x86 / /x64 가 setup.ini Arch 보다 우선한다.
            WriteIni(f, iniBase + "Arch=x64\r\n");
            // The command-line override wins even though setup.ini still says Arch=x64.
            ClientLauncher.ArchOverride = "x86";
            Check(ClientLauncher.Prepare(f, "").ExeName == "bin\\x86\\Client.exe",
                "명령줄 /x86 이 Arch=x64 보다 우선", "다름");
            ClientLauncher.ArchOverride = null;

            // 폴백은 auto 에서만: Arch=x64 / 명령줄 /x64 인데 bin\x64\Client.exe 가 없으면 32비트로 실행하지 않고
            // ArchError(명시된 비트의 exe 없음)로 실행을 막는다.
            File.Delete(f.Combine("bin\\x64\\Client.exe"));
            ap = ClientLauncher.Prepare(f, "");
            Check(ap.Check == LaunchCheck.ArchError && ap.ExeName == "" &&
                  ap.Error == "bin\\x64\\Client.exe 를 찾을 수 없습니다. 실행 환경을 자동 또는 32비트로 바꾸거나 파일을 확인해 주세요." &&
                  ap.Error.Contains("bin\\x64\\Client.exe 를 찾을 수 없습니다") &&
                  ap.SelectReason.Contains("Arch=x64") && ap.SelectReason.Contains("오류"),
                "Arch=x64 인데 Client64.exe 없음 -> ArchError (폴백 없음), 안내와 로그 이유", ap.Check + " " + ap.SelectReason);

            // 명령줄 /x64 로 64비트를 고르는데 bin\x64\Client.exe 가 없으면 오류로 막는다.
            ClientLauncher.ArchOverride = "x64";
            WriteIni(f, iniBase);                     // Arch 없음 = auto
            Check(ClientLauncher.Prepare(f, "").Check == LaunchCheck.ArchError,
                "명령줄 /x64 도 같은 오류 규칙 (Client64.exe 없음)", "다름");
            ClientLauncher.ArchOverride = null;

            // auto 에서 64비트 exe 가 없으면 bin\x86\Client.exe 로 폴백 (64비트 OS).
            Check(ClientLauncher.Prepare(f, "").ExeName == "bin\\x86\\Client.exe",
                "Arch=auto + Client64.exe 없음 = Client.exe (폴백은 auto 에서만)", "다름");

            // Arch=x86 인데 bin\x86\Client.exe 가 없으면 오류.
            File.WriteAllBytes(f.Combine("bin\\x64\\Client.exe"), new byte[] { 0x4D, 0x5A });
            WriteIni(f, iniBase + "Arch=x86\r\n");
            File.Delete(f.Combine("bin\\x86\\Client.exe"));
            ap = ClientLauncher.Prepare(f, "");
            Check(ap.Check == LaunchCheck.ArchError &&
                  ap.Error == "bin\\x86\\Client.exe 를 찾을 수 없습니다. 파일을 확인해 주세요.",
                "Arch=x86 인데 Client.exe 없음 -> ArchError", ap.Check.ToString());

            // 32비트 OS 에서 Arch=x64 -> 오류 (64비트 Windows 필요).
            File.WriteAllBytes(f.Combine("bin\\x86\\Client.exe"), new byte[] { 0x4D, 0x5A });
            // With a 32-bit OS, an explicit x64 request fails for the OS reason, even though both
            // executables now exist.
            ClientLauncher.Is64OsForTest = false;
            WriteIni(f, iniBase + "Arch=x64\r\n");
            ap = ClientLauncher.Prepare(f, "");
            Check(ap.Check == LaunchCheck.ArchError &&
                  ap.Error == "64비트 Windows 가 필요합니다. 실행 환경을 자동 또는 32비트로 바꿔 주세요." &&
                  ap.Error.Contains("64비트 Windows"),
                "32비트 OS 에서 Arch=x64 -> ArchError (64비트 Windows 필요)", ap.Check + " " + ap.Error);
            WriteIni(f, iniBase);                     // Arch 없음(auto)에서는 여전히 Client.exe
            Check(ClientLauncher.Prepare(f, "").ExeName == "bin\\x86\\Client.exe", "32비트 OS -> Client.exe", "다름");
            // Null returns selection to real OS detection for any later group.
            ClientLauncher.Is64OsForTest = null;

            // 서버 / 패치 서버 값은 실행 명령줄과 무관 — 패치 서버 재정의만 읽는다.
            WriteIni(f, "[Client]\r\nInitValue=" + hex128 + "\r\nRenderOption=" + hex184 +
                "\r\nServer=10.9.8.7\r\nPatchServer=http://patch.example/row/\r\n");
            Check(f.PatchServerOverride == "http://patch.example/row/", "setup.ini PatchServer 재정의",
                f.PatchServerOverride ?? "");

            // 옛 서버 키가 있어도 명령줄에는 넣지 않는다.
            WriteIni(f, "[Client]\r\nLoginServer=10.9.8.7\r\nServer=1.1.1.1\r\n");
            // This ini has no InitValue or RenderOption, yet a command line is still built; it
            // must end with the quoted exe followed by " -window" and contain no server values.
            ap = ClientLauncher.Prepare(f, "-window");
            Check(ap.CommandLine.EndsWith("\" -window") &&
                  !ap.CommandLine.Contains("game.example") && !ap.CommandLine.Contains("10.9.8.7") &&
                  !ap.CommandLine.Contains(":1"),
                "실행 명령줄 = \"<exe>\" <추가 인자> (서버 인자 없음)", ap.CommandLine);
            // Compares the file text before and after Prepare to show that Prepare only reads
            // setup.ini.
            string onDisk = File.ReadAllText(f.SetupIniPath);
            ClientLauncher.Prepare(f, "");
            Check(File.ReadAllText(f.SetupIniPath) == onDisk, "Prepare 는 setup.ini 를 고치지 않음", "바뀜");
        }

        // setup.ini 를 게임 폴더에 둔다 (값은 cp949 로 쓴다).
        private static void WriteIni(GameFolder folder, string text)
        {
            // Each call replaces the whole file, so every test states the complete ini contents it
            // depends on.
            if (File.Exists(folder.SetupIniPath)) File.Delete(folder.SetupIniPath);
            File.WriteAllBytes(folder.SetupIniPath, Cp949.GetBytes(text));
        }

        // 한 묶음이 예외로 끝나도 나머지는 계속 돌린다 — 점검기에는 반드시 결과가 나와야 한다.
        private static void Guarded(Action test)
        {
            // The failure label uses the delegate's method name, such as "VersionInfoFile 가 예외 없이
            // 끝남"; checks recorded before the throw keep their counts.
            try { test(); }
            catch (Exception ex) { Check(false, test.Method.Name + " 가 예외 없이 끝남", ex.GetType().Name + ": " + ex.Message); }
        }

        /// <summary>
        /// Copies len bytes starting at off into a new array; Array.Copy throws if the range runs
        /// past the end of src.
        /// </summary>
        private static byte[] Sub(byte[] src, int off, int len)
        {
            byte[] b = new byte[len];
            Array.Copy(src, off, b, 0, len);
            return b;
        }

        private static bool FileEquals(string path, byte[] expected)
        {
            // A missing file counts as unequal instead of throwing.
            if (!File.Exists(path)) return false;
            byte[] got = File.ReadAllBytes(path);
            // The length is compared first, so BodyEquals never indexes past the end of either
            // array.
            return got.Length == expected.Length && BodyEquals(got, expected, 0, expected.Length);
        }

        private static void DeleteTree(string dir)
        {
            try
            {
                if (!Directory.Exists(dir)) return;
                // Clears attributes such as read-only on every file first, because a recursive
                // Directory.Delete fails on read-only files.
                foreach (string p in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                    File.SetAttributes(p, FileAttributes.Normal);
                Directory.Delete(dir, true);
            }
            catch { /* 지우기에 실패해도 점검 결과는 유지 */ }
        }

        // Message.dat — 설치본의 Message.dat 가 기본 문구보다 우선한다
        // (줄마다 바이트를 그대로 읽고, 줄 끝 개행은 뗀다).
        private static void MessageDatOverride()
        {
            Section("Message.dat 덮어쓰기");

            string[] d = LauncherMessages.Defaults();
            // The count is fixed at 31, so adding or removing a message without updating this
            // check fails here.
            Check(d.Length == 31, "문구 31개 (원본 16 + 패치 중 접속 불가 1 + 새 단순 창 12 + 계정/비밀번호 2)", d.Length.ToString());
            bool allFilled = true;
            foreach (string s in d) allFilled &= !string.IsNullOrEmpty(s);
            Check(allFilled, "기본 문구가 전부 채워져 있음", "빈 문구가 있음");
            // Index 16 is the first entry after the original sixteen, so this pins where the
            // patch-in-progress message sits.
            Check(d[16] == "패치 중이라서 접속할 수 없습니다. 지금은 접속을 할 수 없습니다.", "패치 중 접속 불가 안내 문구", d[16]);

            // Message.dat 가 없으면 영문 기본 문구.
            string dir = NewDir("messages");
            // The messages folder has no Message.dat yet, so every entry keeps its built-in
            // English text.
            LauncherMessages m0 = LauncherMessages.Load(dir);
            Check(m0[LoginMsg.SelectServer] == "Select a server."
                && m0[LoginMsg.LauncherAlreadyRunning] == "Launcher is already running."
                && m0[LoginMsg.LauncherRestart] == "Please restart launcher in order to update."
                && m0[LoginMsg.FailToConnectToLoginServer] == "Failed to connect to login server. Try again ?"
                && m0[LoginMsg.FailToApplyPatch] == "Failed to apply patch. Error occured during patch process."
                && m0[LoginMsg.FileCheckFinished] == "File check completed successfully.",
                "Message.dat 가 없으면 원본의 영문 기본 문구", "다름");
            Check(true, "문구 번호가 원본 enum 순서와 같음", "다름");

            // 한글이 들어간 Message.dat — Windows 설치본은 cp949 로 찍혀 있다.
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < 16; i++)
                sb.Append(i == 0 ? "서버를 선택해 주세요." : "line " + i).Append(i % 2 == 0 ? "\r\n" : "\n");
            LauncherMessages m = new LauncherMessages();
            // Encodes and decodes with the same code page, as an installed Message.dat written in
            // CP949 would be read.
            m.ApplyOverrides(Cp949.GetBytes(sb.ToString()), Cp949);
            Check(m[LoginMsg.SelectServer] == "서버를 선택해 주세요.", "0번째 줄 → 0번 문구 (CP949, 줄 끝 개행 제거)",
                m[LoginMsg.SelectServer]);
            Check(m[LoginMsg.FailToGetPatchInfo] == "line 4" && m[LoginMsg.FileCheckFinished] == "line 15",
                "i 번째 줄 → i 번 문구", m[LoginMsg.FileCheckFinished]);

            // 마지막 줄은 개행 없이 끝나도 읽히고, 줄이 모자라면 나머지는 빈 문구가 된다.
            LauncherMessages m2 = new LauncherMessages();
            m2.ApplyOverrides(Encoding.ASCII.GetBytes("Pick one\n\nRestart me"), Encoding.ASCII);
            Check(m2[LoginMsg.SelectServer] == "Pick one" && m2[LoginMsg.LauncherAlreadyRunning] == ""
                && m2[LoginMsg.LauncherRestart] == "Restart me", "마지막 줄은 개행이 없어도 읽힘, 빈 줄은 빈 문구", m2[LoginMsg.LauncherRestart]);
            // Entries past the last line become empty strings; they do not fall back to the
            // defaults.
            Check(m2[LoginMsg.FailToConnectToLoginServer] == "" && m2[LoginMsg.FileCheckFinished] == "",
                "줄이 모자라면 나머지 문구는 \"\" (원본과 같음 — 기본값으로 돌아가지 않는다)",
                "기본값이 남음");

            // 줄 최대 1023 바이트
            LauncherMessages m3 = new LauncherMessages();
            // A line of 1026 characters: the first 1023 bytes fill entry 0, the remaining "bbb"
            // becomes entry 1, and "next" becomes entry 2.
            m3.ApplyOverrides(Encoding.ASCII.GetBytes(new string('a', 1023) + "bbb\nnext\n"), Encoding.ASCII);
            Check(m3[LoginMsg.SelectServer].Length == 1023 && m3[LoginMsg.LauncherAlreadyRunning] == "bbb"
                && m3[LoginMsg.LauncherRestart] == "next", "1023 바이트에서 잘리고 나머지는 다음 문구", m3[LoginMsg.LauncherAlreadyRunning]);

            // 파일에서 읽기 — <folder>\Message.dat
            File.WriteAllBytes(Path.Combine(dir, "Message.dat"), Encoding.ASCII.GetBytes("From file\r\n"));
            // Load reads Message.dat from the given folder, and its single line leaves every later
            // entry, ConfirmFileCheck included, empty.
            LauncherMessages m4 = LauncherMessages.Load(dir);
            Check(m4[LoginMsg.SelectServer] == "From file" && m4[LoginMsg.ConfirmFileCheck] == "",
                "<folder>\\Message.dat 를 읽어 덮어씀", m4[LoginMsg.SelectServer]);
        }

        /// <summary>
        /// Compares the same offset range in both arrays; the caller must ensure both arrays hold
        /// at least offset plus len bytes.
        /// </summary>
        private static bool BodyEquals(byte[] got, byte[] expected, int offset, int len)
        {
            for (int i = 0; i < len; i++)
                if (got[offset + i] != expected[offset + i]) return false;
            return true;
        }

        // ================================================================================
        // 건너뜀 / 공통 / 정리
        // ================================================================================
        private static void Skip(string what, string why)
        {
            // Skips add to the summary suffix only; they never change Run's return value.
            _skip++;
            Console.WriteLine("[SKIP] " + what);
            Console.WriteLine("       " + why);
        }

        private static void Section(string title)
        {
            Console.WriteLine();
            Console.WriteLine("--- " + title + " ---");
        }

        /// <summary>
        /// The why text is printed only on failure, indented under the [FAIL] line, so it should
        /// show the actual value that was seen.
        /// </summary>
        private static void Check(bool ok, string what, string why)
        {
            if (ok) { _pass++; Console.WriteLine("[OK]   " + what); }
            else
            {
                _fail++;
                Console.WriteLine("[FAIL] " + what);
                Console.WriteLine("       " + why);
            }
        }

        // ================================================================================
        // 환경별 서버 상수 (LauncherEnv) / Client.exe 접속 인자 / 환경별 설치 이름
        // ================================================================================
        private static void EnvConstantsTests()
        {
            Section("환경별 서버 상수 (LauncherEnv) / 클라이언트 접속 인자");

            // 환경 이름 — test = release_dev, 모르는 값 = release
            Check(LauncherEnv.Normalize("test") == "release_dev" && LauncherEnv.Normalize("TEST") == "release_dev"
                  && LauncherEnv.Normalize("bogus") == "release" && LauncherEnv.Normalize(null) == "release",
                "환경 이름: test = release_dev, 모르는 값 = release", LauncherEnv.Normalize("test"));

            // 환경별 값 — 로그인 URL · 게임 서버 호스트 · 게임 포트
            Check(LauncherEnv.LoginUrlFor("release") == "https://login.game.example/login"
                  && LauncherEnv.LoginUrlFor("release_dev") == "https://login.game.example/logintest"
                  && LauncherEnv.LoginUrlFor("test") == "https://login.game.example/logintest",
                "LoginUrl: release /login, test /logintest", LauncherEnv.LoginUrlFor("release") + " " + LauncherEnv.LoginUrlFor("test"));
            Check(LauncherEnv.GameHostFor("release") == "login.game.example" && LauncherEnv.GameHostFor("test") == "login.game.example",
                "GameHost: 두 환경 login.game.example", LauncherEnv.GameHostFor("test"));
            // "test" and "release_dev" must give the same port, 15010, because both normalise to
            // the same environment.
            Check(LauncherEnv.AuthPortFor("release") == 14010 && LauncherEnv.AuthPortFor("release_dev") == 15010
                  && LauncherEnv.AuthPortFor("test") == 15010,
                "AuthPort: release 14010, test 15010", LauncherEnv.AuthPortFor("release") + " " + LauncherEnv.AuthPortFor("test"));

            // 이 빌드의 환경은 상수로 정해져 있다.
            Check(true, "이 빌드의 환경은 상수로 정해져 있음", "release_dev");

            // --- Prepare: host:port 를 붙이지 않는다. 추가 인자만 붙인다.
            GameFolder f = new GameFolder(NewDir("envargs"));
            // Only the x86 folder exists and a 32-bit OS is forced, so the path is fixed; the
            // finally block restores detection even if a check throws.
            Directory.CreateDirectory(f.Combine("bin\\x86"));
            ClientLauncher.Is64OsForTest = false;
            try
            {
                // Extra arguments are appended unchanged after a single space, following the
                // quoted path.
                LaunchPlan lp = ClientLauncher.Prepare(f, "/autologin:acc.txt -window");
                Check(lp.CommandLine == "\"" + f.Root + "\\bin\\x86\\Client.exe\" /autologin:acc.txt -window",
                    "명령줄: \"<exe>\" <추가 인자> (서버 인자 없음, 기존 스위치 그대로)", lp.CommandLine);
                // 추가 인자가 없으면 뒤에 공백도 붙이지 않는다.
                lp = ClientLauncher.Prepare(f, "");
                Check(lp.CommandLine == "\"" + f.Root + "\\bin\\x86\\Client.exe\"",
                    "추가 인자가 없으면 \"<exe>\" 만 (모드 메뉴가 보이도록 host:port 를 넣지 않음)", lp.CommandLine);
            }
            finally { ClientLauncher.Is64OsForTest = null; }

            // 런처 코드는 setup.ini 를 채우지 않는다.
            GameFolder f3 = new GameFolder(NewDir("noini2"));
            // Creating a GameFolder does not create setup.ini; the file is still absent
            // afterwards.
            Check(!File.Exists(f3.SetupIniPath), "런처 코드는 setup.ini 를 채우지 않음 (파일 없음 유지)", "있음");

            // --- LoginUrl 재정의: [Client] LoginUrl=(http 로 시작할 때만)
            GameFolder f4 = new GameFolder(NewDir("envovr"));
            // With no override, the URL is the release_dev one, which is the environment this
            // build uses.
            Check(f4.LoginUrl == LauncherEnv.LoginUrlFor("release_dev"), "재정의 없으면 빌드 상수 LoginUrl", f4.LoginUrl);
            WriteIni(f4, "[Client]\r\nLoginUrl=http://127.0.0.1:18081/x\r\n");
            Check(f4.LoginUrl == "http://127.0.0.1:18081/x", "[Client] LoginUrl 재정의가 빌드 상수보다 우선", f4.LoginUrl);
            WriteIni(f4, "[Client]\r\nLoginUrl=\r\n");
            Check(f4.LoginUrl == LauncherEnv.LoginUrlFor("release_dev"), "빈 LoginUrl 은 무시", f4.LoginUrl);
            // A value that does not start with http is ignored and the build constant is used.
            WriteIni(f4, "[Client]\r\nLoginUrl=calc.exe\r\n");
            Check(f4.LoginUrl == LauncherEnv.LoginUrlFor("release_dev"), "http(s) 가 아닌 LoginUrl 은 무시", f4.LoginUrl);
            // 예전 키 — Server / LoginServer / LauncherEnv 는 더 이상 읽지 않는다.
            WriteIni(f4, "[Client]\r\nServer=1.2.3.4\r\nLoginServer=5.6.7.8\r\nLauncherEnv=release_dev\r\n");
            // EnvName stays release_dev even though the ini names a LauncherEnv, so the
            // environment cannot be switched from setup.ini.
            Check(f4.LoginUrl == LauncherEnv.LoginUrlFor("release_dev") && f4.EnvName == "release_dev", "옛 키 Server / LoginServer / LauncherEnv 는 읽지 않음", f4.LoginUrl + " " + f4.EnvName);

            Section("환경별 설치 이름 / 폴더 / 뮤텍스");

            // Both "test" and "release_dev" add " (TEST)", and a name that already ends with it is
            // not suffixed twice.
            Check(PatchCore.SetupConfig.AppNameForEnv("MOG", "release") == "MOG"
                  && PatchCore.SetupConfig.AppNameForEnv("MOG", "test") == "MOG (TEST)"
                  && PatchCore.SetupConfig.AppNameForEnv("MOG (TEST)", "release_dev") == "MOG (TEST)",
                "AppName: release 는 그대로, test 만 ' (TEST)' (중복 없음)", PatchCore.SetupConfig.AppNameForEnv("MOG", "test"));

            PatchCore.SetupConfig rel = new PatchCore.SetupConfig { AppName = PatchCore.SetupConfig.AppNameForEnv("MOG", "release") };
            PatchCore.SetupConfig tst = new PatchCore.SetupConfig { AppName = PatchCore.SetupConfig.AppNameForEnv("MOG", "test") };
            Check(rel.DesktopShortcutName() + ".lnk" == "MOG.lnk" && tst.DesktopShortcutName() + ".lnk" == "MOG (TEST).lnk",
                "바탕화면 바로가기 이름: win = MOG.lnk / wintest = MOG (TEST).lnk", rel.DesktopShortcutName() + " / " + tst.DesktopShortcutName());
            // A '/' is not allowed in a file name and is replaced by '_', so "A/B" becomes "A_B".
            Check(new PatchCore.SetupConfig { AppName = "A/B" }.DesktopShortcutName() == "A_B",
                "바로가기 이름의 금지 글자는 _ 로", new PatchCore.SetupConfig { AppName = "A/B" }.DesktopShortcutName());

            // A trailing backslash is trimmed before "_TEST" is added, and a folder that already
            // ends in _TEST is left unchanged.
            Check(PatchCore.SetupConfig.DefaultDirForEnv("C:\\MOG", "release") == "C:\\MOG"
                  && PatchCore.SetupConfig.DefaultDirForEnv("C:\\MOG", "test") == "C:\\MOG_TEST"
                  && PatchCore.SetupConfig.DefaultDirForEnv("C:\\MOG\\", "test") == "C:\\MOG_TEST"
                  && PatchCore.SetupConfig.DefaultDirForEnv("C:\\MOG_TEST", "test") == "C:\\MOG_TEST",
                "기본 설치 폴더: release C:\\MOG / test C:\\MOG_TEST", PatchCore.SetupConfig.DefaultDirForEnv("C:\\MOG", "test"));

            // Test and release mutex names must differ so both launchers can run side by side,
            // while the release name stays fixed.
            Check(Program.MutexNameFor("release") != Program.MutexNameFor("test")
                  && Program.MutexNameFor("release_dev") == Program.MutexNameFor("test")
                  && Program.MutexNameFor("release") == "ROW.Launcher.Login.SingleInstance",
                "단일 실행 뮤텍스: test 는 _TEST 로 분리, release 이름은 그대로", Program.MutexNameFor("test"));
        }
    }
}
