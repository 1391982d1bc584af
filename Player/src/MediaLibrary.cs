using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

[DataContract]
public class LibraryEntry {
    [DataMember] public string Source;
    [DataMember] public string Title;
    [DataMember] public string Artist;
    [DataMember] public string Album;
    /// <summary>
    /// Where playback resumes, in ms.
    /// </summary>
    [DataMember] public long Position;

    /// <summary>
    /// The line the library list shows and the search matches.
    /// </summary>
    public override string ToString() {
        var parts = new[] { string.IsNullOrWhiteSpace(Title) ? Source : Title, Artist, Album };
        return string.Join(" · ", parts.Where(part => !string.IsNullOrWhiteSpace(part)));
    }
}

/// <summary>
/// library.json beside the session: a JSON list of entries.
/// </summary>
public static class MediaLibrary {
    public static List<LibraryEntry> Read(string path) {
        if (!File.Exists(path)) return new List<LibraryEntry>();
        using (var input = File.OpenRead(path))
            return (List<LibraryEntry>)new DataContractJsonSerializer(typeof(List<LibraryEntry>)).ReadObject(input) ?? new List<LibraryEntry>();
    }

    public static void Write(string path, List<LibraryEntry> entries) {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var temporaryPath = path + ".tmp";
        // As Save does: a crash while writing leaves the previous library whole.
        using (var output = File.Create(temporaryPath)) new DataContractJsonSerializer(typeof(List<LibraryEntry>)).WriteObject(output, entries);
        if (File.Exists(path)) File.Replace(temporaryPath, path, null); else File.Move(temporaryPath, path);
    }
}
