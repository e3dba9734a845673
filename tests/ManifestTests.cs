/*
 * Each test passes a JSON string to Manifest.Parse and checks the fields and computed sizes that
 * come back.
 */
using System;
using System.Linq;
using Xunit;

// Launcher itself derives from WPF's Window and can't load under Mono, so these reach the
// manifest as CheckForUpdates, Plan, Download and TrySelfUpdate read it.
public class ManifestTests
{
    [Fact]
    public void AFullManifestIsReadAsTheLauncherUsesIt()
    {
        // Sizes above int range, such as 5000000000, check that Convert.ToInt64 keeps 64-bit
        // values. Blob aa is split between two files: bytes 0–99 go to b.bin and bytes 40–99 to
        // the exe.
        Manifest m = Manifest.Parse(@"{ ""version"": ""3"", ""base"": ""http://127.0.0.1:8000/"",
            ""launcherBuild"": 2, ""launcherKey"": ""launcher/2.exe"", ""launcherSha256"": ""ee"", ""launcherSize"": 123,
            ""blobs"": { ""aa"": { ""key"": ""blobs/aa.gz"", ""size"": 40, ""raw"": 100 },
                       ""bb"": { ""key"": ""blobs/bb.gz"", ""size"": 5000000000, ""raw"": 6000000000 } },
            ""files"": [ { ""path"": ""Data/b.bin"", ""size"": 6000000100, ""sha256"": ""cc"",
                           ""pieces"": [ { ""blob"": ""bb"", ""offset"": 0, ""length"": 6000000000 },
                                         { ""blob"": ""aa"", ""offset"": 0, ""length"": 100 } ] },
                         { ""path"": ""Clinkerworks.exe"", ""size"": 60, ""sha256"": ""dd"",
                           ""pieces"": [ { ""blob"": ""aa"", ""offset"": 40, ""length"": 60 } ] } ] }");

        Assert.Equal("3", m.Version);
        Assert.Equal("http://127.0.0.1:8000/", m.Base);
        Assert.Equal(2, m.LauncherBuild);
        Assert.Equal("launcher/2.exe", m.LauncherKey);
        Assert.Equal("ee", m.LauncherSha256);
        Assert.Equal(123, m.LauncherSize);
        Assert.Equal("blobs/aa.gz", m.Blobs["aa"].Key);
        Assert.Equal(40, m.Blobs["aa"].Size);
        Assert.Equal(6000000000, m.Blobs["bb"].Raw);
        Assert.Equal(new[] { "Data/b.bin", "Clinkerworks.exe" }, m.Files.Select(f => f.Path));
        Assert.Equal("dd", m.Files[1].Sha256);
        Assert.Equal(new[] { "bb", "aa" }, m.Files[0].Pieces.Select(p => p.Blob));
        Assert.Equal(40, m.Files[1].Pieces[0].Offset);
        Assert.Equal(60, m.Files[1].Pieces[0].Length);
        // DownloadSize adds the gzipped blob sizes, not the raw ones: 40 + 5000000000 =
        // 5000000040.
        Assert.Equal(5000000040, m.DownloadSize);
        // TotalSize adds the file sizes: 6000000100 + 60 = 6000000160.
        Assert.Equal(6000000160, m.TotalSize);
    }

    [Fact]
    public void WithoutLauncherKeysOrPiecesThereIsNoNewLauncherAndNothingToFetch()
    {
        // With no launcherKey, the launcher fields keep their defaults. With no pieces key, Pieces
        // stays an empty list. An empty blobs object sums to 0.
        Manifest m = Manifest.Parse(@"{ ""version"": ""1"", ""base"": ""http://127.0.0.1:8000/"", ""blobs"": {},
            ""files"": [ { ""path"": ""empty.txt"", ""size"": 0, ""sha256"": ""e3"" } ] }");

        Assert.Equal(0, m.LauncherBuild);
        Assert.Null(m.LauncherKey);
        Assert.Empty(m.Files[0].Pieces);
        Assert.Equal(0, m.DownloadSize);
    }

    /// <summary>
    /// Each body fails at a different step. The HTML can't be deserialized, the object lacks blobs
    /// so the lookup of root["blobs"] throws, and the array can't be cast to a dictionary.
    /// ThrowsAny accepts any of these exception types.
    /// </summary>
    [Theory]
    [InlineData("<html><body>Service unavailable</body></html>")]
    [InlineData(@"{ ""version"": ""1"", ""base"": ""http://127.0.0.1:8000/"" }")]
    [InlineData(@"[ ""version"", ""base"" ]")]
    public void ABodyThatIsNotAManifestThrows(string body)
    {
        Assert.ThrowsAny<Exception>(() => Manifest.Parse(body));
    }
}
