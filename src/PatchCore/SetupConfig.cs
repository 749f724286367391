using System;
using LauncherNet.Core;

namespace PatchCore
{
    /// <summary>설치 이름·폴더 (환경별). test(release_dev) 는 release 와 따로 설치된다.</summary>
    public sealed class SetupConfig
    {
        private const string TestSuffix = " (TEST)";
        private const string TestDirSuffix = "_TEST";

        public string AppName = "";

        /// <summary>바탕화면 바로가기 이름 (.lnk 제외). 파일 이름에 못 쓰는 글자는 '_'.</summary>
        public string DesktopShortcutName()
        {
            char[] chars = (AppName ?? "").ToCharArray();
            for (int i = 0; i < chars.Length; i++)
                if ("\\/:*?\"<>|".IndexOf(chars[i]) >= 0 || chars[i] < ' ') chars[i] = '_';
            return new string(chars);
        }

        /// <summary>test 환경이면 이름 뒤에 " (TEST)" 를 한 번만 붙인다.</summary>
        public static string AppNameForEnv(string name, string env)
        {
            if (LauncherEnv.Normalize(env) != "release_dev" || name.EndsWith(TestSuffix, StringComparison.Ordinal)) return name;
            return name + TestSuffix;
        }

        /// <summary>test 환경이면 기본 설치 폴더 뒤에 "_TEST" 를 한 번만 붙인다.</summary>
        public static string DefaultDirForEnv(string dir, string env)
        {
            if (LauncherEnv.Normalize(env) != "release_dev") return dir;
            dir = dir.TrimEnd('\\');
            return dir.EndsWith(TestDirSuffix, StringComparison.OrdinalIgnoreCase) ? dir : dir + TestDirSuffix;
        }
    }
}
