using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

public class PlaylistTests : IDisposable {
    readonly string folder = Path.Combine(Path.GetTempPath(), "alroza-lists-" + Guid.NewGuid().ToString("N"));

    public PlaylistTests() { Directory.CreateDirectory(folder); }
    public void Dispose() { Directory.Delete(folder, true); }

    string Write(string name, string text) { var path = Path.Combine(folder, name); File.WriteAllText(path, text); return path; }

    // Import: each format gives its entries, relative ones resolved against the list's folder and
    // addresses kept.
    [Theory]
    [InlineData("list.m3u", "#EXTM3U\n#EXTINF:1,Lag\nsong one.mp3\nhttp://radio.example/live\n")]
    [InlineData("list.m3u8", "song one.mp3\r\nhttp://radio.example/live\r\n")]
    [InlineData("list.pls", "[playlist]\nFile1=song one.mp3\nTitle1=Lag\nFile2=http://radio.example/live\nNumberOfEntries=2\n")]
    [InlineData("list.xspf", "<?xml version=\"1.0\"?><playlist xmlns=\"http://xspf.org/ns/0/\"><trackList><track><location>song%20one.mp3</location></track><track><location>http://radio.example/live</location></track></trackList></playlist>")]
    [InlineData("list.vlc", "<playlist><trackList><track><location>song%20one.mp3</location></track><track><location>http://radio.example/live</location></track></trackList></playlist>")]
    [InlineData("list.asx", "<ASX version=\"3.0\"><Entry><Ref HREF=\"song one.mp3\"/></Entry><Entry><REF href=\"http://radio.example/live\"/></Entry></ASX>")]
    [InlineData("list.wpl", "<?wpl version=\"1.0\"?><smil><body><seq><media src=\"song one.mp3\"/><media src=\"http://radio.example/live\"/></seq></body></smil>")]
    public void ImportingAPlaylistQueuesItsEntries(string name, string text) {
        Assert.True(MediaSources.IsPlaylist(Write(name, text)));
        Assert.Equal(new[] { Path.Combine(folder, "song one.mp3"), "http://radio.example/live" }, MediaSources.ExpandLocal(Path.Combine(folder, name)));
    }

    [Fact]
    public void ImportingACueSheetQueuesItsTracksAsClips() {
        var path = Write("album.cue", "PERFORMER \"Hljómsveit\"\nFILE \"album.flac\" WAVE\n  TRACK 01 AUDIO\n    TITLE \"Fyrsta\"\n    INDEX 01 00:00:00\n  TRACK 02 AUDIO\n    TITLE \"Annað\"\n    PERFORMER \"Gestur\"\n    INDEX 01 03:20:30\n");
        var items = MediaSources.ExpandLocal(path).Select(entry => { CueItem item; Assert.True(CueItem.TryDecode(entry, out item)); return item; }).ToArray();
        Assert.Equal(new[] { "Hljómsveit - Fyrsta", "Gestur - Annað" }, items.Select(item => item.Name));
        Assert.All(items, item => Assert.Equal(Path.Combine(folder, "album.flac"), item.Source));
        // 03:20:30 is 200000 ms plus 30 frames of 1/75 s.
        Assert.Equal(new long[] { 0, 200400 }, items.Select(item => item.StartMs));
        Assert.Equal(new long[] { 200400, -1 }, items.Select(item => item.EndMs));
    }

    // Export writes each queue source on its own line; importing that list gives them back, cue
    // tracks whole even where their Base64 holds characters that Uri refuses.
    [Fact]
    public void AnExportedListImportsTheSameSources() {
        var cues = new[] { "Fyrsta", "Annað lag" }.Select((name, i) => new CueItem { Source = "/Tónlist/album.flac", Name = name, StartMs = i * 200400 }.Encode()).ToArray();
        Assert.All(cues, cue => Assert.True(cue.IndexOfAny(new[] { '+', '=' }) > 0, cue));
        var sources = cues.Concat(new[] { "http://radio.example/live", Path.Combine(folder, "song.mp3") }).ToArray();
        var list = Path.Combine(folder, "export.m3u8");
        File.WriteAllLines(list, new[] { "#EXTM3U" }.Concat(sources), System.Text.Encoding.UTF8);
        var imported = MediaSources.ExpandLocal(list);
        Assert.Equal(sources, imported);
        Assert.Equal(new[] { "Fyrsta", "Annað lag" }, imported.Take(2).Select(entry => { CueItem item; Assert.True(CueItem.TryDecode(entry, out item)); return item.Name; }));
    }

    [Fact]
    public void AnHlsListAndAPlainFileStayOneItem() {
        var hls = Write("adaptive.m3u8", "#EXTM3U\n#EXT-X-STREAM-INF:BANDWIDTH=128000\nlow/index.m3u8\n");
        Assert.Equal(new[] { hls }, MediaSources.ExpandLocal(hls));
        Assert.Equal(new[] { "song.mp3" }, MediaSources.ExpandLocal("song.mp3"));
    }

    // Stream dialog: a remote list is downloaded and its entries become addresses on its server.
    [Fact]
    public void OpeningARemotePlaylistQueuesItsStreams() {
        using (var server = new Serve(new Dictionary<string, string> { { "/radio/list.m3u", "#EXTM3U\nlive.mp3\nhttp://other.example/stream\n" } })) {
            var address = server.Root + "radio/list.m3u";
            Assert.True(MediaSources.IsRemote(address) && MediaSources.IsPlaylist(address));
            Assert.Equal(new[] { server.Root + "radio/live.mp3", "http://other.example/stream" }, MediaSources.ExpandRemote(address));
        }
    }

    [Fact]
    public void APlainStreamIsQueuedAsItIsWithoutADownload() {
        using (var server = new Serve(new Dictionary<string, string>())) {
            Assert.Equal(new[] { server.Root + "live" }, MediaSources.ExpandRemote(server.Root + "live"));
            Assert.Empty(server.Asked);
        }
    }

    [Fact]
    public void ARemoteListMayNotPointAtLocalFiles() {
        using (var server = new Serve(new Dictionary<string, string> { { "/list.pls", "[playlist]\nFile1=file:///etc/passwd\n" }, { "/album.cue", "FILE \"file:///etc/passwd\" WAVE\nTRACK 01 AUDIO\nINDEX 01 00:00:00\n" } })) {
            Assert.Throws<FormatException>(() => MediaSources.ExpandRemote(server.Root + "list.pls"));
            Assert.Throws<FormatException>(() => MediaSources.ExpandRemote(server.Root + "album.cue"));
        }
    }

    [Fact]
    public void ARemoteListOverOneMebibyteIsRefused() {
        using (var server = new Serve(new Dictionary<string, string> { { "/big.m3u", new string('#', 1_048_577) } }))
            Assert.Throws<InvalidDataException>(() => MediaSources.ExpandRemote(server.Root + "big.m3u"));
    }

    [Fact]
    public void OnlyAddressesWithAHostOfTheDialogsSchemesAreStreams() {
        foreach (var stream in new[] { "http://radio.example/live", "https://radio.example/a.m3u8", "rtsp://cam.example/1", "rtmp://tv.example/app", "udp://@239.0.0.1:1234", "mms://old.example/x" })
            Assert.True(MediaSources.IsRemote(stream), stream);
        foreach (var other in new[] { "file:///etc/passwd", "ftp://host/x.mp3", "rtp://@:5004", "/home/a.mp3", "radio.example/live" }) {
            Assert.False(MediaSources.IsRemote(other), other);
            Assert.Throws<FormatException>(() => MediaSources.ValidateStream(other));
        }
        Assert.False(MediaSources.IsPlaylist("a|b"));
        Assert.True(MediaSources.IsPlaylist("http://radio.example/list.PLS?session=1"));
    }
}
