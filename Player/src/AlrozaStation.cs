/*
 * Fetches and checks a station status document for a stream address. Fetch derives up to two
 * status.json endpoints from the source URL and downloads each with a size cap. It returns the
 * first result that Parse accepts; any failure moves on to the next endpoint, and null means none
 * worked. Parse deserializes the JSON and checks the required fields. It then confirms that the
 * advertised stream path belongs to the source on the same host, and fills Logo from the endpoint
 * and logoVersion.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

[DataContract]
public class AlrozaStation
{
    [DataMember] public string station;
    [DataMember] public string slogan;
    [DataMember] public string language;
    [DataMember] public string title;
    [DataMember] public string stream;
    [DataMember] public int? logoVersion;
    [DataMember] public int? bitrate;
    [DataMember] public int? listeners;
    [DataMember] public bool? onAir;
    /// <summary>
    /// Not serialized. Parse sets it to a logo.png URL beside the endpoint, with logoVersion as the
    /// query, so a new version gives a new URL.
    /// </summary>
    public string Logo;

    public static AlrozaStation Parse(byte[] bytes, Uri endpoint, Uri source)
    {
        if (bytes.Length > 65_536) throw new InvalidDataException("Stöðvarupplýsingar eru of stórar.");
        AlrozaStation value;
        using (var input = new MemoryStream(bytes)) value = (AlrozaStation)new DataContractJsonSerializer(typeof(AlrozaStation)).ReadObject(input);
        // The stream must be a root-relative path with exactly one leading slash, so resolving it
        // against the endpoint keeps the endpoint's host.
        if (value == null || string.IsNullOrWhiteSpace(value.station) || value.station.Length > 500 || !value.logoVersion.HasValue || value.logoVersion.Value < 0
            || string.IsNullOrEmpty(value.stream) || !value.stream.StartsWith("/") || value.stream.StartsWith("//")) throw new InvalidDataException("Ekki Alroza Play stöðvarupplýsingar.");
        var stream = new Uri(endpoint, value.stream);
        var advertisedParent = new Uri(new Uri(endpoint, "."), value.stream.TrimStart('/'));
        if (source.Authority != endpoint.Authority || (stream.AbsolutePath != source.AbsolutePath && advertisedParent.AbsolutePath != source.AbsolutePath))
            throw new InvalidDataException("Stöðvarupplýsingar tilheyra öðru streymi.");
        value.Logo = new Uri(new Uri(endpoint, "."), "logo.png?v=" + value.logoVersion.Value).AbsoluteUri;
        return value;
    }

    public static AlrozaStation Fetch(string source)
    {
        Uri sourceUri;
        if (!Uri.TryCreate(source, UriKind.Absolute, out sourceUri) || (sourceUri.Scheme != "http" && sourceUri.Scheme != "https") || sourceUri.UserInfo.Length > 0)
            return null;
        foreach (var endpoint in new[] { new Uri(sourceUri, "status.json"), new Uri(sourceUri.GetLeftPart(UriPartial.Authority) + "/status.json") }.Distinct())
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(endpoint);
                request.Timeout = 4_000;
                request.ReadWriteTimeout = 4_000;
                // Redirects are not followed, so the endpoint passed to Parse is the address that
                // actually answered.
                request.AllowAutoRedirect = false;
                request.UserAgent = "AlrozaSpilarinn/0.9.4";
                request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    // ContentLength is -1 when the server does not declare it, so this only
                    // rejects declared oversize bodies; the read loop enforces the cap otherwise.
                    if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > 65_536) continue;
                    using (var input = response.GetResponseStream())
                    using (var output = new MemoryStream())
                    {
                        var buffer = new byte[8_192]; int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            if (output.Length + read > 65_536) throw new InvalidDataException("Stöðvarupplýsingar eru of stórar.");
                            output.Write(buffer, 0, read);
                        }
                        return Parse(output.ToArray(), endpoint, sourceUri);
                    }
                }
            }
            catch (Exception) { }
        }
        return null;
    }
}
