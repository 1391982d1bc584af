using System;
using System.IO;
using System.Text;
using Xunit;

/// <summary>
/// MediaTags.Prepare cannot run here: it calls DecodeCover, whose BitmapSource is WPF, which Mono
/// lacks, so Mono refuses to compile the whole method. These tests cover Read and Commit, the
/// steps before and after it.
/// </summary>
public class TagTests : IDisposable {
    readonly string folder = Path.Combine(Path.GetTempPath(), "alroza-tags-" + Guid.NewGuid().ToString("N"));
    readonly string song;

    public TagTests() {
        Directory.CreateDirectory(folder);
        song = Path.Combine(folder, "lag.wav");
        // One second of 16-bit mono silence at 8000 Hz.
        using (var writer = new BinaryWriter(File.Create(song))) {
            writer.Write(Encoding.ASCII.GetBytes("RIFF")); writer.Write(16000 + 36); writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(8000); writer.Write(16000); writer.Write((short)2); writer.Write((short)16);
            writer.Write(Encoding.ASCII.GetBytes("data")); writer.Write(16000); writer.Write(new byte[16000]);
        }
        using (var file = TagLib.File.Create(song)) { file.Tag.Title = "Vorlag"; file.Tag.Performers = new[] { "Anna", "Bjarni" }; file.Tag.Year = 2024; file.Save(); }
    }

    public void Dispose() { Directory.Delete(folder, true); }

    // What Prepare leaves behind: an edited copy beside the file and the hash of the original.
    TagWrite Edited(string title) {
        var write = new TagWrite { Path = song, Temporary = Path.Combine(folder, ".alroza-test.wav"), OriginalHash = MediaTags.Hash(song) };
        File.Copy(song, write.Temporary);
        using (var file = TagLib.File.Create(write.Temporary)) { file.Tag.Title = title; file.Save(); }
        return write;
    }

    // Media info editor: the tags are read for editing, and a prepared edit replaces the file with a
    // backup of the previous one beside it.
    [Fact]
    public void EditedTagsReplaceTheFileAndKeepABackup() {
        var document = MediaTags.Read(song);
        Assert.True(document.CanEdit, document.Error);
        Assert.Equal("Vorlag", document.Values["Title"]);
        Assert.Equal("Anna; Bjarni", document.Values["Performers"]);
        Assert.Equal("2024", document.Values["Year"]);
        Assert.Equal("", document.Values["Track"]);
        Assert.Equal(1, (int)Math.Round(document.Duration.TotalSeconds));
        var original = File.ReadAllBytes(song);
        using (var write = Edited("Sumarlag")) {
            var backup = MediaTags.Commit(write);
            Assert.Equal("Sumarlag", MediaTags.Read(song).Values["Title"]);
            Assert.Equal(original, File.ReadAllBytes(backup));
        }
    }

    [Fact]
    public void AFileChangedSinceItWasReadIsNotReplaced() {
        using (var write = Edited("Sumarlag")) {
            using (var file = TagLib.File.Create(song)) { file.Tag.Title = "Annað forrit"; file.Save(); }
            Assert.Throws<IOException>(() => MediaTags.Commit(write));
            Assert.Equal("Annað forrit", MediaTags.Read(song).Values["Title"]);
            Assert.True(File.Exists(write.Temporary));
        }
        // Disposing a refused write removes its copy.
        Assert.False(File.Exists(Path.Combine(folder, ".alroza-test.wav")));
    }

    [Fact]
    public void StreamsAndUnknownFormatsAreOnlyShown() {
        foreach (var source in new[] { "http://radio.example/live", Path.Combine(folder, "skjal.txt"), new CueItem { Source = song, Name = "Lag" }.Encode() }) {
            var document = MediaTags.Read(source);
            Assert.False(document.CanEdit);
            Assert.NotEmpty(document.Error);
        }
    }

    // The playlist's tag queue reads one file after another: a file that can't be read must come
    // back as a document with its error, not as an exception that ends the queue.
    [Fact]
    public void ACorruptFileGivesAnErrorNotAnException() {
        var broken = Path.Combine(folder, "skemmt.wav");
        File.WriteAllText(broken, "ekki hljóð");
        var document = MediaTags.Read(broken);
        Assert.False(document.CanEdit);
        Assert.StartsWith("Ekki tókst að lesa lagaupplýsingar", document.Error);
    }
}
