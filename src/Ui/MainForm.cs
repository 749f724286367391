/*
 * Builds the launcher window and runs its startup flow. Once the window is shown, two background
 * threads query the login endpoint and fetch news at the same time, and each posts its result back
 * to the UI thread. The login result sets the title and the notice, and it decides whether a patch
 * runs. A patch runs UpdateManager on a third thread, whose progress is merged into single UI
 * updates. The flags _patching and _setupRunning drive every button state through ApplyButtons.
 * Log, DryExternal, AutoAnswer and the members ending in Test let the flow run with no dialogs or
 * outside processes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using LauncherNet.Core;
using LauncherNet.Net;
using LauncherNet.Patch;

namespace LauncherNet.Ui
{
    /// <summary>
    /// 런처 창. 로그인 서버에 묻고, 패치하고, 소식과 버전을 보이고, 클라이언트를 실행한다.
    /// 판단은 LauncherRules, 문구는 LauncherMessages 에 맡긴다.
    /// </summary>
    public sealed class MainForm : Form
    {
        /// <summary>
        /// These are the keys AddButton stores in _buttons; TestClick looks buttons up by these
        /// names.
        /// </summary>
        public static readonly string[] TestButtonNames = { "run", "settings", "exit", "account", "password" };
        /// <summary>
        /// These match the cases in ApplyDemoState; any other name only loads the sample news and
        /// sets the buttons.
        /// </summary>
        public static readonly string[] DemoStates = { "contacting", "patching", "ready", "closed", "unreachable", "failed" };

        private const string SetupExe = "clientsetup.exe";
        private const int LoginTimeoutMs = 6000;
        private const int NewsTimeoutMs = 10000;
        /// <summary>
        /// RenderToBitmap paints a caption bar of this height above the client area and moves every
        /// child down by the same amount.
        /// </summary>
        private const int CaptionHeight = 24;

        /// <summary>단계, 클릭, 바깥 동작마다 한 줄.</summary>
        public Action<string> Log = delegate { };
        /// <summary>주소 열기 / 프로그램 실행 대신 하려던 일만 기록한다(점검용).</summary>
        public bool DryExternal;
        /// <summary>값이 있으면 메시지 박스를 띄우지 않고 이 값으로 답한다(true = OK).</summary>
        public bool? AutoAnswer;
        /// <summary>
        /// SetReady sets this both when the patch is skipped and when a patch finishes, and nothing
        /// resets it.
        /// </summary>
        public bool TestReady { get; private set; }
        public bool TestClosed { get; private set; }

        private readonly GameFolder _folder;
        private readonly string _extraArgs;
        private readonly LauncherMessages _msg;
        private readonly NewsView _news;
        private readonly Label _notice, _status, _version;
        private readonly ProgressBar _total, _file;
        private readonly Button _account, _password, _settings, _run, _exit;
        private readonly Dictionary<string, Button> _buttons = new Dictionary<string, Button>();
        // 창을 띄우기 전에는 Visible 이 늘 false 라 따로 둔다.
        private readonly bool _accountVisible, _passwordVisible;

        /// <summary>
        /// This is assigned only when a patch begins, just after _patching is set on the same
        /// UI-thread call.
        /// </summary>
        private UpdateManager _mgr;
        private bool _patching, _setupRunning;
        private UpdateStage? _lastStage;
        /// <summary>
        /// The worker thread writes this in OnProgress and the UI thread reads it in ShowProgress,
        /// hence volatile.
        /// </summary>
        private volatile UpdateProgress _lastProgress;
        /// <summary>
        /// This is 1 while a ShowProgress call is queued on the UI thread and 0 otherwise.
        /// </summary>
        private int _progressPosted;

        public MainForm(GameFolder folder, string extraArgs, bool live)
        {
            _folder = folder;
            _extraArgs = extraArgs ?? "";
            _msg = LauncherMessages.Load(folder.Root);

            // A null server name gives the initial title, which SetTitle replaces after login.
            Text = LauncherRules.DecideTitle(null, folder.EnvName);
            Icon = LauncherBitmaps.LoadIcon();
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(400, 300);

            var newsPanel = new Panel { Bounds = new Rectangle(10, 10, 380, 140) };
            _news = new NewsView(newsPanel, folder.NewsUrl);
            _notice = new Label { Bounds = new Rectangle(10, 154, 380, 32), ForeColor = Color.DarkRed };
            _status = new Label { Bounds = new Rectangle(10, 188, 380, 18), AutoEllipsis = true };
            _total = new ProgressBar { Bounds = new Rectangle(10, 208, 380, 14) };
            _file = new ProgressBar { Bounds = new Rectangle(10, 226, 380, 8) };
            _version = new Label { Bounds = new Rectangle(10, 240, 380, 18) };
            Controls.AddRange(new Control[] { newsPanel, _notice, _status, _total, _file, _version });

            _account = AddButton("account", LoginMsg.AccountLabel, 10, delegate { OpenUrl(_folder.NewAccountUrl); });
            _password = AddButton("password", LoginMsg.PasswordLabel, 86, delegate { OpenUrl(_folder.ChangePasswordUrl); });
            _settings = AddButton("settings", LoginMsg.ButtonSettings, 166, RunSetup);
            _run = AddButton("run", LoginMsg.ButtonRun, 242, OnRun);
            _exit = AddButton("exit", LoginMsg.ButtonExit, 318, Close);

            // The password button uses the same rule as the account button, applied to its own
            // URL.
            bool enabled;
            LauncherRules.DecideAccountButton(folder.EnvName, folder.NewAccountUrl, out _accountVisible, out enabled);
            _account.Visible = _accountVisible;
            _account.Enabled = enabled;
            LauncherRules.DecideAccountButton(folder.EnvName, folder.ChangePasswordUrl, out _passwordVisible, out enabled);
            _password.Visible = _passwordVisible;
            _password.Enabled = enabled;

            ShowVersion();
            // At this point both flags are false, so the buttons start in their idle state.
            ApplyButtons();
            // live 가 아니면(자체 점검, screenshot) 아무것도 시작하지 않는다.
            if (live) Shown += delegate { StartFlow(); };
            FormClosed += delegate
            {
                // 종료 버튼이든 창 닫기든 돌던 패치는 멈춘다.
                if (_patching) { _mgr.Terminate(); Log("patch: stopped (window closing)"); }
                // This is set on every close path, including the client-launch Close in OnRun.
                TestClosed = true;
            };
        }

        private Button AddButton(string name, LoginMsg label, int x, MethodInvoker action)
        {
            var b = new Button { Text = _msg.Get(label), Bounds = new Rectangle(x, 266, 72, 26) };
            // The click is logged before the action runs, so the log shows it even if the action
            // throws.
            b.Click += delegate { Log("click: " + name); action(); };
            Controls.Add(b);
            // A repeated name would overwrite the earlier entry, and TestClick would then reach
            // only the newer button.
            _buttons[name] = b;
            return b;
        }

        // ----- 점검용 -----
        public string StatusText { get { return _status.Text; } }
        public string NoticeText { get { return _notice.Text; } }
        public bool RunButtonEnabled { get { return _run.Enabled; } }
        public bool SettingsButtonEnabled { get { return _settings.Enabled; } }
        public bool AccountButtonVisible { get { return _accountVisible; } }
        public bool AccountButtonEnabled { get { return _account.Enabled; } }
        public bool PasswordButtonVisible { get { return _passwordVisible; } }
        public bool PasswordButtonEnabled { get { return _password.Enabled; } }

        private bool Hidden(Control c)
        {
            // The stored flags are used here instead of Visible so the answer is right before the
            // window is shown.
            return (c == _account && !_accountVisible) || (c == _password && !_passwordVisible);
        }

        private string Look(Button b)
        {
            return Hidden(b) ? "hidden" : b.Enabled ? "enabled" : "disabled";
        }

        /// <summary>사용자가 누르는 것과 같다. 숨었거나 꺼진 버튼은 기록만 하고 아무 일도 없다.</summary>
        public void TestClick(string name)
        {
            // An unknown name throws KeyNotFoundException from the dictionary.
            Button b = _buttons[name];
            if (Hidden(b) || !b.Enabled)
            {
                Log("click: " + name + " ignored (" + Look(b) + ")");
                return;
            }
            // InvokeOnClick raises Click, so the same logging and action run as for a real press.
            InvokeOnClick(b, EventArgs.Empty);
        }

        /// <summary>제목 줄까지 그린 창 그림. 띄운 적 없는 창도 된다.</summary>
        public Bitmap RenderToBitmap()
        {
            // For the 400×300 client area the bitmap is 400×324.
            var bmp = new Bitmap(ClientSize.Width, ClientSize.Height + CaptionHeight);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(BackColor);
                g.FillRectangle(SystemBrushes.ActiveCaption, 0, 0, bmp.Width, CaptionHeight);
                g.DrawIcon(Icon, new Rectangle(4, 4, 16, 16));
                g.DrawString(Text, Font, SystemBrushes.ActiveCaptionText, 24, 5);
                DrawChildren(g, this, new Point(0, CaptionHeight));
            }
            return bmp;
        }

        private void DrawChildren(Graphics g, Control parent, Point at)
        {
            // 뒤의 컨트롤부터 그린다.
            for (int i = parent.Controls.Count - 1; i >= 0; i--)
            {
                Control c = parent.Controls[i];
                // A Bitmap cannot have zero width or height, so zero-size controls are skipped
                // along with the hidden account and password buttons.
                if (Hidden(c) || c.Width <= 0 || c.Height <= 0) continue;
                using (var b = new Bitmap(c.Width, c.Height))
                {
                    c.DrawToBitmap(b, new Rectangle(0, 0, c.Width, c.Height));
                    g.DrawImage(b, at.X + c.Left, at.Y + c.Top);
                }
                // Offsets add up, so nested controls land at their position relative to the
                // window.
                DrawChildren(g, c, new Point(at.X + c.Left, at.Y + c.Top));
            }
        }

        /// <summary>어느 스레드에서 불러도 된다. 이름이 비면 처음 제목.</summary>
        public void SetTitle(string serverName)
        {
            if (InvokeRequired)
            {
                // The call is queued on the UI thread and returns at once; the title changes
                // later.
                BeginInvoke((MethodInvoker)delegate { SetTitle(serverName); });
                return;
            }
            Text = LauncherRules.DecideTitle(serverName, _folder.EnvName);
        }

        // ----- 흐름 -----
        private void StartFlow()
        {
            SetStatus(_msg.Get(LoginMsg.CheckingServer));
            Background(delegate
            {
                // In the editor environment a canned result is used and no network request is
                // made.
                LoginResult lr = LauncherEnv.IsEditor(_folder.EnvName) ? LoginEndpoint.ForEditor()
                    : LoginEndpoint.Query(_folder.LoginUrl, _folder.ReadVersion(), LoginTimeoutMs, null);
                // Post drops the result if the window has already closed.
                Post(delegate { OnLogin(lr); });
            });
            Background(delegate
            {
                string html = NewsView.Fetch(_news.Url, NewsTimeoutMs);
                Post(delegate { OnNews(html); });
            });
        }

        private void OnLogin(LoginResult lr)
        {
            Log(lr.Reached
                ? "login: open=" + lr.Info.Open + ", patchUrl=" + lr.Info.PatchUrl + ", message=" + lr.Info.Message + ", serverName=" + lr.Info.ServerName
                : "login: unreachable (" + lr.Error + ")");
            // An unreachable server gives "", which restores the initial title.
            SetTitle(lr.Reached ? lr.Info.ServerName : "");
            ShowNotice(LauncherRules.DecideNotice(lr), lr.Reached ? lr.Info.Message : "");

            // The override folder setting and the login result together decide whether to patch
            // and from which URL.
            PatchPlan plan = LauncherRules.DecidePatch(_folder.PatchServerOverride, lr);
            if (!plan.Patch)
            {
                SetStatus(_msg.Get(LoginMsg.UpdateSkipped));
                SetReady();
                return;
            }
            Log("patch: " + plan.Url + " (" + plan.Source + ")");
            // _patching is set before ApplyButtons so that Run and Settings switch to their
            // patching state.
            _patching = true;
            ApplyButtons();
            SetStatus(_msg.Get(LoginMsg.CheckingUpdate));
            // The local mgr is captured so the worker thread keeps calling the instance it started
            // with.
            UpdateManager mgr = _mgr = new UpdateManager { RootPath = _folder.Root, ServerPath = plan.Url };
            mgr.Progress = OnProgress;
            Background(delegate
            {
                UpdateResult r = mgr.Run();
                Post(delegate { OnPatchDone(r); });
            });
        }

        // 작업 스레드. 마지막 진행만 남기고 UI 스레드로는 한 번씩만 넘긴다.
        private void OnProgress(UpdateProgress p)
        {
            _lastProgress = p;
            // Only the first update after a ShowProgress posts a call; later ones just replace
            // _lastProgress. If 50 updates arrive before the UI thread runs, one call shows the
            // 50th.
            if (Interlocked.Exchange(ref _progressPosted, 1) == 0) Post(ShowProgress);
        }

        private void ShowProgress()
        {
            // The flag is cleared before _lastProgress is read, so an update arriving during this
            // call queues another call.
            Interlocked.Exchange(ref _progressPosted, 0);
            UpdateProgress p = _lastProgress;
            // Once OnPatchDone has cleared _patching, a late queued call does nothing and cannot
            // overwrite the final status.
            if (!_patching || p == null) return;
            _status.Text = LauncherRules.HideServerAddresses(p.Status.Trim());
            _total.Value = Percent(p.TotalPercent);
            _file.Value = Percent(p.FilePercent);
            // A stage is logged only when it changes, not on every progress update.
            if (_lastStage != p.Stage) { _lastStage = p.Stage; Log("patch: " + p.Stage + " " + _status.Text); }
        }

        private static int Percent(float f)
        {
            // ProgressBar.Value throws outside 0–100, so the value is clamped and then truncated:
            // 123.7 gives 100, -1 gives 0, 42.9 gives 42.
            return (int)Math.Max(0f, Math.Min(100f, f));
        }

        private void OnPatchDone(UpdateResult r)
        {
            _patching = false;
            Log("patch: " + r.Status + (r.Error.Length > 0 ? " (" + r.Error + ")" : "")
                + ", downloaded " + r.DownloadedCount + ", deleted " + r.DeletedCount);
            if (r.Status == UpdateStatus.Success)
            {
                _total.Value = 100;
                _file.Value = 100;
                // RunSetup may set _setupRunning; the ApplyButtons call below then applies it
                // together with the cleared _patching.
                if (LauncherRules.ShouldCheckSetupAfterPatch(r.DownloadedCount, r.DeletedCount)) RunSetup();
                // Without AutoAnswer this opens a modal box, and the status below waits until it
                // is closed.
                if (r.LoginUpdated) Say(_msg.Get(LoginMsg.LauncherRestart));
                SetStatus(_msg.Get(LoginMsg.Ready));
                // The version is read again because the patch may have replaced the file it comes
                // from.
                ShowVersion();
            }
            else
            {
                SetStatus(_msg.Get(LoginMsg.PatchFailed) + " " + LauncherRules.HideServerAddresses(r.Error));
            }
            ApplyButtons();
            // Ready is signalled on both success and failure so that callers waiting for it always
            // finish.
            SetReady();
        }

        private void OnNews(string html)
        {
            // 받지 못하면 패널은 비워 둔다.
            if (html == null) { Log("news: not received"); return; }
            // The panel only changes when HTML arrived; a failed fetch leaves it as it was.
            _news.ShowHtml(html);
            Log("news: arrived (" + html.Length + " chars)");
        }

        private void SetReady()
        {
            TestReady = true;
            Log("ready");
        }

        private void SetStatus(string text)
        {
            _status.Text = text;
            Log("status: " + text);
        }

        private void ShowNotice(Notice n, string serverMessage)
        {
            // The closed notice adds the server's own message on a second line.
            if (n == Notice.ServerClosed) _notice.Text = _msg.Get(LoginMsg.ServerClosed) + "\r\n" + serverMessage;
            else if (n == Notice.ServerUnreachable) _notice.Text = _msg.Get(LoginMsg.ServerUnreachable);
            else _notice.Text = "";
            // The line break becomes " / " so the log entry stays on one line.
            if (n != Notice.None) Log("notice: " + _notice.Text.Replace("\r\n", " / "));
        }

        private void ShowVersion()
        {
            _version.Text = _msg.Get(LoginMsg.VersionLabel) + " : " + _folder.ReadVersion();
        }

        private void ApplyButtons()
        {
            ButtonState s = LauncherRules.DecideButtons(_patching, _setupRunning);
            _run.Enabled = s.RunEnabled;
            _exit.Enabled = s.ExitEnabled;
            _settings.Enabled = s.SettingsEnabled;
        }

        // ----- 버튼 -----
        private void OnRun()
        {
            if (LauncherRules.DecideRun(_patching) == RunAction.AskStopPatch)
            {
                // Cancel returns here and the patch keeps running.
                if (!Ask(_msg.Get(LoginMsg.StopPatchAndRun), true)) return;
                _mgr.Terminate();
                Log("patch: stopped");
            }
            // Prepare only inspects the folder; nothing is started until Start is called.
            LaunchPlan plan = ClientLauncher.Prepare(_folder, _extraArgs);
            Log("run: " + plan.Check + ", " + plan.ExeName + " (" + plan.SelectReason + ")");
            switch (plan.Check)
            {
                case LaunchCheck.Ready:
                    if (DryExternal)
                    {
                        // 실행하지 않았으니 창은 그대로 둔다.
                        Log("dry-external: client exe=" + plan.Application + ", command line=" + plan.CommandLine + ", dir=" + plan.WorkingDirectory);
                        break;
                    }
                    // If Start throws, its message is shown and the window stays open.
                    try { Log("client started: pid " + ClientLauncher.Start(plan)); }
                    catch (Exception ex) { Say(ex.Message); break; }
                    // The window closes only after the client has started, which also runs the
                    // FormClosed handler.
                    Close();
                    break;
                case LaunchCheck.SetupRequired:
                    // When setup is required the client is not started; only the setup program
                    // runs.
                    RunSetup();
                    break;
                case LaunchCheck.ClientMissing:
                    Say("클라이언트가 없습니다: " + plan.Application);
                    break;
                default:
                    Say("실행 환경 오류: " + plan.Error);
                    break;
            }
        }

        // 게임 폴더의 설정 프로그램. 도는 동안 설정 버튼을 끈다.
        private void RunSetup()
        {
            // The setup program is always looked up in the game folder root.
            string exe = Path.Combine(_folder.Root, SetupExe);
            if (DryExternal)
            {
                Log("dry-external: setup exe=" + exe + ", command line=(none), dir=" + _folder.Root);
                return;
            }
            Process p;
            try { p = Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = _folder.Root }); }
            catch (Exception ex) { Say(SetupExe + ": " + ex.Message); return; }
            // A null result means no new process was started, so the button flags stay unchanged.
            if (p == null) return;
            Log("setup started: pid " + p.Id);
            _setupRunning = true;
            ApplyButtons();
            // Exited fires on a thread-pool thread, so the flag is reset through Post; if the
            // window has closed by then, the reset is dropped.
            p.EnableRaisingEvents = true;
            p.Exited += delegate { Post(delegate { _setupRunning = false; ApplyButtons(); Log("setup exited"); }); };
        }

        private void OpenUrl(string url)
        {
            if (DryExternal) { Log("dry-external: open url " + url); return; }
            // Any failure to open the URL is shown to the user instead of escaping the click
            // handler.
            try { Process.Start(url); Log("opened url " + url); }
            catch (Exception ex) { Say(ex.Message); }
        }

        // ----- 묻기 / 알리기: 모두 여기를 거친다 -----
        private bool Ask(string text, bool question)
        {
            // Line breaks are flattened so each question or message is one log line.
            Log((question ? "ask: " : "message: ") + text.Replace("\r\n", " ").Replace("\n", " "));
            if (AutoAnswer.HasValue)
            {
                Log("answer: " + (AutoAnswer.Value ? "ok" : "cancel") + " (auto)");
                // For Say the returned answer is ignored, so only the log records it.
                return AutoAnswer.Value;
            }
            // OK/Cancel is used only for questions, and only OK counts as true.
            return MessageBox.Show(this, text, Text, question ? MessageBoxButtons.OKCancel : MessageBoxButtons.OK) == DialogResult.OK;
        }

        private void Say(string text)
        {
            Ask(text, false);
        }

        // ----- 스레드 -----
        private static void Background(ThreadStart work)
        {
            // Background threads do not keep the process alive after the window closes.
            new Thread(work) { IsBackground = true }.Start();
        }

        // 작업 스레드에서 UI 스레드로. 창이 닫힌 뒤면 버린다.
        private void Post(MethodInvoker action)
        {
            // The handle can be destroyed between the check and BeginInvoke; that
            // InvalidOperationException is swallowed and the action is dropped.
            try { if (!IsDisposed && IsHandleCreated) BeginInvoke(action); }
            catch (InvalidOperationException) { }
        }

        // ----- 견본 화면 (screenshot, 자체 점검) -----
        /// <summary>네트워크 없이 견본 값으로 한 상태의 모습을 만든다.</summary>
        public void ApplyDemoState(string state)
        {
            const string server = "Sample";
            // Every state shows the same sample news so the panel is never empty in the picture.
            _news.ShowHtml(SelfTest.NewsSample());
            // Only "patching" sets the flag, so buttons show their patching look for that state
            // alone.
            _patching = state == "patching";
            ApplyButtons();
            switch (state)
            {
                case "contacting":
                    SetStatus(_msg.Get(LoginMsg.CheckingServer));
                    break;
                case "patching":
                    SetTitle(server);
                    SetStatus("(12/40) Resource\\sample.pak");
                    _total.Value = 35;
                    _file.Value = 60;
                    break;
                case "ready":
                case "closed":
                    SetTitle(server);
                    // The closed state adds its notice and then shares the ready status and full
                    // progress bars.
                    if (state == "closed") ShowNotice(Notice.ServerClosed, "정기 점검 중입니다. (견본)");
                    SetStatus(_msg.Get(LoginMsg.Ready));
                    _total.Value = 100;
                    _file.Value = 100;
                    break;
                case "unreachable":
                    ShowNotice(Notice.ServerUnreachable, "");
                    SetStatus(_msg.Get(LoginMsg.UpdateSkipped));
                    break;
                case "failed":
                    SetTitle(server);
                    SetStatus(_msg.Get(LoginMsg.PatchFailed) + " "
                        + LauncherRules.HideServerAddresses("manifest.sig 확인 실패 (192.168.0.10:9878)"));
                    break;
            }
        }
    }
}
