/*
 * Reads resources embedded in the assembly under the LauncherNet.Res. prefix and builds the window
 * icon from mainfram.ico, throwing if that resource is absent.
 */
using System.IO;
using System.Drawing;
using System.Reflection;

namespace LauncherNet.Ui
{
    /// <summary>런처가 쓰는 그림을 빌드 때 묶어 둔 리소스에서 꺼낸다.</summary>
    public static class LauncherBitmaps
    {
        public const string ResourcePrefix = "LauncherNet.Res.";
        public const string IconFileName = "mainfram.ico";

        /// <summary>이 파일을 묶어 두었는가.</summary>
        public static bool Exists(string fileName)
        {
            // Opens and disposes the stream only to test for presence; GetManifestResourceStream
            // returns null for an unknown name.
            using (var s = Open(fileName)) return s != null;
        }

        private static Stream Open(string fileName)
        {
            return Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourcePrefix + fileName);
        }

        /// <summary>창에 쓰는 아이콘.</summary>
        public static Icon LoadIcon()
        {
            using (Stream s = Open(IconFileName))
            {
                if (s == null) throw new FileNotFoundException("런처 리소스에 아이콘이 없습니다: " + IconFileName);
                return new Icon(s);
            }
        }
    }
}
