using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace LauncherNet.Net
{
    /// <summary>패치 주소를 어디서 얻었는지.</summary>
    public enum PatchSource { None, SetupOverride, Server }

    /// <summary>로그인 응답. 서버에 닿았으면 문자열은 null 이 아니다.</summary>
    public sealed class LoginInfo
    {
        public bool Open;
        public string PatchUrl = "";
        public string Message = "";
        public string ServerName = "";
    }

    public sealed class LoginResult
    {
        public bool Reached;
        public LoginInfo Info;
        public string Error = "";

        public static LoginResult Ok(LoginInfo info)
        {
            return new LoginResult { Reached = true, Info = info };
        }

        public static LoginResult Fail(string error)
        {
            return new LoginResult { Error = error ?? "" };
        }
    }

    /// <summary>로그인 엔드포인트: GET &lt;LoginUrl&gt;?v=&lt;버전&gt; → {"open":bool,"patchUrl":..,"message":..,"serverName":..}</summary>
    public static class LoginEndpoint
    {
        // 창 제목 정책: 서버 이름은 최대 60자.
        private const int MaxServerName = 60;

        public static LoginResult Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return LoginResult.Fail("json: 빈 본문");
            object root;
            try { root = new JavaScriptSerializer().DeserializeObject(json); }
            catch (Exception ex) { return LoginResult.Fail("json: " + ex.Message); }
            Dictionary<string, object> d = root as Dictionary<string, object>;
            if (d == null) return LoginResult.Fail("json: 객체가 아님");
            object open;
            if (!d.TryGetValue("open", out open) || !(open is bool)) return LoginResult.Fail("json: open 이 true/false 가 아님");

            LoginInfo info = new LoginInfo { Open = (bool)open };
            string patch = Str(d, "patchUrl");
            // 패치 주소는 http(s) 절대 주소만. 파일 경로나 명령은 받지 않는다.
            info.PatchUrl = IsHttpUrl(patch) ? patch : "";
            info.Message = Str(d, "message");
            info.ServerName = SanitizeServerName(Str(d, "serverName"));
            return LoginResult.Ok(info);
        }

        // 문자열이 아니거나 없으면 "".
        private static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            return d.TryGetValue(key, out v) ? (v as string ?? "") : "";
        }

        /// <summary>&lt;url&gt;?v=&lt;버전&gt;. 이미 ? 가 있으면 &amp;.</summary>
        public static string BuildRequestUrl(string url, uint version)
        {
            string u = (url ?? "").Trim();
            return u + (u.IndexOf('?') >= 0 ? "&" : "?") + "v=" + version;
        }

        public static bool IsValidLoginUrl(string url)
        {
            return IsHttpUrl(url);
        }

        /// <summary>http / https 절대 주소인지.</summary>
        public static bool IsHttpUrl(string url)
        {
            Uri u;
            return !string.IsNullOrEmpty(url) && Uri.TryCreate(url.Trim(), UriKind.Absolute, out u)
                && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>제어 문자를 빼고, 앞뒤 공백을 정리하고, 60자로 자른다.</summary>
        public static string SanitizeServerName(string name)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in name ?? "")
                if (!char.IsControl(c)) sb.Append(c);
            string s = sb.ToString().Trim();
            return s.Length > MaxServerName ? s.Substring(0, MaxServerName) : s;
        }

        /// <summary>에디터는 묻지 않는다: 열림, 패치 주소 없음.</summary>
        public static LoginResult ForEditor()
        {
            return LoginResult.Ok(new LoginInfo { Open = true });
        }

        /// <summary>GET 한 번 (리다이렉트는 따라감). 예외를 던지지 않는다: 실패는 Error 로 돌려준다.</summary>
        public static LoginResult Query(string url, uint version, int timeoutMs, Action<string> log = null)
        {
            if (!IsValidLoginUrl(url)) return LoginResult.Fail("잘못된 LoginUrl: " + url);
            string req = BuildRequestUrl(url, version);
            if (log != null) log("login GET " + req);
            LoginResult r;
            try
            {
                HttpWebRequest w = (HttpWebRequest)WebRequest.Create(req);
                w.Method = "GET";
                w.Timeout = timeoutMs;
                w.ReadWriteTimeout = timeoutMs;
                w.AllowAutoRedirect = true;
                using (HttpWebResponse resp = (HttpWebResponse)w.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    r = resp.StatusCode == HttpStatusCode.OK ? Parse(sr.ReadToEnd()) : LoginResult.Fail("http " + (int)resp.StatusCode);
                }
            }
            catch (WebException ex)
            {
                HttpWebResponse resp = ex.Response as HttpWebResponse;
                if (ex.Status == WebExceptionStatus.Timeout) r = LoginResult.Fail("timeout");
                else if (resp != null) r = LoginResult.Fail("http " + (int)resp.StatusCode);
                else r = LoginResult.Fail(ex.Message);
                if (ex.Response != null) ex.Response.Close();
            }
            catch (Exception ex)
            {
                r = LoginResult.Fail(ex.Message);
            }
            if (log != null) log("login " + (r.Reached ? "open=" + r.Info.Open : "실패: " + r.Error));
            return r;
        }
    }
}
