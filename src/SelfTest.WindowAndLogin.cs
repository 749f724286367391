using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using TheArtOfDev.HtmlRenderer.WinForms;
using LauncherNet.Core;
using LauncherNet.Ui;
using LauncherNet.Net;

namespace LauncherNet
{
    static partial class SelfTest
    {
        // ==================================================================================
        // 창이 직접 판단하는 함수들 (LauncherRules): 서버 주소 가리기 / 클라이언트 인자 잇기 /
        // 설정 프로그램 확인 / 환경 이름
        // ==================================================================================
        static void UiRules()
        {
            Section("창의 판단 함수");

            // The input mixes a Korean error sentence, an address with a port, a URL with a port
            // and a bare IP, so one call covers all three address shapes.
            string hidden = LauncherRules.HideServerAddresses(
                "대상 컴퓨터에서 연결을 거부했으므로 연결하지 못했습니다. (192.168.219.26:14001) "
                + "http://10.0.0.5:9878/patch/manifest.json 8.8.8.8");
            // Both the IPs and their ports must vanish, while the sentence text and the URL path
            // must survive; only the address part of the URL is masked.
            Check(!hidden.Contains("192.168") && !hidden.Contains("10.0.0.5") && !hidden.Contains("8.8.8.8")
                  && !hidden.Contains("14001") && !hidden.Contains("9878")
                  && hidden.Contains("연결하지 못했습니다") && hidden.Contains("/patch/manifest.json"),
                "서버 IP(포트 포함)는 \"서버\" 로 가려지고 나머지 글은 그대로", hidden);
            // Dotted version text, a null input (which gives "") and a count-style "1234/30000"
            // must come back unchanged, so the masking must not match every run of digits.
            Check(LauncherRules.HideServerAddresses("Client ver. : 1110 (v1.2.3)")
                  == "Client ver. : 1110 (v1.2.3)"
                  && LauncherRules.HideServerAddresses(null) == ""
                  && LauncherRules.HideServerAddresses("(1234/30000) Resource\\a.glb")
                  == "(1234/30000) Resource\\a.glb",
                "IP 가 아닌 숫자(버전, 개수)는 가리지 않음",
                "다름");

            // The start index 2 skips "--folder x"; the remaining "-window" stays bare and "a b"
            // is quoted because it has a space, giving -window "a b".
            Check(LauncherRules.JoinExtraArgs(new[] { "--folder", "x", "-window", "a b" }, 2)
                  == "-window \"a b\""
                  && LauncherRules.JoinExtraArgs(new string[0], 0) == "",
                "클라이언트에 넘길 인자: 공백으로 잇고, 공백이 든 인자는 따옴표로 감쌈",
                LauncherRules.JoinExtraArgs(new[] { "--folder", "x", "-window", "a b" }, 2));

            // The two counts are files received and files deleted: (0,0) skips the setup check,
            // while a nonzero value in either position triggers it.
            Check(!LauncherRules.ShouldCheckSetupAfterPatch(0, 0)
                  && LauncherRules.ShouldCheckSetupAfterPatch(1, 0)
                  && LauncherRules.ShouldCheckSetupAfterPatch(0, 2),
                "패치로 파일을 받거나 지웠을 때만 설정 프로그램을 거침", "다름");

            // Both names are known exactly as written here; the next check covers unknown names
            // and case.
            Check(LauncherEnv.IsKnown("release") && LauncherEnv.IsKnown("release_dev"),
                "알 수 있는 환경 이름 (release / release_dev)", "다름");
            // An unknown name falls back to "release", and "RELEASE_DEV" matches "release_dev"
            // regardless of case.
            Check(LauncherEnv.Normalize("bogus") == "release" && LauncherEnv.Normalize("RELEASE_DEV") == "release_dev",
                "알 수 없는 환경은 release, 이름은 대소문자 무시", "다름");
            // 환경은 실행 파일과 함께 굳어짐
            Check(new GameFolder(NewDir("noini")).EnvName == "release_dev",
                "환경은 빌드 상수", "다름");
        }

        // ==================================================================================
        // 로그인 엔드포인트: JSON 해석. 받아들이는 것 / 깨진 것 / 모르는 필드
        // ==================================================================================
        static void LoginEndpointParse()
        {
            Section("로그인 엔드포인트: JSON 해석");

            // A complete, valid body: open true, an https patch URL and an empty message.
            LoginResult r = LoginEndpoint.Parse(
                "{\"open\":true,\"patchUrl\":\"https://game.example/patch/win/\",\"message\":\"\"}");
            Check(r.Reached && r.Info.Open && r.Info.PatchUrl == "https://game.example/patch/win/" && r.Info.Message == "",
                "open=true + patchUrl + 빈 message", r.Error);

            r = LoginEndpoint.Parse(
                "{\"open\":false,\"patchUrl\":\"https://x.test/patch/win/\",\"message\":\"점검 중 (15:00 까지)\"}");
            // A closed server still hands out its patchUrl, and the Korean message must come
            // through the JSON parser unchanged.
            Check(r.Reached && !r.Info.Open && r.Info.PatchUrl == "https://x.test/patch/win/" && r.Info.Message == "점검 중 (15:00 까지)",
                "open=false 여도 patchUrl 은 그대로 (message 한글 포함)", r.Error);

            // Only "open" is required; missing patchUrl and message become empty strings, not
            // null.
            r = LoginEndpoint.Parse("{\"open\":true}");
            Check(r.Reached && r.Info.Open && r.Info.PatchUrl == "" && r.Info.Message == "",
                "patchUrl / message 가 없어도 됨 (빈 값)", r.Error);

            // Nested objects, arrays, numbers and null in unknown fields must be skipped without
            // breaking the parse of the known fields.
            r = LoginEndpoint.Parse(
                "{\"open\":true,\"patchUrl\":\"http://h/p/\",\"message\":\"\",\"extra\":{\"a\":[1,2,3]},\"serverTime\":123456,\"x\":null}");
            Check(r.Reached && r.Info.Open && r.Info.PatchUrl == "http://h/p/",
                "모르는 필드(객체 / 배열 / 숫자 / null)는 무시", r.Error);

            // Without "open" the result counts as not reached, the same as a network failure.
            Check(!LoginEndpoint.Parse("{\"patchUrl\":\"http://h/p/\"}").Reached,
                "open 이 없으면 실패 (닿지 못한 것으로 취급)", "성공으로 봄");
            // "open" must be a JSON boolean; the string "true", the number 1 and null are all
            // rejected.
            Check(!LoginEndpoint.Parse("{\"open\":\"true\"}").Reached
                  && !LoginEndpoint.Parse("{\"open\":1}").Reached
                  && !LoginEndpoint.Parse("{\"open\":null}").Reached,
                "open 이 true/false 가 아니면 실패", "성공으로 봄");
            // Truncated JSON, plain text, empty or blank bodies and a null body all give Reached
            // false instead of throwing.
            Check(!LoginEndpoint.Parse("not json at all").Reached
                  && !LoginEndpoint.Parse("{\"open\":tru").Reached
                  && !LoginEndpoint.Parse("").Reached && !LoginEndpoint.Parse("   ").Reached
                  && !LoginEndpoint.Parse(null).Reached,
                "깨진 JSON / 빈 본문은 실패", "성공으로 봄");
            // A top-level array, boolean or string is valid JSON but still rejected, because only
            // an object is accepted.
            Check(!LoginEndpoint.Parse("[1,2]").Reached && !LoginEndpoint.Parse("true").Reached
                  && !LoginEndpoint.Parse("\"open\"").Reached,
                "JSON 객체가 아니면 실패", "성공으로 봄");

            // A non-http(s) scheme, a relative path or a non-string value turns patchUrl into ""
            // while open still parses.
            Check(LoginEndpoint.Parse("{\"open\":true,\"patchUrl\":\"ftp://x/y\"}").Info.PatchUrl == ""
                  && LoginEndpoint.Parse("{\"open\":true,\"patchUrl\":\"relative/path\"}").Info.PatchUrl == ""
                  && LoginEndpoint.Parse("{\"open\":true,\"patchUrl\":5}").Info.PatchUrl == "",
                "patchUrl 이 http(s) 주소가 아니면 없는 것으로 (셸/파일 경로를 받아들이지 않음)", "받아들임");

            Check(LoginEndpoint.BuildRequestUrl("https://game.example/login", 1109) == "https://game.example/login?v=1109"
                  && LoginEndpoint.BuildRequestUrl(" http://h/l?x=1 ", 0) == "http://h/l?x=1&v=0",
                "요청 주소: <LoginUrl>?v=<버전> (이미 ? 가 있으면 &)",
                LoginEndpoint.BuildRequestUrl("https://game.example/login", 1109));
            // Only absolute http or https URLs pass; a host without a scheme and a file URL fail,
            // and so do empty and null.
            Check(LoginEndpoint.IsValidLoginUrl("https://a/b") && LoginEndpoint.IsValidLoginUrl("http://127.0.0.1:80/x")
                  && !LoginEndpoint.IsValidLoginUrl("") && !LoginEndpoint.IsValidLoginUrl(null)
                  && !LoginEndpoint.IsValidLoginUrl("game.example/login")
                  && !LoginEndpoint.IsValidLoginUrl("file:///c:/x"),
                "LoginUrl 은 http/https 절대 주소만", "다름");

            // The 500 ms timeout never matters here, because validation rejects the URL before any
            // request is made.
            var bad = LoginEndpoint.Query("not a url", 0, 500);
            Check(!bad.Reached, "잘못된 LoginUrl 은 네트워크 없이 바로 실패", bad.Error);
        }

        // ==================================================================================
        // 창 제목 (login_server_name): 이름 / 빈 값 / 테스트 이름 / 긴 값 / 자동 제목 작업
        // ==================================================================================
        static void WindowTitle()
        {
            // DecideTitle takes a server name and an environment name, so the first block tests
            // the rules without a window.
            Section("창 제목 (서버 이름)");

            // 순수 판단 함수
            Check(LauncherRules.DecideTitle(null, "release") == "Login"
                  && LauncherRules.DecideTitle("", "release") == "Login"
                  && LauncherRules.DecideTitle("   ", "release") == "Login",
                "정식 빌드, 이름 없음/빈 값 = \"Login\"",
                LauncherRules.DecideTitle(null, "release"));
            // Surrounding spaces are trimmed but inner spaces stay: " MOG 본서버 " gives "Login - MOG
            // 본서버".
            Check(LauncherRules.DecideTitle("MOG", "release") == "Login - MOG"
                  && LauncherRules.DecideTitle(" MOG 본서버 ", "release") == "Login - MOG 본서버",
                "정식 빌드, 이름 있음 = \"Login - <이름>\"",
                LauncherRules.DecideTitle("MOG", "release"));

            // A test build with no name shows "TEST SERVER"; a release build with no name shows
            // plain "Login".
            Check(LauncherRules.DecideTitle(null, "release_dev") == "Login - TEST SERVER"
                  && LauncherRules.DecideTitle("", "release_dev") == "Login - TEST SERVER",
                "테스트 빌드, 이름 없음 = \"Login - TEST SERVER\"",
                LauncherRules.DecideTitle(null, "release_dev"));
            // A given name wins over "TEST SERVER", and the env alias "test" also counts as a test
            // build.
            Check(LauncherRules.DecideTitle("Dev-1", "release_dev") == "Login - Dev-1"
                  && LauncherRules.DecideTitle("test", "test") == "Login - test",
                "테스트 빌드, 이름 있음 = 그 이름 (TEST SERVER 보다 우선; env 별명 test 도 테스트)",
                LauncherRules.DecideTitle("Dev-1", "release_dev"));

            // A name made only of control characters counts as missing, so each build falls back
            // to its nameless title.
            Check(LauncherRules.DecideTitle("\r\n\t\u0007", "release") == "Login"
                  && LauncherRules.DecideTitle("\r\n", "release_dev") == "Login - TEST SERVER",
                "제어 문자뿐인 이름은 없는 것으로",
                LauncherRules.DecideTitle("\r\n", "release_dev"));
            // Control characters are removed from inside the name rather than replaced, so
            // "A\r\nB\tC\0D" collapses to "ABCD".
            Check(LauncherRules.DecideTitle("A\r\nB\tC\0D", "release") == "Login - ABCD",
                "제어 문자는 뺀다",
                LauncherRules.DecideTitle("A\r\nB\tC\0D", "release"));

            // 200 characters are cut to 60, so the expected title is "Login - " plus 60 x's, 68
            // characters in all.
            string longName = LauncherRules.DecideTitle(new string('x', 200), "release");
            Check(longName == "Login - " + new string('x', 60),
                "아주 긴 이름은 60자로 자른다", longName.Length.ToString());

            // 이름이 Login 이어도 그대로 붙이고, 알 수 없는 환경은 정식으로 본다
            Check(LauncherRules.DecideTitle("Login", "release") == "Login - Login"
                  && LauncherRules.DecideTitle("x", "garbage") == "Login - x"
                  && LauncherRules.DecideTitle(null, "garbage") == "Login",
                "이름이 \"Login\" 이어도 그대로, 알 수 없는 환경은 정식 취급",
                "다름");

            // 응답 파싱: serverName (JSON 스페어 필드: 모르면 없는 것, 있으면 정리해서 받음)
            LoginResult r = LoginEndpoint.Parse(
                "{\"open\":true,\"patchUrl\":\"https://h/p/\",\"message\":\"\",\"serverName\":\"MOG\"}");
            // serverName is parsed alongside the other fields without disturbing patchUrl.
            Check(r.Reached && r.Info.ServerName == "MOG" && r.Info.PatchUrl == "https://h/p/",
                "serverName 있음", r.Info == null ? "" : r.Info.ServerName);

            r = LoginEndpoint.Parse("{\"open\":true,\"patchUrl\":\"https://h/p/\",\"message\":\"\"}");
            // A body with no serverName field gives "", so title logic treats it as nameless.
            Check(r.Reached && r.Info.ServerName == "",
                "serverName 없음 (옛 서버) = \"\"", r.Info.ServerName);
            r = LoginEndpoint.Parse("{\"open\":false,\"serverName\":\"\"}");
            Check(r.Reached && r.Info.ServerName == "",
                "serverName 빈 값 = \"\"", r.Info.ServerName);
            // A number and JSON null in serverName are ignored rather than rejected; the rest of
            // the body still parses as reached.
            r = LoginEndpoint.Parse("{\"open\":true,\"serverName\":5}");
            LoginResult r2 = LoginEndpoint.Parse("{\"open\":true,\"serverName\":null}");
            Check(r.Reached && r.Info.ServerName == "" && r2.Reached && r2.Info.ServerName == "",
                "serverName 이 문자열이 아니면 무시", "다름");

            // 긴 이름: 파싱에서 60자로 자른다 (화면 정책: 창 제목은 최대 60)
            LoginResult rl = LoginEndpoint.Parse(
                "{\"open\":true,\"serverName\":\"" + new string('가', 100) + "\"}");
            // The 60-character cut also happens at parse time, so a 100-character Korean name
            // arrives already 60 characters long.
            Check(rl.Info.ServerName == new string('가', 60),
                "긴 serverName 은 파싱에서 60자로", rl.Info.ServerName.Length.ToString());
            // 제어 문자 제거 + 정리: 파싱에서 벗겨져 들어온다
            LoginResult rw = LoginEndpoint.Parse(
                "{\"open\":true,\"serverName\":\"  A\\r\\nB\\u0001C  \"}");
            Check(rw.Info.ServerName == "ABC", "serverName 의 제어 문자 제거 + 공백 정리",
                rw.Info.ServerName);

            // 서버에 닿지 못함 + 테스트 빌드 = TEST SERVER
            Check(LauncherRules.DecideTitle(LoginResult.Fail("x").Reached ? "n" : "", "release_dev")
                  == "Login - TEST SERVER", "서버에 닿지 못함 + 테스트 빌드 = TEST SERVER", "다름");

            // 실제 창: 작업 스레드에서 SetTitle 을 불러도 UI 스레드에서 반영되고, 빈 이름이면 처음 제목으로
            string tTitle = Path.Combine(Path.GetTempPath(), "launcher_title_" + Guid.NewGuid().ToString("N"));
            // A fresh temp folder per run keeps this form test apart from the other test folders;
            // the finally block removes it.
            Directory.CreateDirectory(tTitle);
            try
            {
                using (var tf = new MainForm(new GameFolder(tTitle), "", false))
                {
                    tf.CreateControl();
                    // Reading Handle forces the window handle to exist without showing the form,
                    // so a title change sent from another thread has a window to go to.
                    var th = tf.Handle;
                    string title0 = tf.Text;
                    // The form starts with the nameless title for this build, and later steps
                    // compare against this starting value.
                    Check(title0 == LauncherRules.DecideTitle(null, "release_dev"),
                        "시작 제목 = 이름 없는 제목", title0);
                    // SetTitle runs on a separate thread, and Join waits only for that call to
                    // return, not for the title to change.
                    var ts = new Thread(() => { tf.SetTitle("Worker Name"); });
                    ts.Start();
                    ts.Join();
                    // Messages are pumped for up to 3 seconds because the change is expected to
                    // land on the UI thread, which needs DoEvents here.
                    DateTime tend = DateTime.UtcNow.AddSeconds(3);
                    while (tf.Text != "Login - Worker Name" && DateTime.UtcNow < tend)
                    {
                        Application.DoEvents();
                        Thread.Sleep(10);
                    }
                    Check(tf.Text == "Login - Worker Name",
                        "작업 스레드에서 SetTitle: UI 스레드로 넘겨 반영", tf.Text);
                    // Called from the UI thread, so the check runs right away without pumping and
                    // expects the starting title back.
                    tf.SetTitle("");
                    Check(tf.Text == title0, "이름이 비면 처음 제목으로", tf.Text);
                }
            }
            finally
            {
                // Cleanup errors are swallowed so a leftover or locked folder cannot turn a
                // passing run into a crash.
                try { Directory.Delete(tTitle, true); } catch (Exception) { }
            }
        }

        // 소식창 견본 페이지 (Res/news-sample.html) 읽기
        internal static string NewsSample()
        {
            var asm = typeof(SelfTest).Assembly;
            // This must be the resource's manifest name; if it does not match,
            // GetManifestResourceStream returns null and the StreamReader constructor throws.
            using (var s = asm.GetManifestResourceStream("LauncherNet.Res.news-sample.html"))
            using (var r = new StreamReader(s, Encoding.UTF8))
            {
                return r.ReadToEnd();
            }
        }

        // ==================================================================================
        // 로그인 엔드포인트: 가짜 HTTP 서버로 왕복 테스트 (실제 네트워크는 없다: 127.0.0.1)
        // ==================================================================================
        static void LoginEndpointHttp()
        {
            Section("로그인 엔드포인트: 가짜 HTTP 서버 (127.0.0.1)");
            FakeLoginServer server;
            try
            {
                // The listener can fail to start, for example without permission to bind, and in
                // that case the whole section is skipped instead of failed.
                server = new FakeLoginServer();
            }
            catch (Exception ex)
            {
                Skip("HTTP 로그인 엔드포인트", "HttpListener 를 시작할 수 없음: " + ex.Message);
                return;
            }

            using (server)
            {
                // Each route suffix on server.Base picks a canned response; LastQuery and
                // LastMethod let the check confirm the request was a GET carrying ?v=1109.
                var ok = LoginEndpoint.Query(server.Base + "open", 1109, 3000);
                Check(ok.Reached && ok.Info.Open && ok.Info.PatchUrl == "https://patch.example/patch/win/"
                      && server.LastQuery == "?v=1109" && server.LastMethod == "GET",
                    "200 open=true: GET ?v=1109, patchUrl 받음", ok.Error + " " + server.LastQuery + " " + server.LastMethod);

                var closed = LoginEndpoint.Query(server.Base + "closed", 0, 3000);
                Check(closed.Reached && !closed.Info.Open && closed.Info.PatchUrl.Length > 0
                      && closed.Info.Message == "정기 점검 중입니다",
                    "200 open=false: patchUrl 과 message(한글) 받음", closed.Error);

                var extra = LoginEndpoint.Query(server.Base + "extra", 0, 3000);
                Check(extra.Reached && extra.Info.Open && extra.Info.PatchUrl == "http://h/p/",
                    "모르는 필드가 섞여 있어도 해석", extra.Error);

                var noPatch = LoginEndpoint.Query(server.Base + "nopatch", 0, 3000);
                Check(noPatch.Reached && noPatch.Info.Open && noPatch.Info.PatchUrl == "",
                    "patchUrl 필드가 없으면 빈 값", noPatch.Error);

                // Only Reached and Open are checked, so any 302 target that returns a valid open
                // body is enough.
                var redirected = LoginEndpoint.Query(server.Base + "redirect", 0, 3000);
                Check(redirected.Reached && redirected.Info.Open,
                    "리다이렉트(302)를 따라감", redirected.Error);

                var bad = LoginEndpoint.Query(server.Base + "bad", 0, 3000);
                // A 200 status with a non-JSON body is still a failure, and the error text must
                // contain "json".
                Check(!bad.Reached && bad.Error.Contains("json"),
                    "200 이지만 JSON 이 아님 = 서버에 연결할 수 없음", bad.Error);

                var http500 = LoginEndpoint.Query(server.Base + "500", 0, 3000);
                var http404 = LoginEndpoint.Query(server.Base + "404", 0, 3000);
                // The status is checked before the body: non-200 responses fail with the exact
                // text "http 500" or "http 404".
                Check(!http500.Reached && http500.Error == "http 500"
                      && !http404.Reached && http404.Error == "http 404",
                    "200 이 아니면(500 / 404) 본문과 무관하게 실패", http500.Error + " / " + http404.Error);

                var sw = Stopwatch.StartNew();
                // A 700 ms limit against the slow route must end in "timeout", and the 3000 ms
                // elapsed bound shows the query gave up on its own limit with no retry.
                var timedOut = LoginEndpoint.Query(server.Base + "slow", 0, 700);
                sw.Stop();
                Check(!timedOut.Reached && timedOut.Error == "timeout" && sw.ElapsedMilliseconds < 3000,
                    "시간 초과 (700 ms 제한, 서버는 4 초 뒤 응답): 재시도 없이 실패",
                    timedOut.Error + " " + sw.ElapsedMilliseconds + "ms");
            }

            // 포트가 닫혀 있으면 (연결 거부) 실패로 끝난다: 예외를 던지지 않는다
            var dead = LoginEndpoint.Query(server.Base + "open", 0, 2000);
            // Runs after the using block has disposed the server, so reusing its base address
            // expects a refused connection that comes back as a failed result with error text.
            Check(!dead.Reached && dead.Error.Length > 0,
                "서버 없음(연결 거부) = 실패, 예외를 던지지 않음", dead.Error);
        }

        // ==================================================================================
        // 흐름 결정: 패치 주소 고르기 / 서버 상태에 따른 경고 / 경고 기본값
        // ==================================================================================
        static LoginResult Open(string patch, bool open = true, string message = "")
        {
            // Builds a reached result; by default it is open with an empty message, so the tests
            // only spell out what they vary.
            return LoginResult.Ok(new LoginInfo { Open = open, PatchUrl = patch, Message = message });
        }

        static void FlowDecisions()
        {
            Section("흐름 결정: 패치 주소 / 경고");

            // With no setup.ini override, the server's patchUrl is used and the source is recorded
            // as Server.
            var pick = LauncherRules.DecidePatch(null, Open("https://game.example/patch/win/"));
            Check(pick.Patch && pick.Source == PatchSource.Server && pick.Url == "https://game.example/patch/win/",
                "서버가 patchUrl 을 줌, setup.ini PatchServer 없음 -> 서버 주소로 패치",
                pick.Source + " " + pick.Url);
            pick = LauncherRules.DecidePatch("", Open("https://game.example/patch/win/"));
            Check(pick.Source == PatchSource.Server, "setup.ini PatchServer 가 비어 있으면 서버 주소", pick.Source.ToString());
            // A non-empty PatchServer from setup.ini wins even when the server sends its own URL.
            pick = LauncherRules.DecidePatch("https://mine.test/patch/", Open("https://other/"));
            Check(pick.Source == PatchSource.SetupOverride && pick.Url == "https://mine.test/patch/",
                "setup.ini PatchServer 가 있으면 개발자 재정의: 서버 주소보다 우선",
                pick.Source + " " + pick.Url);
            // The override does not depend on the login result, so it still patches when the
            // server timed out.
            pick = LauncherRules.DecidePatch("https://mine.test/patch/", LoginResult.Fail("timeout"));
            Check(pick.Source == PatchSource.SetupOverride && pick.Url == "https://mine.test/patch/",
                "재정의는 서버가 닿지 않아도 그대로 쓴다", pick.Source.ToString());

            pick = LauncherRules.DecidePatch(null, Open("https://game.example/patch/win/", false, "점검"));
            Check(pick.Source == PatchSource.Server && pick.Url == "https://game.example/patch/win/",
                "open=false 여도 patchUrl 로 패치함", pick.Source.ToString());
            // No reachable server and no override means Patch false, source None and an empty URL,
            // never null.
            pick = LauncherRules.DecidePatch(null, LoginResult.Fail("timeout"));
            Check(!pick.Patch && pick.Source == PatchSource.None && pick.Url == "",
                "서버에 닿지 못함 + 재정의 없음 -> 패치 건너뜀", pick.Source.ToString());
            // Blank and non-http(s) overrides are treated as absent, so these cases fall through
            // to the failed login and skip patching.
            pick = LauncherRules.DecidePatch("  ", LoginResult.Fail("timeout"));
            Check(!pick.Patch, "공백뿐인 PatchServer 는 없는 것", pick.Source.ToString());
            pick = LauncherRules.DecidePatch("calc.exe", LoginResult.Fail("timeout"));
            Check(!pick.Patch, "http(s) 가 아닌 PatchServer 는 받아들이지 않음", pick.Source.ToString());
            pick = LauncherRules.DecidePatch(null, Open("", true, ""));
            Check(!pick.Patch, "서버는 닿았지만 patchUrl 이 비어 있음 + 재정의 없음 -> 건너뜀", pick.Source.ToString());
            // A null result must not throw and is handled like an unreachable server.
            pick = LauncherRules.DecidePatch(null, null);
            Check(!pick.Patch, "결과 객체가 없어도 예외 없음", pick.Source.ToString());

            // Open gives no notice, closed gives ServerClosed, and a failed or null result gives
            // ServerUnreachable.
            Check(LauncherRules.DecideNotice(Open("https://game.example/patch/win/")) == Notice.None,
                "열려 있으면 경고 없음", "다름");
            Check(LauncherRules.DecideNotice(Open("https://game.example/patch/win/", false)) == Notice.ServerClosed,
                "open=false -> '서버가 닫혀 있습니다' 경고", "다름");
            Check(LauncherRules.DecideNotice(LoginResult.Fail("timeout")) == Notice.ServerUnreachable
                  && LauncherRules.DecideNotice(null) == Notice.ServerUnreachable,
                "닿지 못함 -> '서버에 연결할 수 없습니다' 경고", "다름");

            // 경고 문구 기본값
            string[] d = LauncherMessages.Defaults();
            // The defaults are read by fixed position, so reordering the array would break these
            // entries.
            Check(d[21] == "월드서버가 닫혀있어 함께하기 기능은 사용할 수 없습니다."
                  && d[22] == "월드서버에 연결할 수 없어 함께하기 기능은 사용할 수 없습니다.",
                "경고 문구 기본값 (한글)", d[21]);
            // 줄이 모자란 옛 Message.dat 여도 모자란 문구는 기본값으로
            var messages = new LauncherMessages();
            // Only two lines are supplied, so each entry checked here must keep its default
            // instead of being blanked by the short file.
            messages.ApplyOverrides(Encoding.ASCII.GetBytes("a\nb\n"), Encoding.ASCII);
            Check(messages.Get(LoginMsg.ServerClosed) == "월드서버가 닫혀있어 함께하기 기능은 사용할 수 없습니다."
                  && messages.Get(LoginMsg.ButtonRun) == "실행"
                  && messages.Get(LoginMsg.PatchInProgress) == d[16],
                "옛 Message.dat(줄이 모자람)여도 새 문구는 기본값", messages.Get(LoginMsg.ButtonRun));
        }

        // ==================================================================================
        // 버튼 상태 순수 판단: 실행은 항상 켜짐 / 설정은 패치 중·설정 중에 꺼짐 / 실행은 패치 중이면 묻는다
        // ==================================================================================
        static void ButtonStateLogic()
        {
            Section("실행 버튼 상태 (항상 켜짐)");
            // Both flags start true and are ANDed over all four (patching, setup) pairs, so one
            // disabled case anywhere fails the check.
            bool runOn = true, exitOn = true;
            foreach (bool p in new[] { false, true })
            foreach (bool s in new[] { false, true })
            {
                var bs = LauncherRules.DecideButtons(p, s);
                runOn &= bs.RunEnabled;
                exitOn &= bs.ExitEnabled;
            }
            Check(runOn && exitOn, "패치 중 / 설정 중 어느 조합에서도 실행 · 종료 버튼은 켜짐", "꺼진 조합이 있음");
            // Settings is enabled only in the idle (false, false) case.
            Check(LauncherRules.DecideButtons(false, false).SettingsEnabled
                  && !LauncherRules.DecideButtons(true, false).SettingsEnabled
                  && !LauncherRules.DecideButtons(false, true).SettingsEnabled,
                "설정 버튼은 패치 중이거나 설정 프로그램이 떠 있으면 꺼짐", "다름");
            // DecideRun takes only the patching flag; while patching, the result asks before
            // stopping the patch.
            Check(LauncherRules.DecideRun(false) == RunAction.Launch
                  && LauncherRules.DecideRun(true) == RunAction.AskStopPatch,
                "실행: 패치 중이면 묻고(중단하고 실행?), 아니면 바로 실행 (서버 상태와 무관)", "다름");

            // 창에 실제로 반영되는지 (창을 띄우지 않고 상태만 넣는다)
            var gameF = new GameFolder(NewDir("formstate"));
            // Each demo state gets its own form so state from one case cannot carry into the next;
            // ApplyDemoState sets the state without showing the window.
            foreach (string state in MainForm.DemoStates)
            {
                using (var f = new MainForm(gameF, "", false))
                {
                    f.ApplyDemoState(state);
                    Check(f.RunButtonEnabled, "창 상태 " + state + ": 실행 버튼 켜짐", "꺼짐");
                    if (state == "patching")
                    {
                        Check(!f.SettingsButtonEnabled, "창 상태 patching: 설정 버튼은 꺼짐", "켜짐");
                    }
                    if (state == "closed")
                    {
                        // The closed notice is the default closed text, then a line break, then a
                        // server message that contains "점검".
                        Check(f.NoticeText.StartsWith("월드서버가 닫혀있어 함께하기 기능은 사용할 수 없습니다.")
                              && f.NoticeText.Contains("\r\n") && f.NoticeText.Contains("점검"),
                            "closed: 경고 줄에 닫힘 + 서버 메시지", f.NoticeText);
                    }
                    if (state == "unreachable")
                    {
                        Check(f.NoticeText == "월드서버에 연결할 수 없어 함께하기 기능은 사용할 수 없습니다.",
                            "unreachable: 경고 줄", f.NoticeText);
                    }
                }
            }
            // 창 제목 "Login" (클라이언트가 이 제목으로 창을 찾는다) + FixedDialog 창 + 작은 크기
            using (var main = new MainForm(gameF, "", false))
            {
                // Any change to DecideTitle or the form layout has to keep the "Login" prefix, the
                // fixed dialog border and a client area of at most 420 by 360.
                Check(main.Text == LauncherRules.DecideTitle(null, "release_dev")
                      && main.Text.StartsWith("Login")
                      && main.FormBorderStyle == FormBorderStyle.FixedDialog
                      && main.ClientSize.Width <= 420 && main.ClientSize.Height <= 360,
                    "창: 제목 \"Login\" 으로 시작 (클라이언트가 찾음), FixedDialog, 작은 크기",
                    main.Text + " " + main.ClientSize);
            }
        }

        // ==================================================================================
        // 소식: HtmlRenderer 로 견본 페이지를 그리고, 못 받아도 해가 없는지
        // ==================================================================================
        static void NewsTests()
        {
            Section("소식창: HtmlRenderer 로 견본 페이지 그리기 / 받기 실패는 무해");

            // 견본 페이지는 실행 파일에 들어 있다
            string html = NewsSample();
            // Both marker strings must appear, which shows the embedded resource is the expected
            // page and not an empty one.
            Check(html.Contains("MY OPEN GAME") && html.Contains("공지"),
                "견본 페이지(news-sample/new.html)가 실행 파일에 들어 있음", "없음");

            // 견본 페이지를 그려서 글자(어두운 점)가 나오는지 본다
            Bitmap bmp;
            // RenderToImage returns an Image, which is copied into a Bitmap for GetPixel; the
            // using disposes the original, and the copy is disposed later.
            using (Image img = HtmlRender.RenderToImage(html, new Size(380, 140), SystemColors.Window)) bmp = new Bitmap(img);
            int dark = 0;
            // Every second pixel on both axes is sampled, so a 380 by 140 image gives 190 × 70 =
            // 13,300 samples.
            for (int y = 0; y < bmp.Height; y += 2)
            {
                for (int x = 0; x < bmp.Width; x += 2)
                {
                    Color p = bmp.GetPixel(x, y);
                    // A pixel counts as dark when R+G+B is under 300 out of 765, which the text on
                    // the window background is expected to reach.
                    if (p.R + p.G + p.B < 300)
                    {
                        dark++;
                    }
                }
            }
            // More than 100 dark samples is taken as proof that text was drawn; a nearly blank
            // render fails.
            Check(dark > 100, "견본 페이지가 글자로 그려짐 (어두운 점 " + dark + ")",
                "거의 빈 그림");
            bmp.Dispose();

            // NewsView: 그림판이 패널 안에 들어가고 Dispose 하면 치워진다
            var pan = new System.Windows.Forms.Panel();
            pan.Width = 380;
            pan.Height = 140;
            using (pan)
            {
                // The view is built on the panel, and the sample HTML is passed straight to
                // ShowHtml below.
                var view = new NewsView(pan, "http://127.0.0.1/new");
                view.ShowHtml(html);
                // The view keeps the exact HTML it was given and adds exactly one control to the
                // panel.
                Check(view.PanelHtml == html && pan.Controls.Count == 1,
                    "NewsView.ShowHtml: 그림판이 생기고 HTML 이 들어감", "다름");
                // Disposed explicitly before the panel's using ends, so the next check sees the
                // view remove its own control.
                view.Dispose();
                Check(pan.Controls.Count == 0, "Dispose 하면 그림판이 치워짐", "남음");
            }

            // 받기에 실패하면 null (던지지 않는다)
            FakeLoginServer server;
            try
            {
                server = new FakeLoginServer();
            }
            catch (Exception ex)
            {
                Skip("소식 받기", "HttpListener 를 시작할 수 없음: " + ex.Message);
                // The fetch checks that need the listener are skipped, but the URL-only checks
                // below still run.
                server = null;
            }
            if (server != null)
            {
                using (server)
                {
                    string got = NewsView.Fetch(server.Base + "news", 3000);
                    Check(got != null && got.Contains("MY OPEN GAME"),
                        "소식 받기: 200 이면 본문을 돌려줌", got ?? "null");
                    // Error statuses give null rather than an exception, so a failed news fetch
                    // never blocks the launcher.
                    Check(NewsView.Fetch(server.Base + "404", 3000) == null
                          && NewsView.Fetch(server.Base + "500", 3000) == null,
                        "404 / 500 이면 null (아무것도 막지 않음)", "null 아님");
                    // A 500 ms limit against the slow route must give null.
                    Check(NewsView.Fetch(server.Base + "slow", 500) == null,
                        "시간 초과면 null", "null 아님");
                    // Only a non-null result is required, because the redirect target is not the
                    // news page.
                    Check(NewsView.Fetch(server.Base + "redirect", 3000) != null,
                        "리다이렉트를 따라감 (소식 본문은 아니어도 던지지 않음)", "null");
                }
            }
            // Port 1 on loopback is expected to refuse connections; together with a bad URL and a
            // null URL, all three give null.
            Check(NewsView.Fetch("not a url", 500) == null
                  && NewsView.Fetch("http://127.0.0.1:1/x", 1000) == null
                  && NewsView.Fetch(null, 500) == null,
                "잘못된 주소 / 닿지 않는 서버 / null 주소는 null (던지지 않음)", "null 아님");

            // 소식 주소: setup.ini [Client] NewsUrl 로 바꾼다
            var folder = new GameFolder(NewDir("newsurl"));
            // With no setup.ini override, the built-in default address is used.
            Check(folder.NewsUrl == "https://portal.example/new",
                "소식 주소는 옛 주소 https://portal.example/new", folder.NewsUrl);
            // The same GameFolder object must see the new file, so NewsUrl cannot be cached when
            // the folder is created.
            WriteIni(folder, "[Client]\r\nNewsUrl=http://127.0.0.1:18082/n\r\n");
            Check(folder.NewsUrl == "http://127.0.0.1:18082/n",
                "setup.ini [Client] NewsUrl 재정의", folder.NewsUrl);
            // A value that is not an http(s) URL is ignored and the default comes back, as with
            // PatchServer.
            WriteIni(folder, "[Client]\r\nNewsUrl=calc.exe\r\n");
            Check(folder.NewsUrl == "https://portal.example/new",
                "http(s) 가 아닌 NewsUrl 은 무시", folder.NewsUrl);
        }
    }
}
