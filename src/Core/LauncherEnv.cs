/*
 * Maps an environment name to the login address, game host and auth port, treating "test" and
 * "release_dev" as one environment and any other name as release. Current fixes this build's
 * environment, and Describe joins the lookups into one line.
 */
namespace LauncherNet.Core
{
    /// <summary>런처 환경. 이 빌드의 환경은 상수(release_dev)로 굳어 있다.</summary>
    public static class LauncherEnv
    {
        // 이 빌드의 환경.
        internal const string Current = "release_dev";

        /// <summary>test / release_dev (대소문자 무시) = release_dev, 그 밖은 release.</summary>
        public static string Normalize(string env)
        {
            string e = (env ?? "").ToLowerInvariant();
            // For example "TEST" lowers to "test" and becomes "release_dev", while null becomes ""
            // and so "release".
            return e == "test" || e == "release_dev" ? "release_dev" : "release";
        }

        public static bool IsKnown(string env)
        {
            string e = (env ?? "").ToLowerInvariant();
            return e == "release" || e == "release_dev" || e == "test" || IsEditor(e);
        }

        /// <summary>에디터 환경. 로그인 서버에 묻지 않는다.</summary>
        public static bool IsEditor(string env)
        {
            return string.Equals(env, "editor", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>update 가 찍는 한 줄 설명.</summary>
        public static string Describe(string env)
        {
            // Editor is checked first, since Normalize would turn "editor" into release and print
            // the release servers.
            if (IsEditor(env)) return "에디터, 로그인 서버에 묻지 않음";
            return (Normalize(env) == "release_dev" ? "시험 서버" : "정식 서버")
                + ", " + LoginUrlFor(env) + ", 게임 서버 " + GameHostFor(env) + ":" + AuthPortFor(env);
        }

        public static string LoginUrlFor(string env)
        {
            return Normalize(env) == "release_dev" ? "https://login.game.example/logintest" : "https://login.game.example/login";
        }

        public static string GameHostFor(string env)
        {
            return "login.game.example";
        }

        public static int AuthPortFor(string env)
        {
            // The port follows Normalize, so "test" gets 15010 and an unrecognized name gets
            // 14010.
            return Normalize(env) == "release_dev" ? 15010 : 14010;
        }
    }
}
