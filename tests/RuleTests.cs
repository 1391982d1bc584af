using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public class RuleTests {
    static string Cue(string json) { return "skagacue://" + Convert.ToBase64String(Encoding.UTF8.GetBytes(json)); }

    [Fact]
    public void CueAddressesThatAreNotWholeClipsAreRefused() {
        CueItem item;
        var clip = new CueItem { Source = "/music/album.flac", Name = "Lag", StartMs = 1000, EndMs = 2000 }.Encode();
        Assert.True(CueItem.TryDecode(clip, out item));
        Assert.Equal(2000, item.EndMs);
        foreach (var bad in new[] { "http://radio.example/live", "skagacue://ekki base64!", Cue("ekki json"), Cue("{\"Source\":\"\"}"),
            Cue("{\"Source\":\"skagacue://abc\"}"), Cue("{\"Source\":\"a.flac\",\"StartMs\":-1}"), Cue("{\"Source\":\"a.flac\",\"StartMs\":5,\"EndMs\":5}"), clip + new string('A', 65_536) })
            Assert.False(CueItem.TryDecode(bad, out item), bad.Substring(0, Math.Min(bad.Length, 60)));
    }

    [Theory]
    [InlineData("FILE \"a.flac\" WAVE\nTRACK 01 AUDIO\nINDEX 01 00:60:00\n")]
    [InlineData("FILE \"a.flac\" WAVE\nTRACK 01 AUDIO\nINDEX 01 00:10:75\n")]
    [InlineData("FILE \"a.flac\" WAVE\nTRACK 01 AUDIO\nINDEX 01 02:00:00\nTRACK 02 AUDIO\nINDEX 01 01:00:00\n")]
    [InlineData("TRACK 01 AUDIO\nINDEX 01 00:00:00\n")]
    [InlineData("FILE \"a.bin\" BINARY\nTRACK 01 MODE1/2352\nINDEX 01 00:00:00\n")]
    public void CueSheetsWithBadTimesOrderOrTracksAreRefused(string sheet) {
        Assert.Throws<FormatException>(() => CueSheet.Parse(sheet, Path.Combine(Path.GetTempPath(), "a.cue")));
    }

    [Fact]
    public void TracksInSeparateFilesEachPlayToTheirEnd() {
        var items = CueSheet.Parse("FILE \"1.flac\" WAVE\nTRACK 01 AUDIO\nINDEX 01 02:00:00\nFILE \"2.flac\" WAVE\nTRACK 02 AUDIO\nINDEX 01 00:00:00\n", Path.Combine(Path.GetTempPath(), "a.cue"))
            .Select(entry => { CueItem item; CueItem.TryDecode(entry, out item); return item; }).ToArray();
        Assert.Equal(new long[] { -1, -1 }, items.Select(item => item.EndMs));
        Assert.Equal("Lag 2", items[1].Name);
    }

    static byte[] Manifest(string product = "AlrozaSpilarinn", string channel = "stable", string version = "1.2.0", long size = 1024, string sha = null, string download = "/downloads/Alroza-Spilarinn-Setup-1.2.0.exe") {
        return Encoding.UTF8.GetBytes("{\"product\":\"" + product + "\",\"channel\":\"" + channel + "\",\"version\":\"" + version + "\",\"size\":" + size + ",\"sha256\":\"" + (sha ?? new string('a', 64)) + "\",\"download\":\"" + download + "\"}");
    }

    [Fact]
    public void UpdateManifestsOutsideTheRulesAreRefused() {
        Assert.Equal("1.2.0", UpdateFiles.Parse(Manifest()).version);
        foreach (var bad in new[] { Manifest(product: "Annað"), Manifest(channel: "beta"), Manifest(version: "nýjust"), Manifest(size: 0), Manifest(size: 268435457),
            Manifest(sha: new string('a', 63)), Manifest(sha: new string('g', 64)), Manifest(download: "/other/Setup.exe"), new byte[0], new byte[65537] })
            Assert.ThrowsAny<Exception>(() => UpdateFiles.Parse(bad));
        Assert.Equal(new Version(1, 2, 0, 0), UpdateFiles.Normalize(new Version(1, 2)));
    }

    [Fact]
    public void InstallersAreFetchedOnlyOverHttpsFromTheUpdateHost() {
        Assert.Equal("https://player-updates.example/downloads/Alroza-Spilarinn-Setup-1.2.exe", UpdateFiles.DownloadUri("/downloads/Alroza-Spilarinn-Setup-1.2.exe").AbsoluteUri);
        foreach (var bad in new[] { "http://player-updates.example/downloads/Alroza-Spilarinn-Setup-1.2.exe", "https://other.example/downloads/Alroza-Spilarinn-Setup-1.2.exe",
            "https://player-updates.example:8443/downloads/Alroza-Spilarinn-Setup-1.2.exe", "https://user@player-updates.example/downloads/Alroza-Spilarinn-Setup-1.2.exe",
            "/downloads/Alroza-Spilarinn-Setup-1.2.exe?x=1", "/downloads/Alroza-Spilarinn-Setup-1.2.exe#x", "/downloads/../Alroza-Spilarinn-Setup-1.2.exe", "/downloads/Setup.exe", "" })
            Assert.Throws<InvalidDataException>(() => UpdateFiles.DownloadUri(bad));
    }

    [Fact]
    public void OnlyAnInstallerOfTheStatedSizeAndHashVerifies() {
        var path = Path.GetTempFileName();
        try {
            File.WriteAllBytes(path, Encoding.ASCII.GetBytes("installer"));
            string sha; using (var hash = SHA256.Create()) sha = BitConverter.ToString(hash.ComputeHash(File.ReadAllBytes(path))).Replace("-", "");
            Assert.True(UpdateFiles.Verify(path, new ReleaseInfo { size = 9, sha256 = sha.ToLowerInvariant() }));
            Assert.False(UpdateFiles.Verify(path, new ReleaseInfo { size = 10, sha256 = sha }));
            Assert.False(UpdateFiles.Verify(path, new ReleaseInfo { size = 9, sha256 = new string('0', 64) }));
            Assert.False(UpdateFiles.Verify(path + ".missing", new ReleaseInfo { size = 9, sha256 = sha }));
        } finally { File.Delete(path); }
    }

    [Fact]
    public void AShownSourceCarriesNoCredentialsOrTokens() {
        Assert.Equal("http://radio.example:8000/live", StreamSnapshot.SafeSource("http://user:secret@radio.example:8000/live?token=abc#here"));
        Assert.Equal("/music/album.flac", StreamSnapshot.SafeSource(new CueItem { Source = "/music/album.flac", Name = "Lag" }.Encode()));
        Assert.Equal("https://radio.example/a.flac", StreamSnapshot.SafeSource(new CueItem { Source = "https://radio.example/a.flac?key=1", Name = "Lag" }.Encode()));
        Assert.Equal("/music/a?b.mp3", StreamSnapshot.SafeSource("/music/a?b.mp3"));
    }

    [Fact]
    public void TheHeadingPrefersNowPlayingThenArtistAndTitle() {
        var snapshot = new StreamSnapshot();
        Assert.Equal("slóð", snapshot.Heading("slóð"));
        Assert.Equal("", snapshot.Summary());
        snapshot.Values[0] = "Vorlag";
        Assert.Equal("Vorlag", snapshot.Heading("slóð"));
        snapshot.Values[1] = "Anna"; snapshot.Values[4] = "Plata";
        Assert.Equal("Anna - Vorlag", snapshot.Heading("slóð"));
        Assert.Equal("Plata", snapshot.Summary());
        snapshot.Values[12] = "Bjarni - Sumarlag";
        Assert.Equal("Bjarni - Sumarlag", snapshot.Heading("slóð"));
        Assert.Equal("Vorlag · Plata", snapshot.Summary());
    }

    // Discs: Opna disk queues an address the engine opens as that kind of disc.
    [Fact]
    public void DiscAddressesNameTheirKindAndFolder() {
        var folder = Path.Combine(Path.GetTempPath(), "DVD diskur");
        var address = MediaCatalog.DiscUri("dvd", folder);
        Assert.Equal("dvd" + new Uri(folder).AbsoluteUri.Substring(4), address);
        Assert.True(MediaCatalog.IsDisc(address));
        Assert.True(MediaCatalog.IsDisc("CDDA:///D:/"));
        Assert.False(MediaCatalog.IsDisc("http://radio.example/dvd://"));
        Assert.Throws<ArgumentException>(() => MediaCatalog.DiscUri("floppy", folder));
    }

    // Media library: the list is written through a temporary file and read back whole.
    [Fact]
    public void TheLibraryFileKeepsEntriesAndResumePositions() {
        var path = Path.Combine(Path.GetTempPath(), "alroza-library-" + Guid.NewGuid().ToString("N"), "library.json");
        try {
            Assert.Empty(MediaLibrary.Read(path));
            MediaLibrary.Write(path, new List<LibraryEntry> { new LibraryEntry { Source = "/music/a.mp3", Title = "Vorlag", Artist = "Anna", Position = 61000 } });
            MediaLibrary.Write(path, MediaLibrary.Read(path).Concat(new[] { new LibraryEntry { Source = "http://radio.example/live" } }).ToList());
            var entries = MediaLibrary.Read(path);
            Assert.Equal(new[] { "Vorlag · Anna", "http://radio.example/live" }, entries.Select(entry => entry.ToString()));
            Assert.Equal(61000, entries[0].Position);
            Assert.False(File.Exists(path + ".tmp"));
        } finally { Directory.Delete(Path.GetDirectoryName(path), true); }
    }
}
