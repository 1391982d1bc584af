/*
 * Loads a local media file's tag fields, cover art and technical details into a TagDocument
 * through TagLib, and writes edits back through a checked copy. Read builds the document. Prepare
 * first checks the file's length and write time against that document, then parses only the fields
 * whose text changed and applies them to a temporary copy in the same folder. It then saves the
 * copy, reopens it and checks each value and the cover. Commit compares the original's SHA-256
 * with the hash taken when the copy was made, then swaps the copy in with File.Replace, keeping a
 * backup; Prepare must run first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Media.Imaging;
using TagLib;

public static class MediaTags {
  /// <summary>
  /// Each Key must name a public property of TagLib's Tag, because Value, Parse and Prepare look it
  /// up by reflection and an unknown key makes GetProperty return null and the call throw. The
  /// third argument is true for the first sixteen entries only.
  /// </summary>
  public static readonly TagField[] Fields = new []{
    new TagField("Title", "Heiti lags", true), new TagField("Performers", "Flytjandi", true),
    new TagField("Album", "Plata", true), new TagField("AlbumArtists", "Flytjandi plötu", true),
    new TagField("Year", "Ár", true), new TagField("Genres", "Tegund", true),
    new TagField("Track", "Laganúmer", true), new TagField("TrackCount", "Fjöldi laga", true),
    new TagField("Disc", "Disknúmer", true), new TagField("DiscCount", "Fjöldi diska", true),
    new TagField("Composers", "Lagahöfundur", true), new TagField("Publisher", "Útgefandi", true),
    new TagField("Copyright", "Höfundarréttur", true), new TagField("BeatsPerMinute", "Slög á mínútu (BPM)", true),
    new TagField("Comment", "Athugasemdir", true), new TagField("Lyrics", "Lagatexti", true),
    new TagField("Subtitle","Undirtitill"), new TagField("Description", "Lýsing"), new TagField("Grouping", "Flokkun"),
    new TagField("Conductor","Hljómsveitarstjóri"), new TagField("InitialKey", "Tóntegund"),
    new TagField("RemixedBy","Endurhljóðblöndun"), new TagField("ISRC", "ISRC-auðkenni"),
    new TagField("TitleSort","Röðunarheiti lags"), new TagField("PerformersSort", "Röðunarheiti flytjanda"),
    new TagField("AlbumSort","Röðunarheiti plötu"), new TagField("AlbumArtistsSort", "Röðunarheiti plötuflytjanda"),
    new TagField("ComposersSort","Röðunarheiti höfundar"), new TagField("MusicBrainzArtistId", "Auðkenni flytjanda (MusicBrainz)"),
    new TagField("MusicBrainzTrackId","Auðkenni upptöku (MusicBrainz)"), new TagField("MusicBrainzReleaseId", "Auðkenni útgáfu (MusicBrainz)"),
    new TagField("MusicBrainzReleaseGroupId","Auðkenni útgáfuhóps (MusicBrainz)"), new TagField("MusicBrainzReleaseArtistId", "Auðkenni plötuflytjanda (MusicBrainz)"),
    new TagField("MusicBrainzReleaseCountry","Útgáfuland"), new TagField("MusicBrainzReleaseStatus", "Útgáfustaða"),
    new TagField("MusicBrainzReleaseType","Útgáfutegund"), new TagField("ReplayGainTrackGain", "Hljóðstyrksjöfnun lags (dB)"),
    new TagField("ReplayGainTrackPeak","Hljóðtoppur lags"), new TagField("ReplayGainAlbumGain", "Hljóðstyrksjöfnun plötu (dB)"),
    new TagField("ReplayGainAlbumPeak","Hljóðtoppur plötu")};
  /// <summary>
  /// Matched case-insensitively, so ".MP3" counts; Read refuses to open any other extension.
  /// </summary>
  private static readonly HashSet<string> Extensions = new HashSet<string>(
    ".mp3 .mp2 .flac .ogg .oga .opus .m4a .m4b .mp4 .m4v .wav .wave .aif .aiff .aifc .wma .asf .ape .wv .mpc .mpp .dsf .aac .aa .aax .avi .mkv .webm .ogv .wmv .mpeg .mpg".Split(' '),
    StringComparer.OrdinalIgnoreCase);

  /// <summary>
  /// Returns "" for cue items, for absolute non-file URIs such as http addresses, and for paths
  /// GetFullPath rejects. File URIs become their local path, and a relative path fails TryCreate,
  /// leaves uri null and is resolved against the current directory.
  /// </summary>
  public static string LocalPath(string source) {
    CueItem item;
    if (CueItem.TryDecode(source, out item)) return "";
    Uri uri;
    if (Uri.TryCreate(source, UriKind.Absolute, out uri) && !uri.IsFile) return "";
    try { return Path.GetFullPath(uri != null && uri.IsFile ? uri.LocalPath : source); }
    catch { return ""; }
  }

  /// <summary>
  /// Arrays are joined with "; ", which Parse splits on again. NaN or infinite doubles and a uint
  /// of 0 come back as "", so unset numbers show blank: Track 0 gives "", and Genres {"Rock","Pop"}
  /// gives "Rock; Pop".
  /// </summary>
  public static string Value(Tag tag, string key) {
    var value = typeof(Tag).GetProperty(key).GetValue(tag, null);
    if (value is string[]) return string.Join("; ", (string[])value);
    if (value is double) {
      var d = (double)value;
      return double.IsNaN(d) || double.IsInfinity(d) ? "" : d.ToString("R", CultureInfo.InvariantCulture);
    }
    if (value is uint) return (uint)value == 0 ? "" : value.ToString();
    return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
  }

  /// <summary>
  /// Inverse of Value: empty text becomes an empty array, 0 or NaN, which Value shows as "" again.
  /// "Rock;; Pop " gives {"Rock","Pop"}, NumberStyles.None rejects signs such as "-1" for uint
  /// fields, and "-6,5" parses as -6.5 because commas become points. Errors name the field's Label.
  /// </summary>
  static object Parse(TagField field, string text) {
    var type = typeof(Tag).GetProperty(field.Key).PropertyType;
    text = (text ?? "").Trim();
    if (type == typeof(string[])) {
      return text.Split(new []{';'}, StringSplitOptions.RemoveEmptyEntries)
        .Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
    }
    if (type == typeof(uint)) {
      uint n = 0;
      if (text.Length > 0 && !uint.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out n))
        throw new Exception(field.Label + ": sláðu inn heiltölu, 0 eða hærri.");
      if (field.Key == "Year" && n > 9999) throw new Exception("Ár má ekki vera stærra en 9999.");
      return n;
    }
    if (type == typeof(double)) {
      if (text.Length == 0) return double.NaN;
      double n;
      if (!double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out n) || double.IsNaN(n) || double.IsInfinity(n))
        throw new Exception(field.Label + ": ógild tala.");
      return n;
    }
    if (text.Length > 131072) throw new Exception(field.Label + ": textinn er of langur.");
    return text;
  }

  /// <summary>
  /// Never throws for a bad source: problems are stored in Error and the partly filled document is
  /// still returned.
  /// </summary>
  public static TagDocument Read(string source) {
    var doc = new TagDocument { Path = LocalPath(source) };
    if (doc.Path.Length == 0 || !Extensions.Contains(Path.GetExtension(doc.Path))) {
      doc.Error = "Þessi miðill er aðeins til skoðunar. Ekki er hægt að skrifa lagaupplýsingar í streymi, diska eða þetta skráarsnið.";
      return doc;
    }
    try {
      using (var file = TagLib.File.Create(doc.Path)) {
        foreach (var field in Fields) doc.Values[field.Key] = Value(file.Tag, field.Key);
        // A front cover is preferred, otherwise the first picture of any type; an embedded image
        // over the byte limit is skipped and the folder search below runs instead.
        var pictures = file.Tag.Pictures ?? new IPicture[0];
        var picture = pictures.FirstOrDefault(p => p != null && p.Type == PictureType.FrontCover)
          ?? pictures.FirstOrDefault();
        if (picture != null && picture.Data.Count <= 12582912) {
          doc.Cover = picture.Data.Data;
          doc.CoverOrigin = "Innfelld plötumynd";
        }
        var properties = file.Properties;
        doc.Technical = "Skrá: " + doc.Path + "\nStærð: " + new FileInfo(doc.Path).Length.ToString("N0") +
          " bæti\nLengd: " + properties.Duration + "\nHljóð: " + properties.AudioBitrate + " kb/s · " +
          properties.AudioSampleRate + " Hz · " + properties.AudioChannels + " rásir\nMynd: " +
          properties.VideoWidth + " × " + properties.VideoHeight + "\nSnið: " +
          string.Join(" · ", properties.Codecs.Where(c => c != null).Select(c => c.Description));
        // FileLength and ModifiedTicks are the snapshot Prepare compares against to detect changes
        // made after reading.
        var info = new FileInfo(doc.Path);
        doc.FileLength = info.Length;
        doc.ModifiedTicks = info.LastWriteTimeUtc.Ticks;
        doc.Duration = properties.Duration;
        doc.CanEdit = file.Writeable && !file.PossiblyCorrupt &&
          (System.IO.File.GetAttributes(doc.Path) & FileAttributes.ReadOnly) == 0;
        if (!doc.CanEdit) doc.Error = "Skráin er aðeins til lestrar eða sniðið styður ekki örugga vistun.";
      }
    } catch(Exception ex) { doc.Error = "Ekki tókst að lesa lagaupplýsingar: " + ex.Message; }

    // Runs only when no embedded cover was kept; the first candidate that ReadCover accepts wins,
    // and a failing one moves on to the next.
    if (doc.Cover == null) foreach (var external in CoverCandidates(doc.Path)) {
      try {
        doc.Cover = ReadCover(external);
        doc.CoverOrigin = Path.GetFileName(external);
        break;
      } catch {}
    }
    return doc;
  }

  /// <summary>
  /// Yields an image named like the media file first, then cover, folder, album and front, each in
  /// directory listing order. Only .jpg, .jpeg and .png files count, and only the first 2000 of
  /// them are considered.
  /// </summary>
  public static IEnumerable<string> CoverCandidates(string path) {
    if (string.IsNullOrEmpty(path)) yield break;
    var dir = Path.GetDirectoryName(path);
    if (!Directory.Exists(dir)) yield break;
    var stem = Path.GetFileNameWithoutExtension(path);
    string[] files;
    try {
      files = Directory.GetFiles(dir)
        .Where(p=>new[]{".jpg",".jpeg",".png"}.Contains(Path.GetExtension(p).ToLowerInvariant()))
        .Take(2000).ToArray();
    } catch { yield break; }
    foreach (var name in new[] { stem, "cover", "folder", "album", "front" })
      foreach (var file in files)
        if (Path.GetFileNameWithoutExtension(file).Equals(name, StringComparison.OrdinalIgnoreCase)) yield return file;
  }

  /// <summary>
  /// DecodeCover is called only to prove the bytes form an image; a decode failure surfaces as an
  /// exception, which Read's loop swallows.
  /// </summary>
  public static byte[] ReadCover(string path) {
    var info = new FileInfo(path);
    if (!info.Exists || info.Length > 12582912) throw new Exception("Veldu JPG eða PNG mynd sem er minni en 12 MB.");
    var bytes = System.IO.File.ReadAllBytes(path);
    DecodeCover(bytes);
    return bytes;
  }

  /// <summary>
  /// OnLoad makes decoding finish before the stream is disposed, and Freeze lets the image be used
  /// from other threads. DecodePixelWidth scales wide images down to 768 pixels while keeping the
  /// aspect ratio. Null, empty or oversized input returns null, which Prepare treats as unreadable.
  /// </summary>
  public static BitmapSource DecodeCover(byte[] bytes) {
    if (bytes == null || bytes.Length == 0 || bytes.Length > 12582912) return null;
    using (var stream = new MemoryStream(bytes)) {
      var image = new BitmapImage();
      image.BeginInit();
      image.CacheOption = BitmapCacheOption.OnLoad;
      image.DecodePixelWidth = 768;
      image.StreamSource = stream;
      image.EndInit(); image.Freeze();
      return image;
    }
  }

  /// <summary>
  /// Dash-separated hex of the digest, used only to compare files for equality.
  /// </summary>
  public static string Hash(string path) {
    using (var stream = System.IO.File.OpenRead(path))
    using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream));
  }

  /// <summary>
  /// Staleness and parse errors are thrown before any file is touched. Fields whose edited text
  /// equals the text read are left out, so unchanged values are never rewritten.
  /// </summary>
  public static TagWrite Prepare(TagDocument document, Dictionary<string,string> edits, bool coverChanged, byte[] cover) {
    if (!document.CanEdit) throw new Exception("Ekki er hægt að vista breytingar í þennan miðil.");
    var info = new FileInfo(document.Path);
    if (info.Length != document.FileLength || info.LastWriteTimeUtc.Ticks != document.ModifiedTicks)
      throw new IOException("Skránni var breytt síðan upplýsingaglugginn var opnaður. Lokaðu honum og opnaðu aftur.");
    var changes = new Dictionary<string, object>();
    foreach (var field in Fields) {
      string text;
      if (edits.TryGetValue(field.Key, out text) && text != document.Values[field.Key])
        changes[field.Key] = Parse(field, text);
    }
    // The temporary file sits in the same folder as the target because File.Replace needs both on
    // one volume; the GUID keeps its name unique.
    var write = new TagWrite { Path = document.Path,
      Temporary = Path.Combine(Path.GetDirectoryName(document.Path), ".alroza-" + Guid.NewGuid().ToString("N") + Path.GetExtension(document.Path)) };
    try {
      // Copy refuses to overwrite an existing file, and OriginalHash records the original's
      // content as it was at this moment.
      System.IO.File.Copy(write.Path, write.Temporary, false);
      write.OriginalHash = Hash(write.Temporary);
      using (var file = TagLib.File.Create(write.Temporary)) {
        foreach (var change in changes)
          typeof(Tag).GetProperty(change.Key).SetValue(file.Tag, change.Value, null);
        if (coverChanged) {
          // Drops every front cover but keeps other pictures; a new cover is inserted first, and a
          // null cover means the front cover is removed.
          var others = (file.Tag.Pictures ?? new IPicture[0]).Where(p => p != null && p.Type != PictureType.FrontCover).ToList();
          if (cover != null) {
            if (DecodeCover(cover) == null) throw new Exception("Ekki tókst að lesa umslagið.");
            var picture = new Picture(new ByteVector(cover)) { Type = PictureType.FrontCover, Description = "Plötuumslag" };
            others.Insert(0, picture);
          }
          file.Tag.Pictures = others.ToArray();
        }
        file.Save();
      }
      // Reopening after Save shows whether the format really stored each value. The expected text
      // is built the way Value formats it, so setting Track to 0 must read back as "".
      using (var check = TagLib.File.Create(write.Temporary)) {
        foreach(var change in changes) {
          string expected = change.Value is string[] ? string.Join("; ",(string[])change.Value) :
            change.Value is double && double.IsNaN((double)change.Value) ? "" :
            change.Value is uint && (uint)change.Value == 0 ? "" :
            Convert.ToString(change.Value, CultureInfo.InvariantCulture);
          if (Value(check.Tag, change.Key) != expected)
            throw new Exception("Skráarsniðið varðveitti ekki reitinn „" + Fields.First(f=>f.Key==change.Key).Label + "“. Upprunaskráin er óbreytt.");
        }
        if (coverChanged) {
          var picture = (check.Tag.Pictures ?? new IPicture[0]).FirstOrDefault(p => p != null && p.Type == PictureType.FrontCover);
          // A removal passes only if no front cover remains; a replacement passes only if the
          // stored bytes equal the given cover exactly.
          if (cover == null ? picture != null : picture == null || !picture.Data.Data.SequenceEqual(cover))
            throw new Exception("Þetta skráarsnið varðveitti ekki breytinguna á umslaginu. Upprunaskráin er óbreytt.");
        }
      }
      return write;
    } catch { write.Dispose(); throw; }
  }

  /// <summary>
  /// The hash check catches content changes made after Prepare. The backup name adds a local
  /// timestamp and six hex characters so repeated saves don't clash.
  /// </summary>
  public static string Commit(TagWrite write) {
    if (Hash(write.Path) != write.OriginalHash)
      throw new IOException("Skránni var breytt eftir að hún var lesin. Opnaðu upplýsingarnar aftur áður en þú vistar.");
    write.Backup = write.Path + ".alroza-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0,6) + ".bak";
    System.IO.File.Replace(write.Temporary, write.Path, write.Backup);
    // Replace has moved the temporary file onto Path, so nothing exists at the old temporary path
    // any more.
    write.Temporary = null;
    return write.Backup;
  }

}
