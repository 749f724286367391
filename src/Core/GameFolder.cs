using System;
using System.IO;
using System.Text;
using LauncherNet.Net;
using LauncherNet.Ui;

namespace LauncherNet.Core
{
    /// <summary>게임 폴더. version.dat 와 setup.ini [Client] 를 읽기만 한다 (setup.ini 는 쓰지 않는다).</summary>
    public sealed class GameFolder
    {
        // setup.ini 는 cp949 로 적혀 있다.
        private static readonly Encoding IniEncoding = Encoding.GetEncoding(949);

        /// <summary>끝의 구분자는 뗀다.</summary>
        public string Root { get; private set; }

        public GameFolder(string root)
        {
            Root = root.TrimEnd('\\', '/');
        }

        /// <summary>null 이면 실행 파일이 있는 폴더, 아니면 그 폴더의 절대 경로.</summary>
        public static GameFolder Resolve(string folder)
        {
            return new GameFolder(folder == null ? AppDomain.CurrentDomain.BaseDirectory : Path.GetFullPath(folder));
        }

        /// <summary>Root + "\" + 상대 경로.</summary>
        public string Combine(string relative)
        {
            return Root + "\\" + relative;
        }

        public string VersionFilePath { get { return Combine("version.dat"); } }
        public string SetupIniPath { get { return Combine("setup.ini"); } }

        /// <summary>version.dat 의 숫자. 파일이 없으면 0, UTF-8 BOM 은 건너뛴다.</summary>
        public uint ReadVersion()
        {
            if (!File.Exists(VersionFilePath)) return 0;
            byte[] b = File.ReadAllBytes(VersionFilePath);
            bool bom = b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF;
            return Parse(b, bom ? 3 : 0);
        }

        /// <summary>strtoul 과 같다: 앞 공백, 숫자가 끝나는 곳까지, 없으면 0, 넘치면 0xFFFFFFFF.</summary>
        public static uint ParseVersion(byte[] data)
        {
            return Parse(data, 0);
        }

        private static uint Parse(byte[] data, int i)
        {
            while (i < data.Length && (data[i] == ' ' || (data[i] >= 9 && data[i] <= 13))) i++;
            ulong v = 0;
            for (; i < data.Length && data[i] >= '0' && data[i] <= '9'; i++)
                v = Math.Min(v * 10 + (ulong)(data[i] - '0'), 0xFFFFFFFFUL);
            return (uint)v;
        }

        /// <summary>setup.ini [Client] 의 값 (앞뒤 공백 제거). 파일이나 키가 없으면 null.</summary>
        public string GetIniString(string key)
        {
            if (!File.Exists(SetupIniPath)) return null;
            bool client = false;
            foreach (string raw in File.ReadAllLines(SetupIniPath, IniEncoding))
            {
                string line = raw.Trim();
                if (line.StartsWith("["))
                {
                    client = string.Equals(line, "[Client]", StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                int eq = line.IndexOf('=');
                if (client && eq > 0 && string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(eq + 1).Trim();
            }
            return null;
        }

        /// <summary>환경은 빌드 상수다. setup.ini 로 바꾸지 않는다.</summary>
        public string EnvName { get { return LauncherEnv.Current; } }

        /// <summary>auto / x86 / x64. 다른 값은 auto.</summary>
        public string Arch
        {
            get
            {
                string a = (GetIniString("Arch") ?? "").ToLowerInvariant();
                return a == "x86" || a == "x64" ? a : "auto";
            }
        }

        // 아래 주소는 setup.ini 값이 http(s) 일 때만 기본값을 바꾼다.
        public string LoginUrl
        {
            get
            {
                string v = GetIniString("LoginUrl");
                return LoginEndpoint.IsValidLoginUrl(v) ? v : LauncherEnv.LoginUrlFor(EnvName);
            }
        }

        /// <summary>개발자 재정의 PatchServer. http(s) 가 아니면 null.</summary>
        public string PatchServerOverride
        {
            get
            {
                string v = GetIniString("PatchServer");
                return LoginEndpoint.IsHttpUrl(v) ? v : null;
            }
        }

        public string NewsUrl { get { return LauncherRules.ResolveUrl(GetIniString("NewsUrl"), LauncherRules.NewsUrl); } }
        public string NewAccountUrl { get { return LauncherRules.ResolveUrl(GetIniString("NewAccountUrl"), LauncherRules.DefaultNewAccountUrl); } }
        public string ChangePasswordUrl { get { return LauncherRules.ResolveUrl(GetIniString("ChangePasswordUrl"), LauncherRules.DefaultChangePasswordUrl); } }
    }
}
