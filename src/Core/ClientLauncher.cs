using System;
using System.Diagnostics;
using System.IO;

namespace LauncherNet.Core
{
    public enum LaunchCheck { Ready, SetupRequired, ClientMissing, ArchError }

    /// <summary>Client.exe 실행 계획. Prepare 가 만들고 Start 가 쓴다.</summary>
    public sealed class LaunchPlan
    {
        public string ExeName = "";              // bin\x86\Client.exe 또는 bin\x64\Client.exe (오류면 "")
        public string SelectReason = "";         // 고른 이유 (로그용)
        public string Application = "";
        public string CommandLine = "";          // "<exe>" <추가 인자>
        public string WorkingDirectory = "";
        public bool HasInitValue;
        public bool HasRenderOption;
        public LaunchCheck Check;
        public string SetupProgram = "";         // <게임 폴더>\clientsetup.exe
        public string Error = "";                // ArchError 의 안내
    }

    /// <summary>Client.exe 를 고르고 띄운다. 서버 인자(host:port)는 붙이지 않는다.</summary>
    public static class ClientLauncher
    {
        private const string Exe86 = "bin\\x86\\Client.exe";
        private const string Exe64 = "bin\\x64\\Client.exe";

        /// <summary>명령줄 /x86 /x64. setup.ini Arch 보다 우선한다.</summary>
        public static string ArchOverride;
        /// <summary>점검용. null 이면 실제 OS.</summary>
        public static bool? Is64OsForTest;

        /// <summary>인자 부분. 추가 인자 그대로.</summary>
        public static string BuildCommandLine(string extra)
        {
            return extra ?? "";
        }

        public static LaunchPlan Prepare(GameFolder folder, string extra)
        {
            LaunchPlan p = new LaunchPlan();
            p.WorkingDirectory = folder.Root;
            p.SetupProgram = folder.Combine("clientsetup.exe");
            p.HasInitValue = IsHex(folder.GetIniString("InitValue"), 128);
            p.HasRenderOption = IsHex(folder.GetIniString("RenderOption"), 184);

            bool is64 = Is64OsForTest ?? Environment.Is64BitOperatingSystem;
            string arch = ArchOverride ?? folder.Arch;
            string from = ArchOverride != null ? "명령줄 /" + arch : "Arch=" + arch;
            // 폴백은 auto 에서만. 비트를 정했는데 그 exe 가 없으면 막는다.
            if (arch == "x64" && !is64)
            {
                p.SelectReason = from + ", 오류: 32비트 OS";
                p.Error = "64비트 Windows 가 필요합니다. 실행 환경을 자동 또는 32비트로 바꿔 주세요.";
            }
            else if (arch == "x64" && !File.Exists(folder.Combine(Exe64)))
            {
                p.SelectReason = from + ", 오류: " + Exe64 + " 없음";
                p.Error = Exe64 + " 를 찾을 수 없습니다. 실행 환경을 자동 또는 32비트로 바꾸거나 파일을 확인해 주세요.";
            }
            else if (arch == "x86" && !File.Exists(folder.Combine(Exe86)))
            {
                p.SelectReason = from + ", 오류: " + Exe86 + " 없음";
                p.Error = Exe86 + " 를 찾을 수 없습니다. 파일을 확인해 주세요.";
            }
            else if (arch == "x64")
            {
                p.ExeName = Exe64;
                p.SelectReason = from;
            }
            else if (arch == "x86")
            {
                p.ExeName = Exe86;
                p.SelectReason = from;
            }
            else if (is64 && File.Exists(folder.Combine(Exe64)))
            {
                p.ExeName = Exe64;
                p.SelectReason = from + ", 64비트 OS, " + Exe64 + " 있음";
            }
            else
            {
                p.ExeName = Exe86;
                p.SelectReason = from + (is64 ? ", " + Exe64 + " 없음" : ", 32비트 OS");
            }

            if (p.ExeName.Length > 0)
            {
                p.Application = folder.Combine(p.ExeName);
                string args = BuildCommandLine(extra);
                p.CommandLine = "\"" + p.Application + "\"" + (args.Length > 0 ? " " + args : "");
            }

            if (!p.HasInitValue || !p.HasRenderOption) p.Check = LaunchCheck.SetupRequired;
            else if (p.Error.Length > 0) p.Check = LaunchCheck.ArchError;
            else if (!File.Exists(p.Application)) p.Check = LaunchCheck.ClientMissing;
            else p.Check = LaunchCheck.Ready;
            return p;
        }

        /// <summary>Application 을 띄우고 pid 를 돌려준다. 인자는 따옴표 친 exe 뒤의 부분.</summary>
        public static int Start(LaunchPlan plan)
        {
            ProcessStartInfo psi = new ProcessStartInfo(plan.Application,
                plan.CommandLine.Substring(plan.Application.Length + 2).TrimStart());
            psi.UseShellExecute = false;
            psi.WorkingDirectory = plan.WorkingDirectory;
            using (Process proc = Process.Start(psi))
                return proc.Id;
        }

        // setup.ini 값이 정해진 길이의 16진 문자열인지.
        private static bool IsHex(string v, int length)
        {
            if (v == null || v.Length != length) return false;
            foreach (char c in v)
                if (!Uri.IsHexDigit(c)) return false;
            return true;
        }
    }
}
