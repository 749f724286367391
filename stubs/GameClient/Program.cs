// Stand-in for the game's own programs, laid under two names:
//   Client.exe       writes its command line and working folder to client_run.txt in the working folder, then exits.
//   clientsetup.exe  writes [Client] InitValue (128 hex digits) and RenderOption (184 hex digits) into
//                    setup.ini in the working folder, keeping its other lines, as the game's setup does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

static class GameClient
{
    static int Main(string[] args)
    {
        string exe = Path.GetFileName(Environment.GetCommandLineArgs()[0]);
        string cwd = Environment.CurrentDirectory;
        if (exe.StartsWith("clientsetup", StringComparison.OrdinalIgnoreCase))
        {
            WriteSetup(Path.Combine(cwd, "setup.ini"));
            Console.WriteLine("clientsetup: setup.ini written in " + cwd);
            return 0;
        }
        File.AppendAllText(Path.Combine(cwd, "client_run.txt"),
            "exe: " + exe + "\nargs: " + string.Join(" ", args) + "\ncwd: " + cwd + "\n");
        Console.WriteLine("client: started with '" + string.Join(" ", args) + "' in " + cwd);
        return 0;
    }

    static string Hex(int digits)
    {
        var b = new byte[digits / 2];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
        return BitConverter.ToString(b).Replace("-", "");
    }

    // [Client] 의 두 값만 바꾸고 나머지 줄은 그대로 둔다.
    static void WriteSetup(string path)
    {
        Encoding latin = Encoding.GetEncoding(28591);
        var lines = new List<string>(File.Exists(path) ? File.ReadAllLines(path, latin) : new string[0]);
        lines.RemoveAll(l => l.StartsWith("InitValue=", StringComparison.OrdinalIgnoreCase)
            || l.StartsWith("RenderOption=", StringComparison.OrdinalIgnoreCase));
        int at = lines.FindIndex(l => l.Trim().Equals("[Client]", StringComparison.OrdinalIgnoreCase));
        if (at < 0) { lines.Add("[Client]"); at = lines.Count - 1; }
        lines.Insert(at + 1, "InitValue=" + Hex(128));
        lines.Insert(at + 2, "RenderOption=" + Hex(184));
        File.WriteAllText(path, string.Join("\r\n", lines) + "\r\n", latin);
    }
}
