using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace PatchCore
{
    /// <summary>서버의 manifest.json 한 벌.</summary>
    public sealed class Manifest
    {
        public int Format = 1;
        public long Version;
        public string Created;
        public List<ManifestFile> Files = new List<ManifestFile>();
        /// <summary>묶음이 없는 매니페스트면 null.</summary>
        public ManifestPacks Packs;
    }

    public sealed class ManifestFile
    {
        /// <summary>게임 폴더 기준 상대 경로, 구분자는 '/'.</summary>
        public string Path;
        public long Size;
        public string Sha256;
        /// <summary>gzip 으로 묶은 blob 의 크기.</summary>
        public long CSize;
        /// <summary>묶음(zip 조각)에 들어 있는지.</summary>
        public bool Pack;
        /// <summary>"x64" 면 64비트 OS 에서만 받는다.</summary>
        public string Platform;
    }

    public sealed class ManifestPacks
    {
        public string Id;
        public long CSize;
        public List<ManifestPackPart> Parts = new List<ManifestPackPart>();
    }

    public sealed class ManifestPackPart
    {
        public string Name;
        public long Size;
        public string Sha256;
    }

    /// <summary>manifest.json 읽기·쓰기 (UTF-8 JSON, 소문자 키).</summary>
    public static class ManifestJson
    {
        internal static JavaScriptSerializer NewSerializer()
        {
            // 매니페스트 크기 제한은 받는 쪽(HttpDownloader.MaxManifestBytes)이 맡는다.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }

        public static byte[] Serialize(Manifest m)
        {
            var root = new Dictionary<string, object>();
            root["format"] = m.Format;
            root["version"] = m.Version;
            if (m.Created != null) root["created"] = m.Created;
            var files = new List<object>();
            foreach (ManifestFile f in m.Files)
            {
                var o = new Dictionary<string, object>();
                o["path"] = f.Path;
                o["size"] = f.Size;
                o["sha256"] = f.Sha256;
                o["csize"] = f.CSize;
                if (f.Pack) o["pack"] = true;
                if (f.Platform != null) o["platform"] = f.Platform;
                files.Add(o);
            }
            root["files"] = files;
            if (m.Packs != null)
            {
                var parts = new List<object>();
                foreach (ManifestPackPart p in m.Packs.Parts)
                    parts.Add(new Dictionary<string, object> { { "name", p.Name }, { "size", p.Size }, { "sha256", p.Sha256 } });
                root["packs"] = new Dictionary<string, object> { { "id", m.Packs.Id }, { "csize", m.Packs.CSize }, { "parts", parts } };
            }
            return new UTF8Encoding(false).GetBytes(NewSerializer().Serialize(root));
        }

        /// <summary>해석하고 검사한다. 잘못된 내용이면 InvalidDataException.</summary>
        public static Manifest Parse(byte[] data)
        {
            var m = new Manifest();
            try
            {
                var root = NewSerializer().DeserializeObject(Encoding.UTF8.GetString(data).TrimStart('\uFEFF')) as IDictionary<string, object>;
                if (root == null) throw new InvalidDataException("JSON 객체가 아닙니다.");
                if (root.ContainsKey("format")) m.Format = (int)Num(root["format"]);
                if (m.Format != 1) throw new InvalidDataException("지원하지 않는 format: " + m.Format);
                m.Version = Num(Get(root, "version"));
                m.Created = Str(root, "created");
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (IDictionary<string, object> o in List(root, "files"))
                {
                    var f = new ManifestFile
                    {
                        Path = Str(o, "path"),
                        Size = Num(Get(o, "size")),
                        Sha256 = Str(o, "sha256"),
                        CSize = o.ContainsKey("csize") ? Num(o["csize"]) : 0,
                        Pack = o.ContainsKey("pack") && Convert.ToBoolean(o["pack"], CultureInfo.InvariantCulture),
                        Platform = Str(o, "platform"),
                    };
                    if (!IsPlainRelative(f.Path)) throw new InvalidDataException("잘못된 경로: '" + f.Path + "'");
                    if (!seen.Add(f.Path)) throw new InvalidDataException("대소문자만 다른 중복 경로: '" + f.Path + "'");
                    if (!PathRules.IsSha256Hex(f.Sha256)) throw new InvalidDataException("잘못된 sha256: " + f.Path);
                    m.Files.Add(f);
                }
                object packs;
                if (root.TryGetValue("packs", out packs) && packs != null)
                {
                    var po = (IDictionary<string, object>)packs;
                    m.Packs = new ManifestPacks { Id = Str(po, "id"), CSize = po.ContainsKey("csize") ? Num(po["csize"]) : 0 };
                    foreach (IDictionary<string, object> o in List(po, "parts"))
                        m.Packs.Parts.Add(new ManifestPackPart { Name = Str(o, "name"), Size = Num(Get(o, "size")), Sha256 = Str(o, "sha256") });
                }
            }
            catch (InvalidDataException) { throw; }
            catch (Exception ex) { throw new InvalidDataException("JSON 형식이 올바르지 않습니다 (" + ex.Message + ")", ex); }
            return m;
        }

        /// <summary>'/' 로 나뉜 평범한 상대 경로인지 (.. . 빈 조각, 앞 '/', ':', '\' 불가).</summary>
        private static bool IsPlainRelative(string path)
        {
            if (string.IsNullOrEmpty(path) || path.IndexOf('\\') >= 0 || path.IndexOf(':') >= 0) return false;
            foreach (string seg in path.Split('/'))
                if (seg.Length == 0 || seg == "." || seg == "..") return false;
            return true;
        }

        private static object Get(IDictionary<string, object> o, string key)
        {
            object v;
            if (!o.TryGetValue(key, out v) || v == null) throw new InvalidDataException("'" + key + "' 항목이 없습니다.");
            return v;
        }

        private static long Num(object v) { return Convert.ToInt64(v, CultureInfo.InvariantCulture); }

        private static string Str(IDictionary<string, object> o, string key)
        {
            object v;
            return o.TryGetValue(key, out v) && v != null ? (string)v : null;
        }

        private static IEnumerable List(IDictionary<string, object> o, string key)
        {
            object v;
            return o.TryGetValue(key, out v) && v != null ? (IEnumerable)v : new object[0];
        }
    }
}
