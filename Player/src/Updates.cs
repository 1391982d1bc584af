/*
 * Checks for and downloads installer updates over HTTPS. Fetch reads a JSON manifest of at most 64
 * KiB from the fixed Manifest address. Parse deserializes it into a ReleaseInfo and rejects it
 * unless product, channel, version, size, hash and download path all pass their checks. Download
 * streams the installer into a uniquely named partial file, enforces the manifest size and
 * verifies length and hash before moving it into place. Request configures every HTTP call with no
 * redirects, no caching and fixed timeouts.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Diagnostics.CodeAnalysis;

/// <summary>
/// Fields carry the manifest's JSON member names; published and notes are read but never checked.
/// </summary>
[DataContract]
public class ReleaseInfo {
    [DataMember] public string product;
    [DataMember] public string channel;
    [DataMember] public string version;
    [DataMember] public string download;
    [DataMember] public string sha256;
    [DataMember] public long size;
    [DataMember] public string published;
    [DataMember] public string[] notes;
}

public static class UpdateFiles {
    public static readonly Uri Manifest = new Uri("https://player-updates.example/updates/latest.json");

    public static Version Normalize(Version version) {
        return new Version(version.Major, version.Minor, Math.Max(0, version.Build), Math.Max(0, version.Revision));
    }

    public static ReleaseInfo Parse(byte[] json) {
        // Rejects null, empty and anything over 64 KiB before deserializing.
        if (json == null || json.Length == 0 || json.Length > 65536) throw new InvalidDataException("Ógild stærð uppfærslulýsingar.");
        ReleaseInfo r;
        using (var input = new MemoryStream(json)) r = (ReleaseInfo)new DataContractJsonSerializer(typeof(ReleaseInfo)).ReadObject(input);
        Version remote;
        // Size must be 1 byte to 256 MiB. The hash must be exactly 64 hex digits, and \A with \z
        // stops a trailing newline from passing. The parsed version is used only as a check.
        if (r == null || r.product != "AlrozaSpilarinn" || r.channel != "stable" || !Version.TryParse(r.version, out remote) || r.size < 1 || r.size > 268435456L ||
            r.sha256 == null || !Regex.IsMatch(r.sha256, @"\A[0-9a-fA-F]{64}\z")) throw new InvalidDataException("Ógild uppfærslulýsing.");
        // Called only for its throw; the resolved Uri is discarded, and Download resolves it
        // again.
        DownloadUri(r.download);
        return r;
    }

    /// <summary>
    /// Resolves path against the manifest address, so both relative paths and absolute URLs
    /// resolve. Only the same https host on port 443, with no user info, query or fragment, is
    /// accepted, and the path must name a setup .exe with a version of two to four numeric parts.
    /// </summary>
    public static Uri DownloadUri(string path) {
        Uri uri;
        if (string.IsNullOrWhiteSpace(path) || !Uri.TryCreate(Manifest, path, out uri) || uri.Scheme != "https" ||
            !string.Equals(uri.Host, Manifest.Host, StringComparison.OrdinalIgnoreCase) || uri.Port != 443 ||
            uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0 ||
            !Regex.IsMatch(uri.AbsolutePath, @"\A/downloads/Alroza-Spilarinn-Setup-[0-9]+(?:\.[0-9]+){1,3}\.exe\z")) {
            throw new InvalidDataException("Uppfærsluslóð er ekki leyfð.");
        }
        return uri;
    }

    [SuppressMessage("Microsoft.Security", "CA2000:DisposeObjectsBeforeLosingScope")]
    static HttpWebRequest Request(Uri uri) {
        // The |= adds TLS 1.2 to the process-wide protocol set without removing protocols already
        // enabled.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
        // A 3xx response then reaches the caller's OK check and fails, instead of being followed
        // away from the host DownloadUri approved.
        request.AllowAutoRedirect = false;
        request.Timeout = 15000;
        request.ReadWriteTimeout = 30000;
        request.UserAgent = "AlrozaSpilarinn-Updater/0.6";
        request.UseDefaultCredentials = false;
        // No caching forces a fresh manifest on every check.
        request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
        return request;
    }

    [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope")]
    public static ReleaseInfo Fetch() {
        HttpWebRequest request = Request(Manifest);
        // Decompression is enabled only here, so installer downloads count raw bytes against size
        // and hash.
        request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
            if (response.StatusCode != HttpStatusCode.OK) throw new IOException("Uppfærsluþjónn svaraði ekki rétt.");
            using (Stream stream = response.GetResponseStream())
            using (MemoryStream data = new MemoryStream()) {
                byte[] buffer = new byte[4096];
                int n;
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0) {
                    // Checked before each write, so the buffer never passes 65536 bytes; Parse
                    // repeats the limit.
                    if (data.Length + n > 65536) throw new InvalidDataException("Uppfærslulýsing er of stór.");
                    data.Write(buffer, 0, n);
                }
                return Parse(data.ToArray());
            }
        }
    }

    public static bool Verify(string path, ReleaseInfo release) {
        // A missing file or a wrong length returns false before any hashing.
        if (!File.Exists(path) || new FileInfo(path).Length != release.size) return false;
        using (var sha = System.Security.Cryptography.SHA256.Create())
        using (var input = File.OpenRead(path))
            return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").Equals(release.sha256, StringComparison.OrdinalIgnoreCase);
    }

    [SuppressMessage("Microsoft.Security", "CA2000:DisposeObjectsBeforeLosingScope")]
    [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope")]
    public static string Download(ReleaseInfo release, string directory, Action<int> progress) {
        Uri uri = DownloadUri(release.download);
        Directory.CreateDirectory(directory);
        // The version goes through Version parsing, so "01.2" names the file 1.2; a file that
        // already matches size and hash is reused without downloading.
        string destination = Path.Combine(directory, "Alroza-Spilarinn-Setup-" + new Version(release.version) + ".exe");
        if (Verify(destination, release)) return destination;
        // A new GUID per call avoids collisions with other or leftover partial files, and
        // CreateNew fails rather than overwrite one.
        string partial = destination + "." + Guid.NewGuid().ToString("N") + ".partial";
        try {
            HttpWebResponse response = (HttpWebResponse)Request(uri).GetResponse();
            try {
                if (response.StatusCode != HttpStatusCode.OK) throw new IOException("Niðurhal mistókst.");
                // ContentLength is -1 when the server omits it; then only the streamed byte count
                // is checked.
                if (response.ContentLength >= 0 && response.ContentLength != release.size) throw new InvalidDataException("Stærð niðurhals passar ekki.");
                using (Stream input = response.GetResponseStream())
                using (FileStream output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    byte[] buffer = new byte[65536];
                    int n, last = -1; long total = 0;
                    while ((n = input.Read(buffer, 0, buffer.Length)) > 0) {
                        total += n;
                        if (total > release.size) throw new InvalidDataException("Uppfærslupakki er of stór.");
                        output.Write(buffer, 0, n);
                        // Uses 64-bit arithmetic, so 1,500,000 of 3,000,000 bytes gives 50; the
                        // callback fires only when the integer percent changes.
                        int percent = (int)(total * 100 / release.size);
                        if (percent != last && progress != null) { last = percent; progress(percent); }
                    }
                    // Catches a stream that ends early.
                    if (total != release.size) throw new InvalidDataException("Niðurhali lauk of snemma.");
                }
            } finally { if (response != null) response.Dispose(); }
            // Hashing happens after the output stream is closed, so the full file is read.
            if (!Verify(partial, release)) throw new InvalidDataException("SHA-256 heilleikapróf mistókst. Uppfærsla verður ekki keyrð.");
            // A destination that appeared meanwhile is kept if valid; otherwise it is deleted,
            // since File.Move fails when the target exists.
            if (File.Exists(destination)) {
                if (Verify(destination, release)) return destination;
                File.Delete(destination);
            }
            File.Move(partial, destination);
            // After a successful move the partial is gone, so the finally only removes it after
            // failures.
            return destination;
        } finally { if (File.Exists(partial)) File.Delete(partial); }
    }
}
