/*
 * Track wraps a source string (a file path, a URL, or an encoded CUE entry) and derives its
 * display name, detail, kind and glyph from it, raising PropertyChanged for progress and metadata
 * changes. Session and StartupSettings are data-contract shapes for serialization, and
 * MediaTrackChoice pairs an engine track id with a display name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.Serialization;

class Track : INotifyPropertyChanged {
    public event PropertyChangedEventHandler PropertyChanged;
    public double Progress { get { return progress; } set { progress = value; Changed("Progress"); } }
    double progress;
    public string ProgressText { get { return progressText; } set { progressText = value; Changed("ProgressText"); } }
    string progressText = "0:00 / —";
    void Changed(string name) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(name)); }
    public string Source { get; set; }

    string displayName, displayDetail;
    /// <summary>
    /// Each property notifies only when its value actually differs, so repeating identical metadata
    /// raises nothing.
    /// </summary>
    public void SetMetadata(string name, string detail) {
        if (displayName != name) { displayName = name; Changed("Name"); }
        if (displayDetail != detail) { displayDetail = detail; Changed("Detail"); }
    }
    public string Name {
        get {
            CueItem entry;
            // Precedence runs CUE entry name, then the metadata name, then a URL shown whole, else
            // the file name without extension, so "C:\Music\a.mp3" gives "a".
            if (CueItem.TryDecode(Source, out entry)) return entry.Name;
            if (!string.IsNullOrWhiteSpace(displayName)) return displayName;
            return Source.Contains("://") ? Source : Path.GetFileNameWithoutExtension(Source);
        }
    }
    public string Detail {
        get {
            CueItem entry;
            if (CueItem.TryDecode(Source, out entry)) return "CUE · " + Path.GetFileName(entry.Source);
            if (!string.IsNullOrWhiteSpace(displayDetail)) return displayDetail;
            if (Source.Contains("://")) return "Netstreymi";
            // For "C:\Music\Album\song.flac" this yields "Album  ·  FLAC": the parent folder name
            // plus the extension, without its dot and upper-cased.
            return Path.GetFileName(Path.GetDirectoryName(Source)) + "  ·  " + Path.GetExtension(Source).TrimStart('.').ToUpperInvariant();
        }
    }
    public string Kind {
        get {
            CueItem entry;
            if (CueItem.TryDecode(Source, out entry)) return "HLJÓÐ";
            if (MediaCatalog.IsDisc(Source)) return "DISKUR";
            if (Source.Contains("://")) return "STREYMI";
            // The extension is lowercased before lookup in App's image and video collections;
            // anything unmatched counts as audio.
            string extension = Path.GetExtension(Source).ToLowerInvariant();
            if (App.Images.Contains(extension)) {
                return "MYND";
            }
            return App.Video.Contains(extension) ? "MYNDSKEIÐ" : "HLJÓÐ";
        }
    }
    /// <summary>
    /// This compares against Kind's video label, so changing that string in Kind must change it
    /// here too.
    /// </summary>
    public string Glyph { get { return Kind == "MYNDSKEIÐ" ? "▷" : "♫"; } }
}

[DataContract]
class Session {
    /// <summary>
    /// Only queue and volume take explicit lowercase names; the other members serialize under their
    /// field names.
    /// </summary>
    [DataMember(Name="queue")] public string[] Queue;
    [DataMember] public long Position;
    [DataMember] public bool WasPlaying;
    [DataMember] public bool HadMedia;
    [DataMember(Name = "volume")] public int? Volume = 75;
    [DataMember] public int Current = -1;
}

/// <summary>
/// settings.json beside the session. The player opens empty unless the user chose to resume.
/// </summary>
[DataContract]
class StartupSettings {
    [DataMember] public bool ResumeLastPlayback;
}

/// <summary>
/// An audio or subtitle track offered by the engine; the track combo boxes show its name.
/// </summary>
class MediaTrackChoice {
    public int Id;
    public string Name;
    public override string ToString() { return Name; }
}
