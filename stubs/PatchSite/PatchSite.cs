// Stand-in for the game's patch server (its publishing side). It lays a folder of files out as the patch
// server serves them, through the launcher's own PatchCore: manifest.json signed into manifest.sig with a key
// pair kept in --key (made by KeyGen.Generate on first use), each file gzip-compressed under
// PathRules.BlobRelativePath, and with --pack one zip of all files cut into parts under downloads/.
// Any static HTTP server on 127.0.0.1 then serves the folder. Prints the public key for --pubkey.
//   PatchSite <srcDir> <siteDir> --key <keyFile> [--version <n>] [--pack <partBytes>]
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using PatchCore;

static class PatchSite
{
    static int Main(string[] args)
    {
        if (args.Length < 2) { Console.Error.WriteLine("usage: PatchSite <srcDir> <siteDir> --key <keyFile> [--version <n>] [--pack <partBytes>]"); return 2; }
        string src = Path.GetFullPath(args[0]), site = Path.GetFullPath(args[1]), keyFile = null;
        Directory.CreateDirectory(site);
        long version = 1, partBytes = 0;
        for (int i = 2; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--key") keyFile = args[i + 1];
            else if (args[i] == "--version") version = long.Parse(args[i + 1]);
            else if (args[i] == "--pack") partBytes = long.Parse(args[i + 1]);
        }
        if (keyFile == null) { Console.Error.WriteLine("--key is required"); return 2; }

        string priv, pub;
        if (File.Exists(keyFile)) { string[] k = File.ReadAllLines(keyFile); priv = k[0]; pub = k[1]; }
        else { KeyGen.Generate(out priv, out pub); File.WriteAllLines(keyFile, new[] { priv, pub }); }

        var m = new Manifest { Version = version, Created = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") };
        var paths = new List<string>();
        foreach (string file in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
            paths.Add(file.Substring(src.Length + 1).Replace('\\', '/'));
        paths.Sort(StringComparer.Ordinal);
        foreach (string rel in paths)
        {
            byte[] data = File.ReadAllBytes(Path.Combine(src, rel));
            string sha = HashUtil.Sha256Hex(new MemoryStream(data));
            string blob = Path.Combine(site, PathRules.BlobRelativePath(sha));
            Directory.CreateDirectory(Path.GetDirectoryName(blob));
            using (var fs = File.Create(blob))
            using (var gz = new GZipStream(fs, CompressionMode.Compress)) gz.Write(data, 0, data.Length);
            m.Files.Add(new ManifestFile { Path = rel, Size = data.Length, Sha256 = sha, CSize = new FileInfo(blob).Length, Pack = partBytes > 0, Platform = "" });
        }

        string downloads = Path.Combine(site, "downloads");
        if (Directory.Exists(downloads)) Directory.Delete(downloads, true);
        if (partBytes > 0)
        {
            // 파일 전부를 zip 하나로 묶고 partBytes 씩 잘라 조각으로 둔다.
            var zipBytes = new MemoryStream();
            using (var zip = new ZipArchive(zipBytes, ZipArchiveMode.Create, true))
                foreach (string rel in paths)
                    using (var e = zip.CreateEntry(rel).Open()) { byte[] d = File.ReadAllBytes(Path.Combine(src, rel)); e.Write(d, 0, d.Length); }
            byte[] all = zipBytes.ToArray();
            string id = Guid.NewGuid().ToString("N").Substring(0, 8);
            m.Packs = new ManifestPacks { Id = id, CSize = all.Length };
            Directory.CreateDirectory(downloads);
            for (int off = 0, n = 1; off < all.Length; off += (int)partBytes, n++)
            {
                byte[] part = new byte[Math.Min(partBytes, all.Length - off)];
                Array.Copy(all, off, part, 0, part.Length);
                string name = "pack_" + id + "_" + n.ToString("D3") + ".zip";
                File.WriteAllBytes(Path.Combine(downloads, name), part);
                m.Packs.Parts.Add(new ManifestPackPart { Name = name, Size = part.Length, Sha256 = HashUtil.Sha256Hex(new MemoryStream(part)) });
            }
        }

        byte[] json = ManifestJson.Serialize(m);
        File.WriteAllBytes(Path.Combine(site, "manifest.json"), json);
        File.WriteAllText(Path.Combine(site, "manifest.sig"), ManifestSigner.Sign(json, priv));
        Console.WriteLine("published " + m.Files.Count + " files, version " + version + (m.Packs != null ? ", " + m.Packs.Parts.Count + " pack parts" : "") + " to " + site);
        Console.WriteLine("pubkey: " + pub);
        return 0;
    }
}
