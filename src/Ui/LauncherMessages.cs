/*
 * Holds the launcher's 31 message strings, starting from bundled defaults that Message.dat in the
 * given folder can replace line by line. Load reads the file as bytes and decodes it with the
 * system ANSI code page. ApplyOverrides then fills one slot per line in order, splitting lines the
 * way C fgets does. Get falls back to the default for empty slots from index 16 on, while the
 * indexer returns the stored text unchanged.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;

namespace LauncherNet.Ui
{
    public sealed class LauncherMessages
    {
        public const string FileName = "Message.dat";
        /// <summary>
        /// Number of slots read from the file, equal to the number of defaults.
        /// </summary>
        public const int Count = 31;
        /// <summary>
        /// Maximum bytes kept per line; the rest of a longer line spills into the next slot.
        /// </summary>
        const int FgetsLimit = 1023;

        /// <summary>
        /// Supplies the ANSI code page that Load uses to decode Message.dat.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern uint GetACP();

        // 번들 기본값. Message.dat는 이를 덮어씁니다.
        public static string[] Defaults()
        {
            return new[]
            {
                "Select a server.",                              // LoginMsg.SelectServer
                "Launcher is already running.",
                "Please restart launcher in order to update.",
                "Failed to connect to login server. Try again ?",
                "Failed to get Patchinfo file.",
                "Program is not installed correctly.",
                "Cannot perform filecheck. File check in progress.",
                "Proceed file check ?",
                "Connecting to Login Server",
                "Connected to Login Server successfully",
                "Failed to Get Server List",
                "Reading Patch info cache",
                "Failed to apply patch. Error occured during patch process.",
                "Failed to receive NoticeInfo.dat",
                "Error occured during file check.",
                "File check completed successfully.",
                "패치 중이라서 접속할 수 없습니다. 지금은 접속을 할 수 없습니다.", // 17 PatchInProgress
                "서버 정보를 확인하는 중입니다...",                              // 18 CheckingServer
                "업데이트를 확인하는 중입니다...",                              // 19 CheckingUpdate
                "준비되었습니다.",                                              // 20 Ready
                "업데이트 주소를 알 수 없어 업데이트를 건너뛰었습니다.",     // 21 UpdateSkipped
                "월드서버가 닫혀있어 함께하기 기능은 사용할 수 없습니다.",     // 22 TogetherClosed
                "월드서버에 연결할 수 없어 함께하기 기능은 사용할 수 없습니다.", // 23 TogetherUnreachable
                "업데이트에 실패했습니다.",                                     // 24 PatchFailed
                "업데이트가 아직 끝나지 않았습니다.\n업데이트를 중단하고 지금 실행할까요?", // 25 StopPatchAndRun
                "실행",                                                         // 26 Run
                "설정",                                                         // 27 Settings
                "종료",                                                         // 28 Exit (버튼)
                "클라이언트 버전",                                              // 29 VersionLabel
                "계정",                                                         // 30 AccountLabel
                "비밀번호",                                                     // 31 PasswordLabel
             };
        }

        public string Get(LoginMsg id)
        {
            // 17번 이후 문구가 비어 있으면 번들 기본값을 쓴다.
            string overridden = _text[(int)id];
            // Slots 0 to 15 return whatever the file gave, even an empty string. For example, a
            // 16-line file leaves slots 16 to 30 empty, and Get returns their defaults.
            if (string.IsNullOrEmpty(overridden) && (int)id >= 16)
                return Defaults()[(int)id];
            return overridden;
        }
        /// <summary>
        /// Raw access without the fallback, so an overwritten slot can come back as an empty
        /// string.
        /// </summary>
        public string this[LoginMsg id] { get { return _text[(int)id]; } }

        // 파일이 없거나 읽을 수 없으면 기본값을 그대로 쓴다.
        public static LauncherMessages Load(string folder)
        {
            var m = new LauncherMessages();
            string path = folder + "\\" + FileName;
            if (File.Exists(path))
            {
                byte[] bytes;
                // An unreadable file leaves every default in place.
                try { bytes = File.ReadAllBytes(path); }
                catch (IOException) { return m; }
                catch (UnauthorizedAccessException) { return m; }
                // 시스템 ANSI 코드 페이지로 읽는다.
                m.ApplyOverrides(bytes, Encoding.GetEncoding((int)GetACP()));
            }
            return m;
        }

        public void ApplyOverrides(byte[] content, Encoding encoding)
        {
            // Every slot is overwritten. Once the content runs out ReadLine returns empty strings,
            // so a short file blanks all remaining slots.
            int pos = 0;
            for (int i = 0; i < Count; i++)
                _text[i] = ReadLine(content, ref pos, encoding);
        }

        // Message.dat로 덮어쓰기 전에는 번들 기본값이다.
        private readonly string[] _text = Defaults();

        /// <summary>fgets의 한 줄. \r\n의 \r은 지우고 \n에서 끊는다. 제한에 이르면 거기서 끊는다.</summary>
        private static string ReadLine(byte[] content, ref int pos, Encoding encoding)
        {
            var raw = new MemoryStream();
            // Reaching the limit stops without consuming the rest. A 1500-byte line gives 1023
            // bytes here and 477 to the next slot, and a line of exactly 1023 bytes leaves its \n
            // for the next call, which returns an empty string.
            while (pos < content.Length && raw.Length < FgetsLimit)
            {
                byte b = content[pos];
                // A Ctrl-Z byte (0x1A) ends the whole file: pos jumps to the end, this line keeps
                // what was read so far, and all later slots become empty.
                if (b == 0x1A) { pos = content.Length; break; }
                pos++;
                // A \r is dropped only when a \n follows it; a lone \r is kept as text.
                if (b == '\r' && pos < content.Length && content[pos] == '\n') continue;
                // The \n has already been consumed, so the next line starts right after it.
                if (b == '\n') break;
                raw.WriteByte(b);
            }
            // GetBuffer의 배열은 실제 길이보다 클 수 있어 길이로 잘라 쓴다.
            return encoding.GetString(raw.GetBuffer(), 0, (int)raw.Length);
        }

    }
}
