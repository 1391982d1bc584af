using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;

[DataContract]
public class CueItem
{
    [DataMember] public string Source;
    [DataMember] public string Name;
    [DataMember] public long StartMs;
    /// <summary>
    /// -1 means play to the end of the source; Parse sets a value only when the next item shares
    /// the source.
    /// </summary>
    [DataMember] public long EndMs = -1;

    public string Encode()
    {
        using (var stream = new MemoryStream())
        {
            new DataContractJsonSerializer(typeof(CueItem)).WriteObject(stream, this);
            return "skagacue://" + Convert.ToBase64String(stream.ToArray());
        }
    }

    public static bool TryDecode(string source, out CueItem item)
    {
        item = null;
        // The length is capped before decoding; 11 is the prefix length skipped below.
        if (!source.StartsWith("skagacue://", StringComparison.Ordinal) || source.Length > 65_536) return false;
        try
        {
            using (var stream = new MemoryStream(Convert.FromBase64String(source.Substring(11))))
                item = (CueItem)new DataContractJsonSerializer(typeof(CueItem)).ReadObject(stream);
            // Rejects an item whose source is itself a cue entry, and requires EndMs, when set, to
            // lie after StartMs.
            return item != null && !string.IsNullOrWhiteSpace(item.Source) && !item.Source.StartsWith("skagacue:")
                && item.StartMs >= 0 && (item.EndMs < 0 || item.EndMs > item.StartMs);
        }
        catch { return false; }
    }
}

public static class CueSheet
{
    /// <summary>
    /// Trims whitespace and removes one pair of enclosing double quotes; a lone quote character is
    /// left as it is.
    /// </summary>
    static string Value(string text)
    {
        text = text.Trim();
        if (text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"') return text.Substring(1, text.Length - 2);
        return text;
    }

    public static string[] Parse(string text, string origin)
    {
        var items = new List<CueItem>();
        string source = "", albumPerformer = "", performer = "", title = "";
        int track = 0;
        bool audio = false;
        // Relative FILE names resolve as URLs against origin when origin is an absolute non-file
        // URI, and otherwise as paths beside the cue file.
        Uri baseUri; var remote = Uri.TryCreate(origin, UriKind.Absolute, out baseUri) && !baseUri.IsFile;
        foreach (var line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var value = line.Trim();
            // FILE takes either a quoted name or a single token, followed by a file-type token
            // that is matched but not used.
            var file = Regex.Match(value, "^FILE\\s+(?:\"([^\"]+)\"|(\\S+))\\s+\\S+", RegexOptions.IgnoreCase);
            if (file.Success)
            {
                var name = file.Groups[1].Success ? file.Groups[1].Value : file.Groups[2].Value;
                if (remote)
                {
                    var target = new Uri(baseUri, name);
                    // An absolute name can resolve to another scheme even against a remote base,
                    // so the scheme is checked after resolving.
                    if (target.Scheme != "http" && target.Scheme != "https") throw new FormatException("CUE netlisti þarf HTTP(S) miðlaslóðir.");
                    source = target.AbsoluteUri;
                }
                else source = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(origin)), name));
            }
            else if ((file = Regex.Match(value, "^TRACK\\s+(\\d+)\\s+(\\S+)", RegexOptions.IgnoreCase)).Success)
            {
                track = int.Parse(file.Groups[1].Value); audio = file.Groups[2].Value.Equals("AUDIO", StringComparison.OrdinalIgnoreCase);
                // Each TRACK clears the title and starts from the album performer, so a PERFORMER
                // before any TRACK becomes the default for every track.
                title = ""; performer = albumPerformer;
            }
            else if (value.StartsWith("PERFORMER ", StringComparison.OrdinalIgnoreCase))
            {
                if (track == 0) albumPerformer = Value(value.Substring(10)); else performer = Value(value.Substring(10));
            }
            else if (value.StartsWith("TITLE ", StringComparison.OrdinalIgnoreCase))
            {
                if (track > 0) title = Value(value.Substring(6));
            }
            else if ((file = Regex.Match(value, "^INDEX\\s+01\\s+(\\d+):(\\d{2}):(\\d{2})", RegexOptions.IgnoreCase)).Success && audio)
            {
                if (source.Length == 0) throw new FormatException("CUE vantar FILE-línu.");
                var minutes = int.Parse(file.Groups[1].Value); var seconds = int.Parse(file.Groups[2].Value); var frames = int.Parse(file.Groups[3].Value);
                if (seconds >= 60 || frames >= 75) throw new FormatException("Ógild CUE tímaskráning.");
                var trackTitle = title.Length > 0 ? title : "Lag " + track;
                items.Add(new CueItem {
                    Source = source,
                    Name = performer.Length > 0 ? performer + " - " + trackTitle : trackTitle,
                    StartMs = minutes * 60_000L + seconds * 1_000L + frames * 1_000L / 75L
                });
            }
        }
        if (items.Count == 0) throw new FormatException("Engin hljóðlög með INDEX 01 fundust í CUE-listanum.");
        if (items.Count > 10_000) throw new FormatException("CUE-listinn er of stór.");
        // Start times within one source must rise strictly. An item followed by an item on another
        // source keeps EndMs at -1.
        for (int i = 0; i < items.Count - 1; i++) if (items[i].Source == items[i + 1].Source)
        {
            if (items[i + 1].StartMs <= items[i].StartMs) throw new FormatException("CUE-tímar eru ekki í réttri röð.");
            items[i].EndMs = items[i + 1].StartMs;
        }
        return items.Select(x => x.Encode()).ToArray();
    }
}
