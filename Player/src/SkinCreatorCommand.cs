/*
 * Loads, checks, saves and builds colour skins for the player, which are stored as zip packages.
 * Read opens a package and keeps only known file names. It then either parses the package's
 * skin.json through Parse or, for a classic image-based skin, derives colours in Classic; both
 * paths end in Validate, which throws InvalidDataException on any bad value. Write validates again
 * and writes skin.json plus the allowed assets through a temporary file. Image is the shared
 * picture decoder and checks size limits before doing a full decode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO.Compression;
using Microsoft.Win32;

public partial class SkinDefinition {
    [DataMember(IsRequired=false)] public string description="Lágstemmt ljóst skag-innblásið útlit.";
    [DataMember(IsRequired=false)] public bool osdOwnWindow=false, titleCentered=false;
    [DataMember(IsRequired=false)] public string tabPlacement="top";
    /// <summary>
    /// Default four-number arrays, one per named region. Validate checks only the layout array, not
    /// these fields.
    /// </summary>
    [DataMember(IsRequired=false)] public double[] sidebar={0,0,.25,1}, nowPlaying={.25,.35,.75,.65}, topPanel={.25,0,.5,.35}, controls={.75,.35,.25,.3}, right={.75,0,.25,.35}, percentile={.75,.65,.25,.35};
    /// <summary>
    /// Never returns null, and its keys ignore case. DataContractJsonSerializer does not run field
    /// initializers, so a deserialized object starts with a null field, which the getter replaces.
    /// </summary>
    public Dictionary<string,byte[]> Assets {
        get {
            if (assets==null) assets=new Dictionary<string,byte[]>(StringComparer.OrdinalIgnoreCase);
            return assets;
        }
        // Assigning null stores an empty case-insensitive dictionary instead.
        set {assets=value ?? new Dictionary<string,byte[]>(StringComparer.OrdinalIgnoreCase);}
    }
    private Dictionary<string,byte[]> assets=new Dictionary<string,byte[]>(StringComparer.OrdinalIgnoreCase);
}
public static class SkinFiles {
    /// <summary>
    /// Per-user skin folder under local application data.
    /// </summary>
    public static string Root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Alroza Spilarinn","Skins");
    /// <summary>
    /// Lower-case file names that Read accepts from a package and Write copies back out. Callers
    /// lower-case names before comparing.
    /// </summary>
    private static readonly string[] Allowed={"background.png","background.jpg","background.jpeg","main.bmp","cbuttons.bmp","eqmain.bmp","pledit.bmp","posbar.bmp","volume.bmp","titlebar.bmp","shufrep.bmp","numbers.bmp","text.bmp","playpaus.bmp","viscolor.txt","pledit.txt","readme.txt"};
    public static byte[] Json(SkinDefinition skin){using(var m=new MemoryStream()){new DataContractJsonSerializer(typeof(SkinDefinition)).WriteObject(m,skin);return m.ToArray();}}
    /// <summary>
    /// The 64 KiB cap is checked before deserializing. Assets is reset because JSON never carries
    /// image bytes. A missing currentText defaults to white, and three specific names are rewritten
    /// to names that Presets uses. Any bad value then throws from Validate.
    /// </summary>
    public static SkinDefinition Parse(byte[] bytes){if(bytes.Length>65536)throw new InvalidDataException("Skin-stillingar eru of stórar.");SkinDefinition s;using(var m=new MemoryStream(bytes))s=(SkinDefinition)new DataContractJsonSerializer(typeof(SkinDefinition)).ReadObject(m);s.Assets=new Dictionary<string,byte[]>(StringComparer.OrdinalIgnoreCase);if(s.currentText==null)s.currentText="#FFFFFF"; if(s.name=="Langisandur") s.name="Gullsandur"; if(s.name=="Akrafjall · Fjólublátt" || s.name=="Akrafjall") s.name="Fjólublá norðurljós";Validate(s);return s;}
    /// <summary>
    /// The regex requires '#' plus 6 or 8 hex digits, so named colours and short forms are refused
    /// before ColorConverter runs. For example, "#80FF0000" is half-transparent red.
    /// </summary>
    public static Color Color(string value){if(value==null||!Regex.IsMatch(value,"^#(?:[0-9A-Fa-f]{6}|[0-9A-Fa-f]{8})$"))throw new InvalidDataException("Litur þarf að vera #RRGGBB eða #AARRGGBB.");return (Color)ColorConverter.ConvertFromString(value);}
    /// <summary>
    /// layout must hold six rectangles [x, y, width, height] with finite, non-negative parts,
    /// positive size, and right and bottom edges at most 1 (1e-6 tolerance). Every pair is then
    /// tested. For example, {0,0,.25,1} and {.25,.35,.75,.65} give overlapX = min(.25,1) -
    /// max(0,.25) = 0, so shared edges pass and only real overlap throws.
    /// </summary>
    public static void Validate(SkinDefinition skin){if(skin!=null&&skin.layout!=null){if(skin.layout.Length!=6||skin.layout.Any(r=>r==null||r.Length!=4||r.Any(v=>double.IsNaN(v)||double.IsInfinity(v)||v<0)||r[2]<=0||r[3]<=0||r[0]+r[2]>1.000001||r[1]+r[3]>1.000001))throw new InvalidDataException("Ógild staðsetning eða stærð svæðis.");for(int i=0;i<skin.layout.Length;i++)for(int j=i+1;j<skin.layout.Length;j++){double[] a=skin.layout[i],b=skin.layout[j];double overlapX=Math.Min(a[0]+a[2],b[0]+b[2])-Math.Max(a[0],b[0]),overlapY=Math.Min(a[1]+a[3],b[1]+b[3])-Math.Max(a[1],b[1]);if(overlapX>.000001&&overlapY>.000001)throw new InvalidDataException("Færðu svæðin þannig að þau skarist ekki.");}}
        // Requires format 1 and bounded name, author and font, where the font may use only
        // letters, digits and " _.,@-". All twelve colours must parse, radius must be 0–30,
        // fontScale .85–1.25, and artworkOpacity 0–.8.
        if(skin==null||skin.format!=1)throw new InvalidDataException("Óþekkt Alroza skin-útgáfa.");if(string.IsNullOrWhiteSpace(skin.name)||skin.name.Length>100||skin.author==null||skin.author.Length>160||skin.font==null||skin.font.Length>80||!Regex.IsMatch(skin.font,@"^[\p{L}\p{N} _.,@-]{1,80}$"))throw new InvalidDataException("Ógild skin-lýsing.");foreach(var v in new[]{skin.background,skin.panel,skin.panelAlt,skin.text,skin.currentText,skin.muted,skin.accent,skin.secondary,skin.border,skin.selection,skin.button,skin.accentText})Color(v);if(double.IsNaN(skin.radius)||skin.radius<0||skin.radius>30||double.IsNaN(skin.fontScale)||skin.fontScale<.85||skin.fontScale>1.25||double.IsNaN(skin.artworkOpacity)||skin.artworkOpacity<0||skin.artworkOpacity>.8)throw new InvalidDataException("Ógild stærð eða gegnsæi í skinni.");}
    /// <summary>
    /// Limits: file 32 MiB, 256 entries, 8 MiB per entry and 32 MiB in total by declared length.
    /// Paths with a leading slash, a colon, a ".." segment or a repeat are refused. Directories and
    /// unlisted names are skipped unread. Only the lower-cased last path segment counts, so
    /// "x/Main.BMP" becomes main.bmp, and the same name in two folders throws. The copy loop also
    /// caps the bytes actually read.
    /// </summary>
    public static SkinDefinition Read(string path){if(!File.Exists(path)||new FileInfo(path).Length>32*1024*1024)throw new InvalidDataException("Skin-pakkinn finnst ekki eða er of stór.");using(var stream=File.OpenRead(path))using(var zip=new ZipArchive(stream,ZipArchiveMode.Read)){if(zip.Entries.Count>256)throw new InvalidDataException("Of margar skrár í skin-pakka.");long total=0;var values=new Dictionary<string,byte[]>(StringComparer.OrdinalIgnoreCase);byte[] json=null;var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var entry in zip.Entries){string n=entry.FullName.Replace('\\','/');if(n.StartsWith("/")||n.Contains(":")||n.Split('/').Any(part=>part=="..")||!names.Add(n))throw new InvalidDataException("Ógild eða tvítekin slóð í skin-pakka.");total+=entry.Length;if(entry.Length>8*1024*1024||total>32*1024*1024)throw new InvalidDataException("Skin-pakkinn er of stór.");if(entry.Name.Length==0)continue;string file=n.Split('/').Last().ToLowerInvariant();if(file!="skin.json" && !Allowed.Contains(file))continue;using(var input=entry.Open())using(var buffer=new MemoryStream()){byte[] chunk=new byte[8192];int read;while((read=input.Read(chunk,0,chunk.Length))>0){if(buffer.Length+read>8*1024*1024)throw new InvalidDataException("Skin-skrá er of stór.");buffer.Write(chunk,0,read);}byte[] data=buffer.ToArray();if(file=="skin.json"){if(json!=null)throw new InvalidDataException("Fleiri en ein skin-lýsing.");json=data;}else{if(values.ContainsKey(file))throw new InvalidDataException("Óljósar tvíteknar skin-myndir.");values[file]=data;}}}
            SkinDefinition skin;
            // skin.json takes precedence. A classic skin is recognised only by main.bmp or
            // pledit.txt.
            if(json!=null)skin=Parse(json);
            else if(values.ContainsKey("main.bmp") || values.ContainsKey("pledit.txt"))skin=Classic(values,Path.GetFileNameWithoutExtension(path));
            else throw new InvalidDataException("Pakkinn er ekki stutt skin-snið. Veldu .skagaskin eða Classic .wsz.");
            // Classic skins get no stored assets. JSON skins keep only their background image, so
            // other bitmaps in a JSON package are dropped.
            skin.Assets=json==null?new Dictionary<string,byte[]>(StringComparer.OrdinalIgnoreCase):values.Where(item=>item.Key=="background.png" || item.Key=="background.jpg" || item.Key=="background.jpeg").ToDictionary(item=>item.Key,item=>item.Value,StringComparer.OrdinalIgnoreCase);
            // Removes two fixed words case-insensitively, then trims spaces, dashes, underscores
            // and middle dots. A name left empty gets the fallback below.
            skin.name=Regex.Replace(skin.name,"(?i)winamp|vlc","").Trim(' ','-','_','·');
            if(skin.name.Length==0)skin.name="Classic skin";
            // Decodes each stored image so that oversized or animated files fail here. For classic
            // skins Assets is empty, and main.bmp was already checked in Classic.
            foreach(var asset in skin.Assets)if(asset.Key.EndsWith(".bmp")||asset.Key.EndsWith(".png")||asset.Key.EndsWith(".jpg")||asset.Key.EndsWith(".jpeg"))Image(asset.Value);
            return skin;}}
    /// <summary>
    /// Validates before anything touches disk. Writes to a unique ".partial" file beside the target
    /// using CreateNew, with skin.json first and then only the allowed assets under lower-case
    /// names.
    /// </summary>
    public static void Write(string path,SkinDefinition skin){Validate(skin);string temp=path+"."+Guid.NewGuid().ToString("N")+".partial";try{using(var stream=new FileStream(temp,FileMode.CreateNew))using(var zip=new ZipArchive(stream,ZipArchiveMode.Create)){var e=zip.CreateEntry("skin.json");using(var x=e.Open()){byte[] b=Json(skin);x.Write(b,0,b.Length);}foreach(var image in skin.Assets)if(Allowed.Contains(image.Key.ToLowerInvariant())){var f=zip.CreateEntry(image.Key.ToLowerInvariant());using(var x=f.Open())x.Write(image.Value,0,image.Value.Length);}}
        // Swaps the finished file in over an existing target or moves it into place. The finally
        // block removes the temporary file only if that step did not happen, for example after an
        // exception.
        if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);}finally{if(File.Exists(temp))File.Delete(temp);}}
    /// <summary>
    /// The first decode uses CacheOption.None to read just the frame count and dimensions. It
    /// rejects more than one frame, a side over 4096, or over 16,000,000 pixels, so 4096×4096 =
    /// 16,777,216 fails even though each side passes. The stream is then rewound and decoded with
    /// OnLoad so it can be disposed, and Freeze lets the frame cross threads.
    /// </summary>
    public static BitmapSource Image(byte[] bytes){using(var memory=new MemoryStream(bytes)){BitmapDecoder decoder=BitmapDecoder.Create(memory,BitmapCreateOptions.PreservePixelFormat,BitmapCacheOption.None);if(decoder.Frames.Count!=1)throw new InvalidDataException("Skin-mynd þarf að vera kyrrmynd.");var metadata=decoder.Frames[0];if(metadata.PixelWidth>4096||metadata.PixelHeight>4096||(long)metadata.PixelWidth*metadata.PixelHeight>16000000)throw new InvalidDataException("Skin-myndin er of stór.");memory.Position=0;BitmapFrame frame=BitmapDecoder.Create(memory,BitmapCreateOptions.PreservePixelFormat,BitmapCacheOption.OnLoad).Frames[0];frame.Freeze();return frame;}}
    /// <summary>
    /// Returns null for a missing asset name and decodes again on every call.
    /// </summary>
    public static BitmapSource Asset(SkinDefinition skin,string name){byte[] data;if(!skin.Assets.TryGetValue(name,out data))return null;return Image(data);}
    /// <summary>
    /// main.bmp must be at least 275×116. The pixel at (8,14) is converted to Bgra32, whose bytes
    /// come in B, G, R, A order, so they are printed as R, G, B to give the panel colour.
    /// </summary>
    private static SkinDefinition Classic(Dictionary<string,byte[]> assets,string name){var skin=new SkinDefinition{name=name,classic=true,compact=true,useArtwork=false,radius=3,font="Arial",origin="Classic .wsz"};BitmapSource main=assets.ContainsKey("main.bmp")?Image(assets["main.bmp"]):null;if(main!=null&&(main.PixelWidth<275||main.PixelHeight<116))throw new InvalidDataException("MAIN.BMP þarf að vera að minnsta kosti 275 × 116.");if(main!=null){FormatConvertedBitmap bitmap=new FormatConvertedBitmap(main,PixelFormats.Bgra32,null,0);byte[] pixel=new byte[4];bitmap.CopyPixels(new Int32Rect(8,14,1,1),pixel,4,0);skin.panel=string.Format("#{0:X2}{1:X2}{2:X2}",pixel[2],pixel[1],pixel[0]);}
        skin.panelAlt=skin.panel;skin.background="#101114";skin.button=skin.panel;skin.border="#72777E";skin.muted="#ADB6C0";skin.secondary="#E4C579";
        // pledit.txt is decoded as code page 1252. Font values over 80 characters fall back to
        // Arial, but Validate still checks the allowed characters.
        if(assets.ContainsKey("pledit.txt")){string ini=Encoding.GetEncoding(1252).GetString(assets["pledit.txt"]);foreach(Match match in Regex.Matches(ini,@"(?mi)^\s*(NormalBG|Normal|Current|SelectedBG|Font)\s*=\s*([^\r\n]+)")){string key=match.Groups[1].Value.ToLowerInvariant();string value=match.Groups[2].Value.Trim();if(key=="font"){skin.font=value.Length<=80?value:"Arial";continue;}
                    // Lines whose value is not a valid hex colour are skipped without error.
                    // Normal sets both text and accent, and Current also sets a dark accentText.
                    try{Color(value);}catch{continue;}if(key=="normalbg")skin.background=value;else if(key=="normal"){skin.text=value;skin.accent=value;}else if(key=="current"){skin.currentText=value;skin.accentText="#101114";}else if(key=="selectedbg")skin.selection=value;}}
        // Each line of three integers counts as one colour. The 18th match (index 17) becomes
        // secondary when all three parts are at most 255; for example, "200,150,50" gives #C89632.
        if(assets.ContainsKey("viscolor.txt")){var colors=Regex.Matches(Encoding.GetEncoding(1252).GetString(assets["viscolor.txt"]),@"(?m)^\s*(\d{1,3})\s*,\s*(\d{1,3})\s*,\s*(\d{1,3})");if(colors.Count>17){var m=colors[17];int r=int.Parse(m.Groups[1].Value),g=int.Parse(m.Groups[2].Value),b=int.Parse(m.Groups[3].Value);if(r<=255&&g<=255&&b<=255)skin.secondary=string.Format("#{0:X2}{1:X2}{2:X2}",r,g,b);}}
        Validate(skin);return skin;}
    /// <summary>
    /// The first preset is the plain default object. The others override colours, radius and
    /// artwork opacity.
    /// </summary>
    public static SkinDefinition[] Presets(){return new[]{
        new SkinDefinition(),
        new SkinDefinition{name="Classic Graphite",background="#111214",panel="#292C32",panelAlt="#1B1C20",text="#C4FF6A",muted="#9DA3AA",accent="#B7F43E",secondary="#F0C35C",selection="#333D23",button="#35383F",border="#71767E",accentText="#111611",radius=2,compact=true,useArtwork=false},
        new SkinDefinition{name="Gullsandur",background="#11191F",panel="#203643",panelAlt="#29313B",text="#F8ECDD",muted="#B4BEC5",accent="#F3C97C",secondary="#81D4DF",selection="#48503E",button="#314B58",radius=20,artworkOpacity=.30},
        new SkinDefinition{name="Fjólublá norðurljós",background="#151022",panel="#2C213B",panelAlt="#211A35",text="#F0E8FF",muted="#B5A8CF",accent="#CAABFF",secondary="#85E8C6",selection="#4D3768",button="#3E2D51",border="#69547E",radius=22,artworkOpacity=.40},
        new SkinDefinition{name="Íshaf",background="#07171E",panel="#10303E",panelAlt="#102435",text="#DFF9FF",muted="#8DB9C8",accent="#82E5F3",secondary="#83ECC3",selection="#1D4D5C",button="#194556",radius=12,artworkOpacity=.25}};}
}
/// <summary>
/// Entry point of "Alroza Skin Creator.exe": the player's own code, started in creator mode.
/// </summary>
static class SkinCreatorCommand {[STAThread] static int Main(){return App.RunSkinCreator();}}
public class TagField {public string Key,Label;public bool General;public TagField(string key,string label,bool general=false){Key=key;Label=label;General=general;}}
public class TagDocument {public string Path,Technical,Error;public bool CanEdit;public long FileLength,ModifiedTicks;public TimeSpan Duration;public byte[] Cover;public Dictionary<string,string> Values=new Dictionary<string,string>(); public string CoverOrigin="";}
/// <summary>
/// Dispose deletes Temporary if it is set and the file still exists; the other paths are left
/// alone.
/// </summary>
public sealed class TagWrite:IDisposable {public string Path,Temporary,OriginalHash,Backup;public void Dispose(){if(Temporary!=null && File.Exists(Temporary))File.Delete(Temporary);}}
