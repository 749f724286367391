using PatchCore;
using System;
using System.Text;
using System.Text.RegularExpressions;
using LauncherNet.Core;
using LauncherNet.Net;

namespace LauncherNet.Ui
{
    public sealed class PatchPlan
    {
        public PatchSource Source = PatchSource.None;
        public string Url = "";
        public bool Patch { get { return Source != PatchSource.None; } }
    }

    /// <summary>런처 화면의 판단. UI와 Runner의 스레드를 제외한 상태와 URL, 단서를 한 곳에 둔다.</summary>
    public static class LauncherRules
    {
        public const string NewsUrl = "https://portal.example/new";
        public const string DefaultNewAccountUrl = "https://portal.example/member/add";
        public const string DefaultChangePasswordUrl = "https://portal.example/member/password";
        public const string TitleBase = "Login";
        // 시험서버로 접속하는데 화면에는 별명이 비어 나오는 일이 있었다. 별명을 못 찾아도 시험서버에서 실행하는 탓이다.
        public const string TestServerName = "TEST SERVER";

        /// <summary>설정으로 넘기는 주소는 http(s)만 쓴다.</summary>
        public static string ResolveUrl(string overrideValue, string defaultUrl)
        {
            Uri u;
            // The trimmed value is returned. Any scheme other than http or https falls back to
            // defaultUrl.
            if (!string.IsNullOrEmpty(overrideValue) && Uri.TryCreate(overrideValue.Trim(), UriKind.Absolute, out u))
                if (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps)
                    return overrideValue.Trim();
            return defaultUrl;
        }

        /// <summary>editor는 회원 버튼이 아예 없다.</summary>
        public static void DecideAccountButton(string env, string url, out bool visible, out bool enabled)
        {
            // release_dev shows the button but disables it. editor never shows it.
            visible = !string.IsNullOrEmpty(url) && !LauncherEnv.IsEditor(env);
            enabled = visible && LauncherEnv.Normalize(env) != "release_dev";
        }

        /// <summary>release_dev는 서버 이름을 요청하지 않아 비어 나오므로 시험서버 이름을 채운다.
        /// 로그인 응답이나 env에서 이름을 구하지 못할 때도 시험 창임을 나타낸다.
        /// editor는 MOG Editor로 표시합니다.</summary>
        public static string DecideTitle(string serverName, string env)
        {
            string name = LoginEndpoint.SanitizeServerName(serverName);
            // release_dev is checked before editor. Example: an empty name under release_dev gives
            // "Login - TEST SERVER".
            if (name.Length == 0 && LauncherEnv.Normalize(env) == "release_dev")
                name = TestServerName;
            if (name.Length == 0 && LauncherEnv.IsEditor(env)) name = "MOG Editor";
            return name.Length == 0 ? TitleBase : TitleBase + " - " + name;
        }

        /// <summary>패치 주소. 설정의 http(s) 값이면 서버 응답보다 먼저 쓴다.</summary>
        public static PatchPlan DecidePatch(string iniPatchServer, LoginResult login)
        {
            string ini = (iniPatchServer ?? "").Trim();
            // The setup value wins even when the login server was not reached.
            if (LoginEndpoint.IsHttpUrl(ini))
                return new PatchPlan { Url = ini, Source = PatchSource.SetupOverride };
            // The server URL is used only after reaching the login server. Otherwise Source stays
            // None and Patch is false.
            if (login != null && login.Reached && !string.IsNullOrEmpty(login.Info.PatchUrl))
                return new PatchPlan { Url = login.Info.PatchUrl, Source = PatchSource.Server };
            return new PatchPlan();
        }

        public static Notice DecideNotice(LoginResult login)
        {
            // Unreachable takes precedence over closed.
            if (login == null || !login.Reached) return Notice.ServerUnreachable;
            if (!login.Info.Open) return Notice.ServerClosed;
            return Notice.None;
        }

        /// <summary>실행은 항상 켜 둔다. 확인 중이거나 설정/패치 스레드가 도는 동안만 설정을 멈춘다.</summary>
        public static ButtonState DecideButtons(bool patching, bool setupRunning)
        {
            return new ButtonState { RunEnabled = true, ExitEnabled = true, SettingsEnabled = !patching && !setupRunning };
        }

        /// <summary>실행 버튼의 동작. 확인 흐름은 Runner 하나에만 둔다.</summary>
        public static RunAction DecideRun(bool patching)
        {
            return patching ? RunAction.AskStopPatch : RunAction.Launch;
        }

        private static readonly Regex Ipv4WithPort = new Regex(@"\b\d{1,3}(?:\.\d{1,3}){3}(?::\d{1,5})?\b");

        /// <summary>화면에 보일 글에서 IP:포트를 가린다.</summary>
        public static string HideServerAddresses(string text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";
            return Ipv4WithPort.Replace(text, "서버");
        }

        /// <summary>원 정보의 ShouldExecuteLastPatch. 내려받거나 지운 파일이 있을 때만 확인한다.</summary>
        public static bool ShouldCheckSetupAfterPatch(int downloadedFiles, int deletedFiles)
        {
            return downloadedFiles > 0 || deletedFiles > 0;
        }

        /// <summary>사용법의 매개변수를 공백을 지킨 문자열로 다시 합친다.</summary>
        public static string JoinExtraArgs(string[] args, int start)
        {
            var sb = new StringBuilder();
            // A start at or past args.Length gives "".
            for (int i = start; i < args.Length; i++)
            {
                if (sb.Length > 0) sb.Append(' ');
                string a = args[i];
                // Example: an empty argument becomes "" and a b becomes "a b". Inner quotes become
                // \".
                if (a.Length == 0 || a.IndexOfAny(new[] { ' ', '\t', '"' }) >= 0)
                    sb.Append('"').Append(a.Replace("\"", "\\\"")).Append('"');
                else
                    sb.Append(a);
            }
            return sb.ToString();
        }
    }
}
