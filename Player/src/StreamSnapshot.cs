using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>
/// What is known of the playing item: libVLC 3's meta slots (libvlc_meta_t, filled by index by
/// VLC.Metadata), extra labelled facts such as icy headers and station facts, and track lines.
/// </summary>
public class StreamSnapshot {
    static readonly string[] Labels = { "Heiti", "Flytjandi", "Tegund", "Höfundarréttur", "Plata", "Laganúmer", "Lýsing", "Einkunn", "Dagsetning", "Stilling", "Vefslóð", "Tungumál", "Í spilun", "Útgefandi", "Kóðað af", "Slóð myndar", "Auðkenni lags", "Fjöldi laga", "Leikstjóri", "Þáttaröð", "Þáttur", "Heiti þáttar", "Leikarar", "Flytjandi plötu", "Disknúmer", "Fjöldi diska" };
    public string[] Values = new string[Labels.Length];
    public Dictionary<string, string> Headers = new Dictionary<string, string>();
    public string Technical = "";

    public string At(int index) { return index >= 0 && index < Values.Length && Values[index] != null ? Values[index] : ""; }

    /// <summary>
    /// A stream's now-playing text wins; otherwise the title, led by its artist when there is one.
    /// </summary>
    public string Heading(string fallback) {
        if (At(12).Length > 0) return At(12);
        if (At(0).Length == 0) return fallback;
        return At(1).Length > 0 ? At(1) + " - " + At(0) : At(0);
    }

    /// <summary>
    /// The facts the heading leaves out: the station or title beside now-playing text, then album,
    /// genre and date.
    /// </summary>
    public string Summary() {
        var parts = new List<string> { At(12).Length > 0 ? At(0) : "", At(4), At(2), At(8) };
        return string.Join(" · ", parts.Where(part => part.Length > 0).Distinct());
    }

    public string Details(string source) {
        var text = new StringBuilder("Uppruni: " + SafeSource(source));
        for (int i = 0; i < Values.Length; i++) if (At(i).Length > 0) text.Append("\n" + Labels[i] + ": " + At(i));
        foreach (var header in Headers) if (!string.IsNullOrEmpty(header.Value)) text.Append("\n" + header.Key + ": " + header.Value);
        if (!string.IsNullOrEmpty(Technical)) text.Append("\n\n" + Technical);
        return text.ToString();
    }

    /// <summary>
    /// User names, passwords, queries and fragments can carry credentials or tokens, so a URL is
    /// shown without them; a cue entry is shown as the file it points into.
    /// </summary>
    public static string SafeSource(string source) {
        CueItem cue;
        if (CueItem.TryDecode(source, out cue)) source = cue.Source;
        Uri uri;
        if (source.Contains("://") && Uri.TryCreate(source, UriKind.Absolute, out uri) && !uri.IsFile)
            return uri.GetComponents(UriComponents.SchemeAndServer | UriComponents.Path, UriFormat.UriEscaped);
        return source;
    }
}
