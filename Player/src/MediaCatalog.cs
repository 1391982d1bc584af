/*
 * Static extension lists and helpers for dialog filters, disc sources and the sound font path.
 * Pattern turns an extension set into a sorted, semicolon-separated wildcard list. DiscUri builds
 * disc-scheme sources and IsDisc recognises them. SoundFont reads a stored path from a text file
 * under local application data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public static class MediaCatalog
{
    public const string PlaylistFilter = "Lagalistar|*.m3u;*.m3u8;*.pls;*.xspf;*.vlc;*.cue;*.asx;*.wpl";

    /// <summary>
    /// Entries include the leading dot and use the default ordinal comparer, so lookups are
    /// case-sensitive and need lowercase extensions.
    /// </summary>
    public static readonly HashSet<string> Video = new HashSet<string>(
        ".mp4 .avi .mkv .mov .qt .flv .wmv .asf .3gp .3g2 .3gpp .webm .vob .ogv .mpeg .mpg .mpeg1 .mpeg2 .mpeg4 .mpg2 .mpg4 .m1v .m2v .m4v .mpv .mp2v .avchd .hdmov .m2ts .mts .ts .trp .f4v .bik .divx .xvid .mxf .m2t .ogm .ogx .rm .rmvb .dv .mjpg .mjpeg .h264 .h265 .hevc .gxf .nsv .nuv .tod .vro .rec .iso .ifo .mpls".Split(' '));

    public static readonly HashSet<string> Audio = new HashSet<string>(
        ".mp3 .aac .adt .adts .flac .ogg .oga .wav .wave .wma .alac .m4a .m4b .aiff .aif .aifc .opus .ac3 .a52 .dts .amr .mid .midi .rmi .mod .s3m .xm .it .669 .mtm .stm .ult .far .amf .okt .med .mka .caf .au .snd .ape .wv .mp1 .mp2 .mpa .mpc .tta .spx .voc .ra .aob .cda".Split(' '));

    public static readonly HashSet<string> Subtitles = new HashSet<string>(
        ".srt .sub .idx .ass .ssa .smi .sami .vtt .webvtt .ttml .dfxp .xml .txt .mpl .mpsub .pjs .psb .rt .scc .usf".Split(' '));

    public static string Pattern(IEnumerable<string> values)
    {
        // Example: {".mp3", ".aac"} gives "*.aac;*.mp3".
        return string.Join(";", values.OrderBy(x => x).Select(x => "*" + x));
    }

    public static string DiscUri(string kind, string path)
    {
        if (!new[] { "dvd", "bluray", "vcd", "cdda" }.Contains(kind)) throw new ArgumentException("Ógild diskategund.");
        return kind + new Uri(Path.GetFullPath(path)).AbsoluteUri.Substring(4);
    }

    public static bool IsDisc(string source)
    {
        // dvdsimple is recognised here even though DiscUri never produces it.
        string[] disc = { "dvd://", "dvdsimple://", "bluray://", "vcd://", "cdda://" };
        return disc.Any(p => source.StartsWith(p, StringComparison.OrdinalIgnoreCase));
    }

    public static string SoundFontFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Alroza Spilarinn", "UserData", "soundfont-path.txt");
    /// <summary>
    /// Returns an empty string when the settings file is missing or unreadable, or names a file
    /// that no longer exists.
    /// </summary>
    public static string SoundFont()
    {
        try
        {
            if (File.Exists(SoundFontFile))
            {
                var path = File.ReadAllText(SoundFontFile).Trim();
                if (File.Exists(path)) return path;
            }
        }
        catch { }
        return "";
    }
}
