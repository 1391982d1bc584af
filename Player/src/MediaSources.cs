using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Media.Imaging;

/// <summary>
/// Turns what the user opens into queue entries: playlists are read into their items, everything
/// else is one item.
/// </summary>
public static class MediaSources {
    static readonly string[] Playlists = MediaCatalog.PlaylistFilter.Split('|')[1].Split(';').Select(pattern => pattern.TrimStart('*')).ToArray();
    static readonly string[] Schemes = { "http", "https", "rtsp", "rtmp", "rtp", "udp", "mms" };

    // Taken by hand, because Path.GetExtension throws on characters such as | that a typed address
    // may hold; the query and fragment of an address are left out.
    static string Extension(string path) {
        Uri uri;
        if (path.Contains("://") && Uri.TryCreate(path, UriKind.Absolute, out uri)) path = uri.AbsolutePath;
        int dot = path.LastIndexOf('.');
        return dot > Math.Max(path.LastIndexOf('/'), path.LastIndexOf('\\')) ? path.Substring(dot).ToLowerInvariant() : "";
    }

    public static bool IsPlaylist(string path) { return Playlists.Contains(Extension(path)); }

    public static bool IsRemote(string value) {
        Uri uri;
        return Uri.TryCreate(value, UriKind.Absolute, out uri) && Schemes.Contains(uri.Scheme) && uri.Host.Length > 0;
    }

    public static void ValidateStream(string source) {
        if (!IsRemote(source)) throw new FormatException("Slóðin er ekki gilt netstreymi.");
    }

    /// <summary>
    /// A playlist address is left to the engine, which reads it itself while playing.
    /// </summary>
    public static string[] ExpandLocal(string path) {
        if (!IsPlaylist(path) || IsRemote(path)) return new[] { path };
        return Parse(File.ReadAllText(path), Path.GetFullPath(path), Extension(path), false);
    }

    /// <summary>
    /// The download is capped at 1 MiB and 8 s, so a stream posing as a playlist cannot hang the
    /// dialog or fill memory.
    /// </summary>
    public static string[] ExpandRemote(string value) {
        if (!IsRemote(value)) return ExpandLocal(value);
        if (!IsPlaylist(value)) return new[] { value };
        Uri origin;
        var text = Encoding.UTF8.GetString(Download(new Uri(value), 1_048_576, out origin));
        return Parse(text, origin.AbsoluteUri, Extension(value), true);
    }

    internal static byte[] Download(Uri uri, int limit, out Uri origin) {
        var request = (HttpWebRequest)WebRequest.Create(uri);
        request.Timeout = 8_000;
        request.ReadWriteTimeout = 8_000;
        request.UserAgent = "AlrozaSpilarinn/0.9.4";
        using (var response = (HttpWebResponse)request.GetResponse())
        using (var input = response.GetResponseStream())
        using (var output = new MemoryStream()) {
            var buffer = new byte[8_192]; int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                if (output.Length + read > limit) throw new InvalidDataException("Skráin á netinu er of stór.");
                output.Write(buffer, 0, read);
            }
            // Entries are resolved against the address that answered, after any redirect.
            origin = response.ResponseUri;
            return output.ToArray();
        }
    }

    static string[] Parse(string text, string origin, string extension, bool remote) {
        if (extension == ".cue") return CueSheet.Parse(text, origin);
        // An HLS playlist is one adaptive stream, which the engine plays as a whole.
        if (text.Contains("#EXT-X-")) return new[] { origin };
        string[] entries; bool uris = false;
        if (extension == ".pls") entries = Matches(text, @"(?mi)^\s*File\d+\s*=\s*(.+?)\s*$");
        else if (extension == ".xspf" || extension == ".vlc") { entries = Matches(text, @"(?is)<location>\s*(.*?)\s*</location>"); uris = true; }
        else if (extension == ".asx") entries = Matches(text, @"(?is)<ref\s[^>]*?href\s*=\s*[""']([^""']+)[""']");
        else if (extension == ".wpl") entries = Matches(text, @"(?is)<media\s[^>]*?src\s*=\s*[""']([^""']+)[""']");
        else entries = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(line => line.Trim()).Where(line => line.Length > 0 && !line.StartsWith("#")).ToArray();
        return entries.Select(entry => Resolve(entry, origin, uris, remote)).ToArray();
    }

    static string[] Matches(string text, string pattern) {
        return Regex.Matches(text, pattern).Cast<Match>().Select(match => WebUtility.HtmlDecode(match.Groups[1].Value)).ToArray();
    }

    static string Resolve(string entry, string origin, bool uri, bool remote) {
        if (remote) {
            // A list from the network may only point at other network streams, never at files on
            // this machine.
            var target = new Uri(new Uri(origin), entry);
            if (!IsRemote(target.AbsoluteUri)) throw new FormatException("Netlisti má aðeins vísa á netstreymi.");
            return target.AbsoluteUri;
        }
        Uri address;
        // An address stays as it stands: cue entries (skagacue://…) hold Base64 that Uri may refuse.
        if (entry.Contains("://")) return Uri.TryCreate(entry, UriKind.Absolute, out address) && address.IsFile ? address.LocalPath : entry;
        // XSPF locations are URIs, so a relative one is escaped; the other formats hold plain paths.
        if (uri) entry = Uri.UnescapeDataString(entry);
        return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(origin), entry));
    }
}

public static class StreamMetadataClient {
    /// <summary>
    /// Artwork comes only over HTTP(S); a path names a folder relative to the address, e.g.
    /// "cover" on http://host/radio/logo.png gives http://host/radio/cover/.
    /// </summary>
    public static string Artwork(string address, string path = "") {
        Uri uri;
        if (!Uri.TryCreate(address, UriKind.Absolute, out uri) || (uri.Scheme != "http" && uri.Scheme != "https")) throw new FormatException("Myndslóð þarf að vera HTTP(S).");
        return path.Length == 0 ? uri.AbsoluteUri : new Uri(uri, path + "/").AbsoluteUri;
    }
}

public static class StreamArtwork {
    /// <summary>
    /// art is what libVLC reports as ArtworkURL: a file:// URI, a path or an HTTP(S) address. The
    /// image is returned frozen, so callers may use it from any thread; null when none loads.
    /// </summary>
    public static BitmapSource Load(string art) {
        try {
            Uri uri, origin;
            if (Uri.TryCreate(art, UriKind.Absolute, out uri) && (uri.Scheme == "http" || uri.Scheme == "https"))
                return MediaTags.DecodeCover(MediaSources.Download(uri, 12582912, out origin));
            return MediaTags.DecodeCover(MediaTags.ReadCover(uri != null && uri.IsFile ? uri.LocalPath : art));
        } catch (Exception) { return null; }
    }
}
