/*
 * Maps manifest paths and blob names to local and server locations, hashes streams and files as
 * lowercase SHA-256 hex, unpacks gzip blobs while hashing them, and drops 64-bit-only entries on
 * 32-bit systems. GunzipToFileWithHash hashes the decompressed bytes, which is the same content
 * BlobRelativePath names a blob by, so a caller can compare the two after a download. ToHex and
 * IsSha256Hex use one format: 32 hash bytes give 64 lowercase hex characters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace PatchCore
{
    /// <summary>매니페스트 경로·blob 경로 규칙.</summary>
    public static class PathRules
    {
        /// <summary>매니페스트 경로('/')를 게임 폴더 안의 경로로. 폴더를 벗어나면 null.</summary>
        public static string ToLocalPath(string root, string manifestPath)
        {
            // Null or empty entries are rejected before any path work.
            if (string.IsNullOrEmpty(manifestPath)) return null;
            // Slashes become the local separator, then GetFullPath resolves ".." segments so that
            // any escape shows in the result.
            string full = Path.GetFullPath(Path.Combine(root, manifestPath.Replace('/', Path.DirectorySeparatorChar)));
            string baseDir = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            // The trailing separator in the prefix stops a sibling such as "C:\Game2\a" from
            // matching root "C:\Game", and it also makes the root folder itself return null. Case
            // is ignored. Example: root "C:\Game" with "../x" resolves to "C:\x", which lacks the
            // "C:\Game\" prefix, so the result is null.
            return full.StartsWith(baseDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ? full : null;
        }

        /// <summary>서버 주소 기준 blob 경로 (압축 전 내용의 sha256).</summary>
        public static string BlobRelativePath(string sha256)
        {
            // The hash is appended as given, so callers can check it with IsSha256Hex first.
            return "blobs/" + sha256;
        }

        /// <summary>소문자 16진 64자리인지.</summary>
        public static bool IsSha256Hex(string s)
        {
            // Uppercase hex fails this check, which matches ToHex, whose output is always
            // lowercase.
            if (s == null || s.Length != 64) return false;
            foreach (char c in s)
                if (!(c >= '0' && c <= '9' || c >= 'a' && c <= 'f')) return false;
            return true;
        }
    }

    /// <summary>SHA-256 (소문자 16진).</summary>
    public static class HashUtil
    {
        public static string Sha256Hex(Stream s)
        {
            using (var sha = SHA256.Create()) return ToHex(sha.ComputeHash(s));
        }

        public static string Sha256HexOfFile(string path)
        {
            // FileShare.Read lets other readers open the file while it is being hashed.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920)) return Sha256Hex(fs);
        }

        public static string ToHex(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            // "x2" gives two lowercase digits per byte, so byte 10 becomes "0a".
            foreach (byte b in bytes) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }

    public static class GzipUtil
    {
        /// <summary>gzip 을 풀어 dest 에 쓰면서 해시·크기를 잰다. gzip 이 아니면 InvalidDataException.</summary>
        public static void GunzipToFileWithHash(Stream input, string dest, out string sha256, out long size)
        {
            size = 0;
            // leaveOpen is true, so input stays open and the caller still owns it; dest is
            // created, or truncated if it exists.
            using (var sha = SHA256.Create())
            using (var gz = new GZipStream(input, CompressionMode.Decompress, true))
            using (var output = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, 81920))
            {
                var buffer = new byte[81920];
                while (true)
                {
                    int n;
                    // Mono 는 깨진 gzip 에 IOException 을 던진다 — .NET 과 같게 InvalidDataException 으로.
                    try { n = gz.Read(buffer, 0, buffer.Length); }
                    catch (IOException ex) { throw new InvalidDataException(ex.Message, ex); }
                    if (n <= 0) break;
                    // Each chunk is hashed and written in the same pass, so the output file is
                    // never read back to hash it.
                    sha.TransformBlock(buffer, 0, n, null, 0);
                    output.Write(buffer, 0, n);
                    size += n;
                }
                // The empty final block completes the hash; Hash cannot be read before this call.
                sha.TransformFinalBlock(new byte[0], 0, 0);
                sha256 = HashUtil.ToHex(sha.Hash);
            }
        }
    }

    public static class PlatformTag
    {
        /// <summary>32비트 OS 에서는 Platform 이 "x64" 인 항목을 빼고, 뺀 경로를 skipped 에 넣는다.</summary>
        public static List<ManifestFile> Filter(List<ManifestFile> files, bool is64Os, ISet<string> skipped)
        {
            var kept = new List<ManifestFile>();
            foreach (ManifestFile f in files)
            {
                // On a 64-bit OS every entry is kept, so skipped only receives paths on a 32-bit
                // OS.
                if (!is64Os && string.Equals(f.Platform, "x64", StringComparison.OrdinalIgnoreCase)) skipped.Add(f.Path);
                else kept.Add(f);
            }
            // A new list is returned and files is left unchanged.
            return kept;
        }
    }
}
