/*
 * Serializable skin settings with default colours, font, sizes and flags. Copy serializes this
 * definition to JSON through SkinFiles.Json and parses the result back with SkinFiles.Parse. It
 * then copies each Assets entry into the clone. ToString shows the skin name.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Runtime.Serialization;

[DataContract]
public partial class SkinDefinition
{
    [DataMember] public int format = 1;
    [DataMember] public string name = "Norðurljós";
    [DataMember] public string author = "";
    [DataMember] public string background = "#07121B";
    [DataMember] public string panel = "#0D2734";
    [DataMember] public string panelAlt = "#171F34";
    [DataMember] public string text = "#E7F2F4";
    [DataMember] public string currentText = "#FFFFFF";
    [DataMember] public string muted = "#8EAEB8";
    [DataMember] public string accent = "#7FE5C3";
    [DataMember] public string secondary = "#BA9AED";
    [DataMember] public string border = "#446573";
    [DataMember] public string selection = "#193C42";
    [DataMember] public string button = "#152D3B";
    [DataMember] public string accentText = "#09251F";
    [DataMember] public string font = "Segoe UI";
    [DataMember] public double radius = 16;
    [DataMember] public double fontScale = 1;
    [DataMember] public double artworkOpacity = .55;
    [DataMember] public bool useArtwork = true;
    /// <summary>
    /// With EmitDefaultValue false, a null layout is left out of the JSON instead of being written
    /// as null.
    /// </summary>
    [DataMember(EmitDefaultValue = false)] public double[][] layout;
    [DataMember] public bool compact;
    [DataMember] public bool classic;
    [DataMember] public string origin = "Alroza Spilarinn";

    public SkinDefinition Copy()
    {
        var clone = SkinFiles.Parse(SkinFiles.Json(this));
        // Entries are assigned by key, so any clone entry with the same key is overwritten rather
        // than duplicated.
        foreach (var item in Assets) clone.Assets[item.Key] = item.Value;
        return clone;
    }

    public override string ToString() { return name; }
}
