/*
 * Entry point for the launcher executable: Main decides between opening the launcher window and
 * running one of the console verbs (selftest, screenshot, logincheck, patchinfo, update, launch).
 * Before either path it installs embedded assemblies, hooks unhandled exceptions to a crash log
 * and attaches to the parent console so output is visible from a shell. Window mode parses leading
 * test options, takes a per-environment named mutex and runs MainForm, optionally driven by timers
 * that click buttons, exit on a deadline and save a screenshot. Each console verb parses its own
 * options through NeedValue and reports through its exit code: 0 success, 1 failure, 2 usage
 * error, 3 for a launch whose check was not Ready. Command-line mistakes travel as UsageException
 * up to Main, which prints the message followed by the help text.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using LauncherNet.Core;
using LauncherNet.Net;
using LauncherNet.Patch;
using LauncherNet.Ui;
using PatchCore;

namespace LauncherNet
{
    internal static class Program
    {
        private const int DefaultTimeoutMs = 10000;

        // ----- 점검용 출력 (콘솔) -----
        // 창 앱으로 컴파일되어 있어 표준출력이 콘솔에 붙지 않는다. 콘솔에서 실행했을 때
        // (예: `Login update --dry-run`) 출력이 보이도록 부모 콘솔에 붙는다.
        // 이미 콘솔이 있으면(GetConsoleWindow != NULL) 아무 일도 하지 않는다.
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool AttachConsole(int dwProcessId);
        [DllImport("kernel32.dll")] private static extern IntPtr GetConsoleWindow();

        // 처리되지 않은 예외는 temp\launcher_error.log 에 남긴다.
        // 명령(selftest, update, ...)이 아니면 런처 창을 연다.
        [STAThread]
        private static int Main(string[] args)
        {
            // Runs first, ahead of the crash hook, the console attach and all argument parsing.
            EmbeddedAssemblies.Install();
            // The handler only appends to the log under the executable's base directory, not the
            // game folder. It does not stop the process from terminating; IsTerminating is
            // recorded so the log shows whether the crash was fatal.
            AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e)
            {
                WriteCrashLog("UnhandledException", e.ExceptionObject as Exception, e.IsTerminating, AppDomain.CurrentDomain.BaseDirectory);
            };
            // Must happen before anything writes to Console, otherwise usage text and [FAIL] lines
            // from a shell run would go nowhere.
            AttachParentConsole();

            // 첫 인자가 "Login" 이면 떼어 내고, 명령이 아니면 항상 런처 창을 연다.
            bool forceUi = false;
            // The match is exact and case-sensitive, unlike the verbs, which are lowercased.
            // Example: "Login update --dry-run" becomes ["update", "--dry-run"] with forceUi set;
            // update is still a verb, so the console update runs. "Login foo" becomes ["foo"], and
            // since foo is not a verb the window opens with foo as client arguments.
            if (args.Length > 0 && args[0] == "Login")
            {
                // A bare "Login" yields an empty array, which the check below sends to the window.
                string[] trimmed = new string[args.Length - 1];
                Array.Copy(args, 1, trimmed, 0, trimmed.Length);
                args = trimmed;
                forceUi = true;
            }

            try
            {
                // hasCli wins over forceUi, so a verb after "Login" still runs in the console.
                bool hasCli = args.Length > 0 && IsOneOf(args[0], CliVerbs);
                // The window opens for no arguments, or for a non-verb first argument when "Login"
                // was stripped or the argument is a window option such as "--folder". Any other
                // first word falls into the switch and ends at its default branch with usage and
                // exit code 2.
                if (args.Length == 0 || (!hasCli && (forceUi || IsOneOf(args[0], UiOptions))))
                    return RunUi(args);

                switch (args[0].ToLowerInvariant())
                {
                    case "selftest":
                        return SelfTest.Run();
                    case "screenshot":
                        return Screenshot(args);
                    case "logincheck":
                        if (args.Length < 2) { Usage(); return 2; }
                        // A version that uint.Parse rejects throws a FormatException or
                        // OverflowException, which the general catch reports with exit code 1
                        // rather than as a usage error.
                        return LoginCheck(args[1], args.Length > 2 ? uint.Parse(args[2]) : 0);
                    case "patchinfo":
                        if (args.Length < 2) { Usage(); return 2; }
                        return PatchInfo(args);
                    case "update":
                        return Update(args);
                    case "launch":
                        return Launch(args);
                    default:
                        Usage();
                        return 2;
                }
            }
            catch (UsageException ue)
            {
                // This catch has to stay ahead of the general one, since UsageException derives
                // from Exception and C# rejects a more specific catch placed after a general one.
                // Option errors thrown inside RunUi also end up here, before any window exists.
                Console.Error.WriteLine("[FAIL] " + ue.Message);
                Console.Error.WriteLine();
                Usage();
                return 2;
            }
            catch (Exception ex)
            {
                // Anything else, including exceptions thrown out of RunUi before Application.Run,
                // is reduced to type name and message with exit code 1; nothing is written to the
                // crash log on this path.
                Console.Error.WriteLine("[FAIL] " + ex.GetType().Name + ": " + ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Writes to standard output only; each caller chooses the exit code itself.
        /// </summary>
        private static void Usage()
        {
            Console.WriteLine("Launcher.Net");
            Console.WriteLine();
            Console.WriteLine("  (인자 없음)                     런처 창");
            Console.WriteLine("  [--folder <dir>] [<args>...]    런처 창. <args> 는 클라이언트 명령줄 끝에 붙는다");
            Console.WriteLine("                                  점검용: --exit-after <초> 뒤에 스스로 종료,");
            Console.WriteLine("                                          --shot <out.png> 종료 직전의 창을 그림으로 저장");
            Console.WriteLine("                                          --click <name>[,<name>...] 버튼을 차례로 누른다:");
            // The button list comes straight from MainForm.TestButtonNames, so the help text
            // follows whatever names the form accepts for --click.
            Console.WriteLine("                                              " + string.Join(" | ", MainForm.TestButtonNames));
            Console.WriteLine("                                          --click-gap <ms> 누르는 간격 (기본 1000)");
            Console.WriteLine("                                          --dry-external 주소 열기 / clientsetup.exe / Client.exe 를");
            Console.WriteLine("                                              실행하지 않고 하려던 일(명령줄, 주소, 작업 폴더)만 출력");
            Console.WriteLine("                                          --auto-answer ok|cancel 메시지 박스를 띄우지 않고 답한다");
            Console.WriteLine("                                  (점검용 옵션은 <args> 보다 앞에 와야 한다)");
            Console.WriteLine("  screenshot <out.png> [--folder <dir>] [--state contacting|patching|ready|closed|unreachable|failed]");
            Console.WriteLine("                                  창을 띄우지 않고(네트워크도 쓰지 않고) 그림으로 저장");
            Console.WriteLine("  selftest                        서버 없이 자체 점검");
            Console.WriteLine("  logincheck <loginUrl> [<ver>]   로그인 엔드포인트(HTTP GET)에 물어 open / patchUrl / message 출력");
            Console.WriteLine("  patchinfo <patchUrl> [--pubkey <base64>]");
            Console.WriteLine("                                  매니페스트(manifest.json)를 받아 서명 확인 + 버전 / 파일 수 / 크기 요약");
            Console.WriteLine("  update [--folder <dir>] [--url <patchUrl>] [--pubkey <base64>] [--check] [--dry-run]");
            Console.WriteLine("                                  패치 적용. --url 이 없으면 로그인 엔드포인트(setup.ini LoginUrl)에 물어본다 (항상 매니페스트와 비교)");
            Console.WriteLine("                                  --pubkey  서명 확인용 공개키 (생략하면 내장 키)");
            Console.WriteLine("                                  --check   파일 검사 모드 (해시를 새로 계산해 다른 파일을 다시 받음)");
            Console.WriteLine("                                  --dry-run 받을 목록만 출력 (받지 않고 파일도 안 바꿈)");
            Console.WriteLine("  launch [--folder <dir>] [--dry-run] [-- <extra args>]");
            Console.WriteLine("                                  Client.exe 실행. --dry-run 은 명령줄만 출력");
            Console.WriteLine();
            Console.WriteLine("  --folder 를 생략하면 이 실행 파일이 있는 폴더가 게임 폴더다.");
            Console.WriteLine("  클라이언트 버전은 <게임 폴더>\\version.dat (패치로 받는 파일), 설정은 <게임 폴더>\\setup.ini [Client] 에서 읽는다");
            Console.WriteLine("  (개발자 재정의: LoginUrl, PatchServer; InitValue, RenderOption).");
        }

        // ================= 런처 창 =================
        // 런처 창 단일 인스턴스 mutex 이름.
        private const string SingleInstanceMutexName = "ROW.Launcher.Login.SingleInstance";

        // 환경별 런처 창 mutex. DEV/EDITOR 테스트 런처가 normal 런처를 막지도, normal 런처가 테스트 런처를 막지도 않는다.
        internal static string MutexNameFor(string env)
        {
            // Editor environments get the "_EDITOR" suffix, a normalized "release_dev" gets
            // "_TEST", and everything else shares the base name. A test launcher and a normal
            // launcher therefore hold different mutexes and can both be open, while two windows of
            // the same environment block each other.
            if (LauncherEnv.IsEditor(env)) return SingleInstanceMutexName + "_EDITOR";
            if (LauncherEnv.Normalize(env) == "release_dev") return SingleInstanceMutexName + "_TEST";
            return SingleInstanceMutexName;
        }

        // 같은 환경의 런처가 이미 떠 있으면 메시지를 띄우고 1 을 돌려준다.
        private static int RunUi(string[] args)
        {
            // Defaults when an option is absent: no folder override, no timed exit, no screenshot,
            // no clicks, a 1000 ms gap between clicks, external actions really performed, and
            // message boxes shown normally.
            string folder = null;
            int exitAfter = 0;
            string shotPath = null;
            string[] clicks = new string[0];
            int clickGap = 1000;
            bool dryExternal = false;
            // --auto-answer ok|cancel: 메시지 박스를 띄우지 않고 답한다(점검용). true 가 OK 쪽.
            bool? autoAnswer = null;

            // Only leading window options are consumed; parsing stops at the first argument that
            // is not one, and everything from there on, even option-like text, becomes client
            // arguments. Example: ["--folder", "D:\g", "-x", "--shot", "a.png"] stops at index 2,
            // so "-x --shot a.png" is handed on via JoinExtraArgs and no screenshot is taken.
            int nonExtra = 0;
            while (nonExtra < args.Length && IsOneOf(args[nonExtra], UiOptions))
            {
                switch (args[nonExtra].ToLowerInvariant())
                {
                    case "--folder":
                        // NeedValue moves nonExtra onto the value, and the nonExtra++ at the
                        // bottom of the loop then steps past it, so a value such as "--shot" after
                        // "--folder" is taken as the folder rather than as an option.
                        folder = NeedValue(args, ref nonExtra);
                        break;
                    case "/x86":
                    case "--x86":
                        // ArchOverride is static, so it remains in effect for every later client
                        // start made by this process.
                        ClientLauncher.ArchOverride = "x86";
                        break;
                    case "/x64":
                    case "--x64":
                        ClientLauncher.ArchOverride = "x64";
                        break;
                    case "--shot":
                        shotPath = NeedValue(args, ref nonExtra);
                        break;
                    case "--dry-external":
                        dryExternal = true;
                        break;
                    case "--click":
                        // Names are lowercased and empty entries dropped, so "--click ," gives no
                        // clicks at all. A repeated --click replaces the earlier list instead of
                        // adding to it. Every name is validated here, before any window is built.
                        clicks = NeedValue(args, ref nonExtra).ToLowerInvariant().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string name in clicks)
                        {
                            if (Array.IndexOf(MainForm.TestButtonNames, name) < 0)
                            {
                                throw new UsageException("--click: 알 수 없는 버튼 '" + name + "' (" + string.Join(" | ", MainForm.TestButtonNames) + ")");
                            }
                        }
                        break;
                    case "--click-gap":
                        // Zero is accepted and means clicks as fast as the 50 ms timer allows;
                        // negative or non-numeric values throw.
                        if (!int.TryParse(NeedValue(args, ref nonExtra), out clickGap) || clickGap < 0)
                            throw new UsageException("--click-gap 은 0 이상의 밀리초 숫자여야 합니다.");
                        break;
                    case "--auto-answer":
                        switch (NeedValue(args, ref nonExtra).ToLowerInvariant())
                        {
                            case "ok":
                                autoAnswer = true;
                                break;
                            case "cancel":
                                autoAnswer = false;
                                break;
                            default:
                                throw new UsageException("--auto-answer 는 ok 또는 cancel 이어야 합니다.");
                        }
                        break;
                    case "--exit-after":
                        // Must be at least one second; 0 and non-numbers are rejected rather than
                        // meaning "never exit".
                        if (!int.TryParse(NeedValue(args, ref nonExtra), out exitAfter) || exitAfter <= 0)
                            throw new UsageException("--exit-after 는 1 이상의 초 단위 숫자여야 합니다.");
                        break;
                }
                nonExtra++;
            }
            string extra = LauncherRules.JoinExtraArgs(args, nonExtra);

            GameFolder gf = GameFolder.Resolve(folder);
            // These must run before the first control is created, and the "already running"
            // MessageBox below counts as one.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // mutex 이름은 ENV 로 정한다.
            bool createdNew;
            // initiallyOwned is true, so createdNew is false when another process already holds
            // this name. The mutex stays held while the using block runs, which means until the
            // window closes or ExitAfter ends the process.
            using (Mutex mutex = new Mutex(true, MutexNameFor(gf.EnvName), out createdNew))
            {
                if (!createdNew)
                {
                    Console.WriteLine("[ui] already running");
                    // The text is looked up through LauncherMessages for the game folder, and exit
                    // code 1 reports the refusal to the caller.
                    MessageBox.Show(LauncherMessages.Load(gf.Root)[LoginMsg.LauncherAlreadyRunning], "WELRINOR Launcher");
                    return 1;
                }

                // One stopwatch serves both the log timestamps and the timers of the test drivers,
                // so logged times and click or exit deadlines use the same clock.
                Stopwatch clk = Stopwatch.StartNew();
                using (MainForm form = new MainForm(gf, extra, true))
                {
                    form.Log = delegate(string line)
                    {
                        // Example line: "[ui +  1234ms] window closed"; the elapsed milliseconds
                        // are right-aligned in six characters.
                        Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "[ui +{0,6}ms] {1}", clk.ElapsedMilliseconds, line));
                    };
                    form.DryExternal = dryExternal;
                    form.AutoAnswer = autoAnswer;
                    if (dryExternal || autoAnswer.HasValue)
                    {
                        form.Log("test options: dry-external=" + dryExternal + ", auto-answer="
                            + (autoAnswer.HasValue ? (autoAnswer.Value ? "ok" : "cancel") : "(none)"));
                    }

                    // Both drivers only attach handlers here; their timers start on the form's
                    // Shown event, which Application.Run raises.
                    if (exitAfter > 0) ExitAfter(form, clk, exitAfter, shotPath);
                    if (clicks.Length > 0) DriveClicks(form, clk, clicks, clickGap);
                    Application.Run(form);
                    form.Log("window closed");
                }
            }
            // Flushed so the console shows everything once the attached parent shell regains the
            // prompt.
            Console.Out.Flush();
            return 0;
        }

        // --click 점검. 창이 뜬 뒤 gapMs 간격으로 버튼을 하나씩 누른다.
        // 창이 준비되지 않았으면 8초까지 기다린다.
        private static void DriveClicks(MainForm form, Stopwatch clk, string[] clicks, int gapMs)
        {
            // State captured by the timer closure: next is the index of the next button, busy
            // guards against re-entry, notBefore is the earliest stopwatch time for the next
            // click, and waitingSince marks when a readiness wait began, -1 meaning none.
            int next = 0;
            bool busy = false;
            long notBefore = 0;
            long waitingSince = -1;

            // A WinForms timer ticks on the UI thread. A click that opens a modal box runs a
            // nested message loop in which this timer keeps ticking, and busy stops those ticks
            // from pressing further buttons meanwhile.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 50;
            timer.Tick += delegate
            {
                if (busy) return;
                if (form.TestClosed) { timer.Stop(); return; }
                long now = clk.ElapsedMilliseconds;
                if (now < notBefore) return;
                // 준비가 안 됐으면 기다리되, 8초가 지나면 그냥 누른다.
                if (!form.TestReady)
                {
                    if (waitingSince < 0) waitingSince = now;
                    // Example with a 1000 ms gap and a form that never becomes ready: the first
                    // eligible tick comes about 1000 ms after Shown, the wait starts then, and the
                    // click is forced about 8 s later.
                    if (now - waitingSince < 8000) return;
                    form.Log("test: not ready after 8000 ms, going on anyway");
                }
                // Reset after each click, so every click gets its own 8 s allowance rather than
                // sharing one.
                waitingSince = -1;
                busy = true;
                try
                {
                    if (next < clicks.Length)
                    {
                        form.TestClick(clicks[next]);
                        next++;
                    }
                    // Checked right after delivering, so the timer stops on the tick that made the
                    // last click instead of one gap later.
                    if (next >= clicks.Length)
                    {
                        timer.Stop();
                        if (!form.TestClosed) form.Log("test: all clicks delivered");
                    }
                }
                finally
                {
                    busy = false;
                    // The gap counts from the end of a click, so a click that blocked for a while
                    // (a dialog, for instance) pushes the next one back by that time.
                    notBefore = clk.ElapsedMilliseconds + gapMs;
                }
            };
            form.Shown += delegate
            {
                // The first click comes no earlier than one gap after the window is shown.
                notBefore = clk.ElapsedMilliseconds + gapMs;
                timer.Start();
            };
        }

        // 점검용. 창이 뜬 뒤 seconds 초가 지나면 하트비트 통계(가장 긴 틈)와 상태를 찍고,
        // 필요하면 창을 그림으로 저장한 뒤 스스로 끝낸다.
        private static void ExitAfter(MainForm form, Stopwatch clk, int seconds, string shotPath)
        {
            // lastHeartbeat of -1 means no tick yet, so the first tick records no gap. The timer
            // asks for 50 ms, so a longest gap far above that shows how long the UI thread was
            // blocked.
            long lastHeartbeat = -1;
            long maxGap = 0;
            int beatCount = 0;

            System.Windows.Forms.Timer heartbeat = new System.Windows.Forms.Timer();
            heartbeat.Interval = 50;
            heartbeat.Tick += delegate
            {
                long now = clk.ElapsedMilliseconds;
                if (lastHeartbeat >= 0)
                {
                    long gap = now - lastHeartbeat;
                    if (gap > maxGap) maxGap = gap;
                }
                lastHeartbeat = now;
                beatCount += 1;
                // The deadline counts from when RunUi started the stopwatch, before the form was
                // built, not from Shown. The 1000L multiplier keeps the product in long
                // arithmetic; with seconds = 5 the timer stops on the first tick at or after 5000
                // ms.
                if (now < seconds * 1000L) return;

                heartbeat.Stop();
                form.Log(string.Format(CultureInfo.InvariantCulture,
                    "ui heartbeat: {0} ticks, longest gap {1} ms", beatCount, maxGap));
                form.Log("final status: " + form.StatusText);
                if (shotPath != null)
                {
                    // Captures the form as it looks at this moment, after any clicks that have
                    // already run.
                    using (Bitmap bmp = form.RenderToBitmap())
                    {
                        bmp.Save(shotPath, ImageFormat.Png);
                        form.Log("shot saved: " + shotPath + " (" + bmp.Width + "x" + bmp.Height + ")");
                    }
                }
                Console.Out.Flush();
                // Ends the process at once: RunUi never logs "window closed" or returns, which is
                // why output is flushed first; the OS releases the mutex.
                Environment.Exit(0);
            };
            form.Shown += delegate
            {
                heartbeat.Start();
            };
        }

        // 창을 띄우지 않고 --state 로 고른 화면을 PNG 한 장으로 저장한다.
        // 화면이 어떻게 생기는지 확인하기 위한 점검용 명령이라 네트워크도 쓰지 않는다.
        private static int Screenshot(string[] args)
        {
            // The output file must come right after the verb; only --folder and --state may follow
            // it.
            if (args.Length < 2) throw new UsageException("screenshot 뒤에 저장할 파일 이름이 없습니다.");
            // Resolved against the current directory, so the printed path says where the file
            // actually went.
            string path = Path.GetFullPath(args[1]);

            string folder = null;
            string state = "contacting";
            for (int i = 2; i < args.Length; i++)
            {
                switch (args[i].ToLowerInvariant())
                {
                    case "--folder":
                        folder = NeedValue(args, ref i);
                        break;
                    case "--state":
                        state = NeedValue(args, ref i).ToLowerInvariant();
                        break;
                    default:
                        throw new UsageException("알 수 없는 옵션: " + args[i]);
                }
            }
            // The state is lowercased first and must then match one of MainForm.DemoStates
            // exactly; the default is "contacting".
            if (Array.IndexOf(MainForm.DemoStates, state) < 0)
                throw new UsageException("--state 는 " + string.Join(" | ", MainForm.DemoStates) + " 중 하나여야 합니다.");

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            GameFolder gf = GameFolder.Resolve(folder);
            // The form is never shown and no message loop runs; ApplyDemoState sets the screen and
            // RenderToBitmap draws it directly.
            using (MainForm form = new MainForm(gf, "", false))
            {
                form.ApplyDemoState(state);
                using (Bitmap bmp = form.RenderToBitmap())
                {
                    bmp.Save(path, ImageFormat.Png);
                    Console.WriteLine(path + "  " + bmp.Width + "x" + bmp.Height + "  state=" + state);
                }
            }
            return 0;
        }

        // ----- 점검용 -----
        private static int LoginCheck(string url, uint version)
        {
            // Printed before the query so the exact request URL is visible even when the server
            // cannot be reached.
            Console.WriteLine("request : " + LoginEndpoint.BuildRequestUrl(url, version));
            LoginResult lr = LoginEndpoint.Query(url, version, 6000, null);
            // Exit code 1 only for an unreachable server; a reachable server returns 0 whatever
            // its open flag says.
            if (!lr.Reached)
            {
                Console.Error.WriteLine("[FAIL] 서버에 연결할 수 없음: " + lr.Error);
                return 1;
            }
            Console.WriteLine("open    : " + lr.Info.Open);
            // Empty values are printed as "(없음)" so a blank field is distinguishable from a
            // missing line.
            Console.WriteLine("patchUrl: " + (lr.Info.PatchUrl.Length == 0 ? "(없음)" : lr.Info.PatchUrl));
            Console.WriteLine("message : " + (lr.Info.Message.Length == 0 ? "(없음)" : lr.Info.Message));
            return 0;
        }

        private static string NeedValue(string[] args, ref int i)
        {
            // Example: for ["update", "--url"] with i = 1, 2 >= 2 throws "--url 뒤에 값이 없습니다.";
            // otherwise i moves onto the value so the caller's loop skips it.
            if (i + 1 >= args.Length)
                throw new UsageException(args[i] + " 뒤에 값이 없습니다.");
            return args[++i];
        }

        private static int PatchInfo(string[] args)
        {
            string url = args[1];
            string pubkey = null;
            for (int i = 2; i < args.Length; i++)
            {
                switch (args[i].ToLowerInvariant())
                {
                    case "--pubkey":
                        pubkey = NeedValue(args, ref i);
                        break;
                    default:
                        throw new UsageException("알 수 없는 옵션: " + args[i]);
                }
            }

            // 게임 폴더를 건드리지 않도록 임시 폴더를 루트로 쓴다.
            string temp = Path.Combine(Path.GetTempPath(), "LauncherNet_patchinfo_" + Process.GetCurrentProcess().Id);
            Directory.CreateDirectory(temp);
            Manifest m;
            try
            {
                UpdateManager mgr = new UpdateManager();
                mgr.RootPath = temp;
                mgr.ServerPath = url;
                // With the cache off the manifest is always downloaded in full instead of being
                // reused from the temporary root.
                mgr.UseManifestCache = false;
                if (pubkey != null) mgr.PublicKeyBase64 = pubkey;

                m = mgr.LoadManifest();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[FAIL] " + ex.Message);
                return 1;
            }
            finally
            {
                // Runs on both paths, including the return 1 in the catch; a failed delete is
                // ignored because the summary does not depend on it.
                try { Directory.Delete(temp, true); } catch { }
            }

            // Both totals are long, so archives whose sizes add up past the int range still sum
            // correctly.
            long totalUncompressed = 0L, totalCompressed = 0L;
            foreach (ManifestFile f in m.Files)
            {
                totalUncompressed += f.Size;
                totalCompressed += f.CSize;
            }
            Console.WriteLine("url      : " + UpdateManager.CombineUrl(url, "manifest.json"));
            // Printed on any normal return from LoadManifest; a failure there lands in the catch
            // above and exits with code 1 before this line.
            Console.WriteLine("signature: OK (공개키로 확인함)");
            Console.WriteLine("version  : " + m.Version);
            Console.WriteLine("created  : " + m.Created);
            Console.WriteLine("files    : " + m.Files.Count);
            Console.WriteLine("bytes    : " + totalUncompressed.ToString("N0") + " (풀었을 때 크기의 합), " + totalCompressed.ToString("N0") + " (blob 크기의 합)");
            return 0;
        }

        private static int Update(string[] args)
        {
            string folder = null;
            string url = null;
            string pubkey = null;
            bool check = false;
            bool dryRun = false;
            for (int i = 1; i < args.Length; i++)
            {
                switch (args[i].ToLowerInvariant())
                {
                    case "--folder":
                        folder = NeedValue(args, ref i);
                        break;
                    case "--url":
                        url = NeedValue(args, ref i);
                        break;
                    case "--pubkey":
                        pubkey = NeedValue(args, ref i);
                        break;
                    case "--check":
                        check = true;
                        break;
                    case "--dry-run":
                        dryRun = true;
                        break;
                    default:
                        throw new UsageException("알 수 없는 옵션: " + args[i]);
                }
            }

            GameFolder gf = GameFolder.Resolve(folder);
            // Checked before reading version.dat, so a wrong --folder fails with a clear message
            // and exit code 1.
            if (!Directory.Exists(gf.Root))
            {
                Console.Error.WriteLine("[FAIL] 게임 폴더가 없습니다: " + gf.Root);
                return 1;
            }
            uint localVersion = gf.ReadVersion();

            Console.WriteLine("folder        : " + gf.Root);
            Console.WriteLine("local version : " + localVersion + "  (version.dat)");
            Console.WriteLine("mode          : " + (check ? "file check" : "normal") + (dryRun ? " (dry-run)" : ""));

            // 이미 알고 있는 주소
            if (url != null)
            {
                Console.WriteLine("patch url     : " + url + "  (--url)");
            }
            else
            {
                string loginUrl = gf.LoginUrl;
                Console.WriteLine("login url     : " + loginUrl);

                // Editor environments take the result from LoginEndpoint.ForEditor instead of
                // querying the network; otherwise the local version goes along with the query.
                LoginResult lr = LauncherEnv.IsEditor(gf.EnvName) ? LoginEndpoint.ForEditor() : LoginEndpoint.Query(loginUrl, localVersion, 6000, null);
                Console.WriteLine(lr.Reached
                    ? ("login result  : open=" + lr.Info.Open + ", patchUrl=" + (lr.Info.PatchUrl.Length == 0 ? "(없음)" : lr.Info.PatchUrl) + ", message=" + lr.Info.Message)
                    : ("login result  : 서버에 연결할 수 없음 (" + lr.Error + ")"));

                // DecidePatch combines the setup.ini PatchServer value and the login result into
                // one plan; Source names where the chosen URL came from.
                PatchPlan plan = LauncherRules.DecidePatch(gf.GetIniString("PatchServer"), lr);
                Console.WriteLine("launcher env  : " + gf.EnvName + " (" + LauncherEnv.Describe(gf.EnvName) + ")");
                Console.WriteLine("patch url     : " + (plan.Patch ? plan.Url : "(없음)") + "  (" + plan.Source + ")");
                if (!plan.Patch)
                {
                    Console.Error.WriteLine("[FAIL] 패치 주소를 알 수 없습니다 (서버가 patchUrl 을 주지 않았고 setup.ini PatchServer 도 없음).");
                    return 1;
                }
                url = plan.Url;
            }
            Console.WriteLine();

            UpdateManager mgr = new UpdateManager();
            mgr.RootPath = gf.Root;
            mgr.ServerPath = url;
            // Check mode and dry-run are independent; both together list what a full file check
            // would fetch without changing anything.
            mgr.FileCheckMode = check;
            mgr.DryRun = dryRun;
            if (pubkey != null) mgr.PublicKeyBase64 = pubkey;

            // Throttle state for the progress lines. lastStage starts at Done, so the first report
            // of any other stage always prints.
            var lastStage = UpdateStage.Done;
            int lastTick = Environment.TickCount;
            string lastLine = "";
            Action<UpdateProgress> report = delegate(UpdateProgress p)
            {
                // 단계가 같으면 약 300ms 에 한 줄만 찍는다 (파일 100% 는 항상).
                int now = Environment.TickCount;
                // unchecked handles TickCount wrapping to negative. Example: Download reports at
                // 0, 100 and 200 ms print only the first, unless one of them reaches 100% for its
                // file.
                if (p.Stage == lastStage && unchecked(now - lastTick) < 300 && p.FilePercent < 100f) return;
                string line = string.Format("[{0,5:F1}%] {1,-8} file {2,5:F1}%  {3}",
                    p.TotalPercent, p.Stage, p.FilePercent, p.Status.Trim());
                // 같은 줄은 다시 찍지 않는다.
                if (line == lastLine) return;
                // A line dropped as a duplicate leaves lastTick as it was, so the 300 ms window
                // keeps running from the last line actually printed.
                lastStage = p.Stage;
                lastTick = now;
                lastLine = line;
                Console.WriteLine(line);
            };
            mgr.Progress = report;

            UpdateResult r = mgr.Run();

            Console.WriteLine();
            Console.WriteLine(new string('-', 70));
            Console.WriteLine("result           : " + r.Status + (r.Error.Length > 0 ? ("  — " + r.Error) : ""));
            Console.WriteLine("manifest version : " + r.ManifestVersion + "  (" + r.ManifestFileCount + " files)");
            // Manifest details are printed only if a manifest was actually obtained, judged by a
            // nonzero version or byte count.
            if (r.ManifestVersion > 0 || r.ManifestBytes > 0)
                Console.WriteLine(r.ManifestFromCache ? "manifest         : 캐시 사용(304)"
                    : ("manifest         : 전체 받음(" + r.ManifestBytes + " bytes, 압축 " + r.ManifestBytesOnWire + ")"));
            // Dry-run prints planned counts and sizes from the download and delete lists; a real
            // run prints the counters of work actually done.
            Console.WriteLine((dryRun ? "would download   " : "downloaded       ") + ": " + (dryRun ? r.Downloads.Count : r.DownloadedCount) + " files "
                + "(" + (dryRun ? r.DownloadTotalBytes : r.DownloadedBytes).ToString("N0") + " bytes 압축)");
            Console.WriteLine((dryRun ? "would delete     " : "deleted          ") + ": " + (dryRun ? r.Deletes.Count : r.DeletedCount) + " files");
            Console.WriteLine("unchanged        : " + r.UnchangedCount + " files");
            // 받는 방식(묶음+낱개)과 그 근거.
            if (r.ManifestVersion > 0 || r.ManifestFileCount > 0)
            {
                int blobFiles = dryRun ? r.PlannedBlobFiles : r.BlobFilesDownloaded;
                // 1048576 bytes is one MiB; a PackPartBytes of 52428800 prints as "50.0".
                string partMB = (r.PackPartBytes / 1048576.0).ToString("F1", CultureInfo.InvariantCulture);
                Console.WriteLine(r.UsedPack
                    ? ("method           : 묶음 " + r.PackPartCount + "개 조각(" + partMB + "MB) + 낱개 " + blobFiles + "개")
                    : ("method           : 낱개 " + blobFiles + "개"));
                // The share of files covered by the pack that are actually needed; example: 30 of
                // 40 gives 75.0%. Guarded so an empty pack prints 0.0 instead of dividing by zero.
                double pct = r.PackCovered > 0
                    ? r.PackNeededCovered * 100.0 / r.PackCovered
                    : 0.0;
                // The threshold is stored as a fraction, so 0.6 prints as "60%". The skip reason
                // appears only when the pack was not used and a reason was given.
                Console.WriteLine("pack basis       : neededCovered=" + r.PackNeededCovered + " packCovered=" + r.PackCovered
                    + " (" + pct.ToString("F1", CultureInfo.InvariantCulture) + "%, threshold "
                    + (r.PackThresholdUsed * 100.0).ToString("F0", CultureInfo.InvariantCulture) + "%)"
                    + (r.UsedPack || r.PackSkipReason.Length == 0 ? "" : ("  [" + r.PackSkipReason + "]")));
                // 실제로 받았을 때 조각이 몇 개 새로 받아졌고 몇 개가 다시 쓰였는지.
                if (!dryRun)
                    Console.WriteLine("pack result      : parts downloaded " + r.PackPartsDownloaded + ", reused " + r.PackPartsReused
                        + ", files extracted " + r.PackFilesExtracted + ", blob files " + r.BlobFilesDownloaded);
            }

            if (dryRun)
            {
                int shown = 0;
                // Lists at most 15 downloads and then a "... 외 N개" line with the remainder.
                for (int i = 0; i < r.Downloads.Count && shown < 15; i++, shown++)
                {
                    ManifestFile f = r.Downloads[i];
                    Console.WriteLine("      + " + f.Path + "  (" + f.Size.ToString("N0") + " bytes)");
                }
                if (r.Downloads.Count > shown) Console.WriteLine("      ... 외 " + (r.Downloads.Count - shown) + "개");
                shown = 0;
                // Deletes are also capped at 15.
                for (int i = 0; i < r.Deletes.Count && shown < 15; i++, shown++)
                    Console.WriteLine("      - " + r.Deletes[i]);
            }
            else
            {
                if (r.LoginUpdated) Console.WriteLine("[알림] Login.new 를 받았습니다. Please restart launcher in order to update.");
            }

            // Any status other than Success gives exit code 1, including a dry run that did not
            // end in Success.
            return r.Status == UpdateStatus.Success ? 0 : 1;
        }

        private static int Launch(string[] args)
        {
            string folder = null;
            bool dryRun = false;

            string extra = "";
            for (int i = 1; i < args.Length; i++)
            {
                // "--" is checked before the switch, so it is not rejected as an unknown option.
                // Everything after it is joined as the window joins its client arguments.
                if (args[i] == "--")
                {
                    // Joined from the argument after "--" to the end; the loop stops here, so
                    // options placed after "--" are passed to the client untouched.
                    extra = LauncherRules.JoinExtraArgs(args, i + 1);
                    break;
                }
                switch (args[i].ToLowerInvariant())
                {
                    case "--folder":
                        folder = NeedValue(args, ref i);
                        break;
                    case "--dry-run":
                        dryRun = true;
                        break;
                    case "/x86":
                    case "--x86":
                        ClientLauncher.ArchOverride = "x86";
                        break;
                    case "/x64":
                    case "--x64":
                        ClientLauncher.ArchOverride = "x64";
                        break;
                    default:
                        throw new UsageException("알 수 없는 옵션: " + args[i]);
                }
            }

            // GameFolder.Resolve(null) is used when --folder is absent, the same as in window
            // mode.
            LaunchPlan plan = ClientLauncher.Prepare(GameFolder.Resolve(folder), extra);
            Console.WriteLine("exe choice   : " + plan.ExeName + " (" + plan.SelectReason + ")");
            Console.WriteLine("application  : " + plan.Application);
            Console.WriteLine("command line : \"" + plan.CommandLine + "\"");
            Console.WriteLine("working dir  : " + plan.WorkingDirectory);
            Console.WriteLine("setup.ini    : InitValue=" + (plan.HasInitValue ? "ok" : "없음/손상")
                + ", RenderOption=" + (plan.HasRenderOption ? "ok" : "없음/손상"));
            Console.WriteLine("check        : " + plan.Check);
            switch (plan.Check)
            {
                case LaunchCheck.SetupRequired:
                    Console.WriteLine("[알림] 설정이 없습니다. 먼저 설정 프로그램을 실행해야 합니다: " + plan.SetupProgram);
                    break;
                case LaunchCheck.ClientMissing:
                    Console.WriteLine("[알림] 클라이언트가 없습니다: " + plan.Application);
                    break;
                case LaunchCheck.ArchError:
                    Console.WriteLine("[알림] 실행 환경 오류: " + plan.Error);
                    break;
            }

            // A dry run returns 0 even when the check failed; the notices above already say why it
            // would not start.
            if (dryRun)
            {
                Console.WriteLine("(dry-run: 실행하지 않음)");
                return 0;
            }
            if (plan.Check != LaunchCheck.Ready)
            {
                Console.Error.WriteLine("[FAIL] 실행하지 않았습니다.");
                // Exit code 3 keeps "not started because of the check" apart from exceptions (1)
                // and usage errors (2).
                return 3;
            }
            int pid = ClientLauncher.Start(plan);
            Console.WriteLine("started      : pid " + pid);
            return 0;
        }

        /// <summary>
        /// Entries are lowercase because IsOneOf lowercases the argument. "help" is listed as a
        /// verb but has no case in the switch, so it reaches the default branch and prints usage
        /// with exit code 2.
        /// </summary>
        private static readonly string[] CliVerbs = new string[] { "selftest", "logincheck", "patchinfo", "update", "launch", "screenshot", "help" };
        /// <summary>
        /// Everything RunUi accepts before the client arguments; Main also uses this list to send a
        /// first argument such as "--folder" to the window without "Login".
        /// </summary>
        private static readonly string[] UiOptions = new string[] { "--folder", "--exit-after", "--shot", "/x86", "/x64", "--x86", "--x64", "--click", "--click-gap", "--dry-external", "--auto-answer" };

        private static void AttachParentConsole()
        {
            // 이미 콘솔이 있으면 붙이지 않는다.
            if (GetConsoleWindow() != IntPtr.Zero) return;
            // The encoding is changed only after a successful attach, so the Korean help text is
            // not garbled; any failure to set it is ignored and the default encoding stays.
            if (AttachConsole(ATTACH_PARENT_PROCESS))
            {
                try { Console.OutputEncoding = Encoding.UTF8; }
                catch { }
            }
        }

        /// <summary>
        /// Win32 value that makes AttachConsole pick the parent process's console.
        /// </summary>
        private const int ATTACH_PARENT_PROCESS = -1;

        private static bool IsOneOf(string arg, string[] list)
        {
            // Case-insensitive only in the argument; the list entries themselves must already be
            // lowercase to match.
            return Array.IndexOf(list, arg.ToLowerInvariant()) >= 0;
        }

        // 처리되지 않은 예외를 <baseDir>\temp\launcher_error.log 에 덧붙인다.
        // 쓸 수 없어도(읽기 전용 설치 폴더) 무시한다.
        internal static void WriteCrashLog(string kind, Exception ex, bool terminating, string baseDir)
        {
            // Every step, from creating temp to writing the file, sits inside this try, so a
            // logging failure can never throw from the unhandled-exception handler.
            try
            {
                string tmp = Path.Combine(baseDir, "temp");
                Directory.CreateDirectory(tmp);

                string log = Path.Combine(tmp, "launcher_error.log");
                var sb = new StringBuilder();
                // Each entry is a local-time stamp line with the kind and terminating flag, then
                // the full exception text or a placeholder, then a blank separator line.
                sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                sb.Append(" [").Append(kind).Append("] terminating=").AppendLine(terminating.ToString());
                sb.AppendLine(ex != null ? ex.ToString() : "(예외 객체 없음)");
                sb.Append("\r\n");
                File.AppendAllText(log, sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Marks a bad command line; Main catches it apart from other exceptions to print the
        /// message, the help text and exit code 2.
        /// </summary>
        private sealed class UsageException : Exception
        {
            public UsageException(string message) : base(message) { }
        }
    }
}
