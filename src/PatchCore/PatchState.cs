/*
 * Loads, saves and looks up patch_state.json, which records each file the last patch installed
 * with its size, modification ticks and SHA-256. Load parses the file with the ManifestJson
 * serializer and returns an empty state if the file is missing or anything fails to parse or cast.
 * Save writes a temporary file, flushes it to disk, then swaps it into place. TryGet builds a
 * case-insensitive index on its first call and caches it, so callers that change Files must call
 * InvalidateIndex before the next lookup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace PatchCore
{
    /// <summary>patch_state.json 의 파일 한 줄: 설치한 파일의 크기·수정 시각·해시.</summary>
    public sealed class StateFile
    {
        public string Path;
        public long Size;
        public long MtimeUtcTicks;
        public string Sha256;
    }

    /// <summary>지난번 패치가 설치한 파일 목록 (patch_state.json).</summary>
    public sealed class PatchState
    {
        public long Version;
        public List<StateFile> Files = new List<StateFile>();
        private Dictionary<string, StateFile> _index;

        /// <summary>없거나 읽을 수 없으면 빈 상태.</summary>
        public static PatchState Load(string path)
        {
            var st = new PatchState();
            try
            {
                if (!File.Exists(path)) return st;
                // The root must be a JSON object holding "version" and "files"; a missing key or
                // wrong type throws, and the catch then returns a fresh empty state, dropping any
                // entries already read.
                var root = (IDictionary<string, object>)ManifestJson.NewSerializer().DeserializeObject(File.ReadAllText(path, Encoding.UTF8));
                st.Version = Convert.ToInt64(root["version"], CultureInfo.InvariantCulture);
                foreach (IDictionary<string, object> o in (IEnumerable)root["files"])
                {
                    st.Files.Add(new StateFile
                    {
                        Path = (string)o["path"],
                        Size = Convert.ToInt64(o["size"], CultureInfo.InvariantCulture),
                        MtimeUtcTicks = Convert.ToInt64(o["mtime"], CultureInfo.InvariantCulture),
                        Sha256 = (string)o["sha256"],
                    });
                }
            }
            catch (Exception) { return new PatchState(); }
            return st;
        }

        /// <summary>임시 파일에 다 쓴 뒤 바꿔 넣는다 — 도중에 멈춰도 옛 파일이나 새 파일 하나가 남는다.</summary>
        public void Save(string path)
        {
            var files = new List<object>();
            foreach (StateFile f in Files)
                files.Add(new Dictionary<string, object> { { "path", f.Path }, { "size", f.Size }, { "mtime", f.MtimeUtcTicks }, { "sha256", f.Sha256 } });
            var root = new Dictionary<string, object> { { "version", Version }, { "files", files } };
            byte[] bytes = new UTF8Encoding(false).GetBytes(ManifestJson.NewSerializer().Serialize(root));
            string tmp = path + ".tmp";
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                fs.Write(bytes, 0, bytes.Length);
                // Flush(true) forces the bytes to disk before the swap, so the swapped-in file is
                // not left empty or partial.
                fs.Flush(true);
            }
            // File.Replace needs the destination to exist, so the first save moves the temporary
            // file instead.
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }

        /// <summary>경로로 찾는다 (대소문자 무시). Files 를 고친 뒤에는 InvalidateIndex 를 부른다.</summary>
        public StateFile TryGet(string path)
        {
            var index = _index;
            if (index == null)
            {
                index = new Dictionary<string, StateFile>(StringComparer.OrdinalIgnoreCase);
                foreach (StateFile f in Files)
                    if (f.Path != null && !index.ContainsKey(f.Path)) index[f.Path] = f;
                _index = index;
            }
            StateFile found;
            // A null path returns null here, because Dictionary.TryGetValue throws on a null key.
            return path != null && index.TryGetValue(path, out found) ? found : null;
        }

        public void InvalidateIndex() { _index = null; }
    }
}
