using System;
using System.IO;
using System.Reflection;

namespace LauncherNet
{
    /// <summary>빌드가 Login.exe 안에 묶어 둔 DLL 을 찾아 준다. 실행 파일 하나만으로 돌게 한다.</summary>
    internal static class EmbeddedAssemblies
    {
        // 빌드가 "LauncherNet.Lib.<파일 이름>" 으로 묶는다 (Login.csproj).
        private const string ResourcePrefix = "LauncherNet.Lib.";

        public static void Install()
        {
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
        }

        private static Assembly Resolve(object sender, ResolveEventArgs e)
        {
            string name = new AssemblyName(e.Name).Name + ".dll";
            using (Stream s = typeof(EmbeddedAssemblies).Assembly.GetManifestResourceStream(ResourcePrefix + name))
            {
                if (s == null) return null;
                var ms = new MemoryStream();
                s.CopyTo(ms);
                return Assembly.Load(ms.ToArray());
            }
        }
    }
}
