using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

/// <summary>
/// The launcher server's latest build: the game's files, each laid out from pieces of
/// content-addressed gzip blobs, and optionally a newer launcher. The JSON keys are the member
/// names in lower camel case.
/// </summary>
class Manifest
{
    public string Version;
    public string Base;                       // blob and launcher keys are relative to this URL
    public int LauncherBuild;                 // 0 without launcher keys: the launcher keeps itself
    public string LauncherKey, LauncherSha256;
    public long LauncherSize;
    public Dictionary<string, BlobInfo> Blobs = new Dictionary<string, BlobInfo>();   // by blob id
    public List<GameFile> Files = new List<GameFile>();                               // in manifest order

    /// <summary>Bytes a first install downloads: every blob, gzipped.</summary>
    public long DownloadSize { get { return Blobs.Values.Sum(delegate(BlobInfo b) { return b.Size; }); } }

    /// <summary>Bytes the installed game takes: every file, unzipped.</summary>
    public long TotalSize { get { return Files.Sum(delegate(GameFile f) { return f.Size; }); } }

    /// <summary>Anything that isn't a manifest throws here; CheckForUpdates catches that.</summary>
    public static Manifest Parse(string json)
    {
        var root = (Dictionary<string, object>)new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(json);
        var m = new Manifest { Version = (string)root["version"], Base = (string)root["base"] };
        if (root.ContainsKey("launcherKey"))
        {
            m.LauncherBuild = Convert.ToInt32(root["launcherBuild"]);
            m.LauncherKey = (string)root["launcherKey"];
            m.LauncherSha256 = (string)root["launcherSha256"];
            m.LauncherSize = Convert.ToInt64(root["launcherSize"]);
        }
        foreach (var kv in (Dictionary<string, object>)root["blobs"])
        {
            var b = (Dictionary<string, object>)kv.Value;
            m.Blobs[kv.Key] = new BlobInfo { Key = (string)b["key"], Size = Convert.ToInt64(b["size"]), Raw = Convert.ToInt64(b["raw"]) };
        }
        foreach (Dictionary<string, object> f in (object[])root["files"])
        {
            var file = new GameFile { Path = (string)f["path"], Size = Convert.ToInt64(f["size"]), Sha256 = (string)f["sha256"] };
            // An empty file has no pieces.
            if (f.ContainsKey("pieces"))
                foreach (Dictionary<string, object> p in (object[])f["pieces"])
                    file.Pieces.Add(new Piece { Blob = (string)p["blob"], Offset = Convert.ToInt64(p["offset"]), Length = Convert.ToInt64(p["length"]) });
            m.Files.Add(file);
        }
        return m;
    }
}

/// <summary>One gzip blob on the server. Its id is the lowercase SHA-256 of its gzipped bytes.</summary>
class BlobInfo
{
    public string Key;                        // where it is, relative to the manifest's base
    public long Size;                         // gzipped length
    public long Raw;                          // unzipped length
}

/// <summary>A game file: its pieces, back to back, make up its bytes.</summary>
class GameFile
{
    public string Path;                       // relative to the game folder
    public long Size;
    public string Sha256;
    public List<Piece> Pieces = new List<Piece>();
}

/// <summary>A range of a blob's unzipped bytes.</summary>
class Piece { public string Blob; public long Offset; public long Length; }
