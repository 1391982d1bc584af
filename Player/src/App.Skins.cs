/*
 * Builds the disc-opening dialog and handles the player's skins. InitSkins loads the saved active
 * skin at startup, unless testing, and passes it to ApplySkin. ApplySkin validates the skin, keeps
 * a copy and publishes its colours, faded colour variants, font sizes, paddings and background
 * artwork as window resources that styles look up by key. SaveSkin writes the skin to two files
 * under the skin root and then applies it, or in creator mode only applies it. ShowSkinPalette and
 * ChooseSkinRgb are colour pickers that return a colour string, either to a callback or into a
 * text field.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

internal partial class App {
 /// <summary>
 /// Builds a borderless modal dialog in code. The selected disc type tag and the path are combined
 /// by MediaCatalog.DiscUri into one entry, which is appended to the list and played.
 /// </summary>
 void OpenDisc() {
   var dialog = new Window { Title = "Alroza Spilarinn", Width = 660, Height = 375, WindowStyle = WindowStyle.None, Owner = window, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = B("#0C1D28"), Foreground = B("#E7F2F4"), Resources = window.Resources };
   var stack = new StackPanel { Margin = new Thickness(24) };
   var title = new TextBlock { Text = "Opna disk eða diskamynd", FontSize = 23, Margin = new Thickness(0,0,0,20) };
   // The window has no title bar, so dragging the title text is the only way to move it.
   title.MouseLeftButtonDown += (s,e) => dialog.DragMove();
   stack.Children.Add(title);
   var type = new ComboBox { Margin = new Thickness(0,0,0,12) };
   foreach (var item in new[] { new[]{"DVD-Video / DVD ISO","dvd"}, new[]{"Blu-ray / Blu-ray ISO","bluray"}, new[]{"VCD / SVCD","vcd"}, new[]{"Audio CD","cdda"} })
     type.Items.Add(new ComboBoxItem { Content = item[0], Tag = item[1] });
   type.SelectedIndex = 0;
   stack.Children.Add(type);
   // Defaults to the first optical drive's root. If there is none, it falls back to "D:\\".
   var path = new TextBox { Text = DriveInfo.GetDrives().Where(d=>d.DriveType==DriveType.CDRom).Select(d=>d.Name).FirstOrDefault() ?? "D:\\", Margin = new Thickness(0,0,0,12) };
   stack.Children.Add(path);
   var row = new StackPanel { Orientation = Orientation.Horizontal };
   var iso = new Button { Content = "Velja ISO", Margin = new Thickness(0,0,10,0) };
   iso.Click += (s,e) => { var d = new Microsoft.Win32.OpenFileDialog { Filter = "Diskamyndir|*.iso" }; if (d.ShowDialog(dialog)==true) path.Text = d.FileName; };
   var folder = new Button { Content = "Velja möppu", Margin = new Thickness(0,0,10,0) };
   folder.Click += (s,e) => { using (var d = new Forms.FolderBrowserDialog()) if (d.ShowDialog()==Forms.DialogResult.OK) path.Text = d.SelectedPath; };
   var open = new Button { Content = "▶  Spila", Margin = new Thickness(0,0,10,0) };
   var cancel = new Button { Content = "Hætta við" }; cancel.Click += (s,e)=>dialog.Close();
   row.Children.Add(iso); row.Children.Add(folder); row.Children.Add(open); row.Children.Add(cancel);
   stack.Children.Add(row);
   var status = new TextBlock { Text = "Fyrra / Næsta skiptir um kafla eða titil þar sem diskurinn styður það.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,18,0,0), Foreground = B("#A2BBC4") };
   stack.Children.Add(status);
   // The track count is read before Add so that Play starts the new entry: with 5 tracks, the disc
   // lands at index 5. If the path exists neither as a folder nor as a file, the dialog stays open
   // and shows a message.
   open.Click += (sender,e)=>Safe(()=>{ var input = path.Text.Trim(); if (!Directory.Exists(input) && !File.Exists(input)) { status.Text = "Diskur / skrá finnst ekki. Athugaðu drifið og slóðina."; return; } int first = tracks.Count; Add(new[] { MediaCatalog.DiscUri((string)((ComboBoxItem)type.SelectedItem).Tag, input) }); Play(first); dialog.Close(); });
   dialog.Content = stack;
   dialog.ShowDialog();
 }

 void InitSkins() {
   skinButton = Get<Button>("SkinManager");
   skinButton.Content = "◈  Útlit";
   Click("SkinManager", AppearanceMenu);
   // The default SkinDefinition is used when testing, when no active file exists, or when reading
   // the file fails.
   var active = new SkinDefinition();
   if (!testing) {
     try {
       var current = Path.Combine(SkinFiles.Root, "active-look.skagaskin");
       if (File.Exists(current)) active = SkinFiles.Read(current);
     } catch (Exception ex) { Text("Status", "Skin gat ekki hlaðist: " + ex.Message); }
   }
   ApplySkin(active);
 }

 void ApplySkin(SkinDefinition skin) {
   // Validation runs before any state changes, so a skin that throws here leaves activeSkin and
   // the resources untouched.
   SkinFiles.Validate(skin);
   // Stores a copy so that later edits to the caller's object do not alter the active skin.
   activeSkin = skin.Copy();
   ApplyPanelLayout();
   var set = new Dictionary<string,string> { {"Background",skin.background}, {"Panel",skin.panel}, {"PanelAlt",skin.panelAlt}, {"Text",skin.text}, {"CurrentText",skin.currentText}, {"Muted",skin.muted}, {"Accent",skin.accent}, {"Secondary",skin.secondary}, {"Border",skin.border}, {"Selection",skin.selection}, {"Button",skin.button}, {"AccentText",skin.accentText} };
   // Each of the 12 keys gets a SkinXColor and a SkinX brush, plus 16 faded variants keyed by a
   // hex suffix. Each variant's alpha is scaled by that suffix over 255: alpha 255 with "80" gives
   // 128, and alpha 128 with "80" gives 16384/255 = 64 after integer division.
   foreach (var pair in set) { var color = SkinFiles.Color(pair.Value); window.Resources["Skin"+pair.Key+"Color"] = color; window.Resources["Skin"+pair.Key] = new SolidColorBrush(color); foreach (var a in new[] {"24","33","3D","65","66","76","80","AA","D3","D6","D8","E0","E5","E6","EA","EC"}) { var faded = color; faded.A = (byte)(color.A * Convert.ToInt32(a,16) / 255); window.Resources["Skin"+pair.Key+"Color"+a] = faded; window.Resources["Skin"+pair.Key+a] = new SolidColorBrush(faded); } }
   window.Resources["SkinRadius"] = new CornerRadius(skin.radius); window.Resources["SkinFont"] = new FontFamily(skin.font);
   // Each font key is the base size times fontScale, so a scale of 1.25 makes SkinFont16 equal 20.
   // The compact setting switches to smaller row and button paddings.
   foreach(int size in new[]{8,9,10,11,12,13,16,17,18,19,20,23,29,40}) window.Resources["SkinFont"+size]=size*skin.fontScale; window.Resources["SkinRowPadding"]=skin.compact?new Thickness(8,6,8,6):new Thickness(10,10,10,10); window.Resources["SkinButtonPadding"]=skin.compact?new Thickness(10,6,10,6):new Thickness(15,9,15,9);
   // The bundled default background is decoded only once and is then reused on every later apply.
   if (defaultSkinBackground == null) defaultSkinBackground = new BitmapImage(new Uri(Path.Combine(Home,"assets","aurora-background.jpg")));
   // The first of png, jpg or jpeg found in the skin's assets wins. If none is present,
   // TryGetValue leaves image null.
   byte[] image = null; foreach (var name in new[]{"background.png","background.jpg","background.jpeg"}) if (skin.Assets.TryGetValue(name, out image)) break;
   BitmapSource source = defaultSkinBackground;
   // The asset is decoded again only when its byte array is a different instance from the one last
   // decoded.
   if (image != null) { if (!object.ReferenceEquals(currentSkinBackgroundData, image)) { currentSkinBackground = SkinFiles.Image(image); currentSkinBackgroundData = image; } source = currentSkinBackground; }
   Get<System.Windows.Controls.Image>("ThemeBackdrop").Source = Get<System.Windows.Controls.Image>("AuroraBackground").Source = source;
   Get<System.Windows.Controls.Image>("ThemeBackdrop").Opacity = skin.useArtwork ? skin.artworkOpacity : 0;
   // The second layer is 0.25 more opaque than the artwork opacity, capped at 1: 0.6 gives 0.85,
   // and 0.9 gives 1.
   Get<System.Windows.Controls.Image>("AuroraBackground").Opacity = skin.useArtwork ? Math.Min(1,skin.artworkOpacity+0.25) : 0;
   window.Background = new SolidColorBrush(SkinFiles.Color(skin.background));
   if (skinButton != null) skinButton.ToolTip = "Skin: " + skin.name;
   UpdateClassicSkin();
   // Reapplies the volume slider's value to the player when both the slider and the player exist.
   if (volume != null && vlc != null) VLC.libvlc_audio_set_volume(vlc.Player, (int)volume.Value);
 }

 void SaveSkin(SkinDefinition skin) {
   // Creator mode only previews the skin and writes nothing.
   if (creatorMode) {
     ApplySkin(skin);
     return;
   }
   // Characters other than letters, digits, "_" and "-" become hyphens, edge hyphens are trimmed
   // and the result is cut to 64 characters. For example, "Night Sky!" becomes "Night-Sky-" and
   // then "Night-Sky". An empty result falls back to "mitt-skin".
   Directory.CreateDirectory(SkinFiles.Root); var safe = Regex.Replace(skin.name, @"[^\p{L}\p{N}_-]", "-").Trim('-'); if (safe.Length > 64) safe = safe.Substring(0,64);
   SkinFiles.Write(Path.Combine(SkinFiles.Root, "skin-" + (safe.Length>0?safe:"mitt-skin") + ".skagaskin"), skin);
   // The second copy is the file that InitSkins reads at the next start.
   SkinFiles.Write(Path.Combine(SkinFiles.Root, "active-look.skagaskin"), skin); ApplySkin(skin); Text("Status", "Skin vistað: " + skin.name);
 }

 void ShowSkinPalette(FrameworkElement anchor, Action<string> selected) {
   // With StaysOpen false, the popup closes when the user clicks outside it.
   var popup = new System.Windows.Controls.Primitives.Popup { PlacementTarget = anchor, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true };
   var border = new Border { Background = B(activeSkin.panel), BorderBrush = B(activeSkin.border), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(10), Resources = window.Resources };
   var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 6 };
   foreach (var value in new[]{"#07121B","#111214","#FFFFFF","#E7F2F4","#8EAEB8","#446573","#7FE5C3","#82E5F3","#BA9AED","#F3C97C","#FF8BA7","#FF754D","#21433E","#193C42","#152D3B","#171F34","#2C213B","#48503E","#B7F43E","#00FF00","#00C6FF","#A778FF","#FFD43B","#FF5C7A"}) {
     var button = new Button { Width = 30, Height = 30, Margin = new Thickness(3), Padding = new Thickness(0), Background = B(value), ToolTip = value };
     // Copies the loop value into a local so each swatch passes its own hex string, then closes
     // the popup.
     var captured = value; button.Click += (s,e)=>{selected(captured); popup.IsOpen=false;}; grid.Children.Add(button);
   }
   border.Child = grid; popup.Child = border; popup.IsOpen = true;
 }

 /// <summary>
 /// The Windows Forms colour dialog has no alpha channel, so the current colour's alpha is kept. An
 /// opaque colour is written as #RRGGBB, any other as #AARRGGBB with the old alpha. Cancelling
 /// leaves the field unchanged.
 /// </summary>
 void ChooseSkinRgb(System.Windows.Controls.TextBox field, string current) {
   var color = SkinFiles.Color(current);
   using (var dialog = new Forms.ColorDialog()) {
     dialog.FullOpen = true; dialog.Color = System.Drawing.Color.FromArgb(color.R, color.G, color.B);
     if (dialog.ShowDialog(new ColorDialogOwner(skinEditor)) != Forms.DialogResult.OK) return;
     var rgb = $"{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}";
     field.Text = color.A == 255 ? "#" + rgb : $"#{color.A:X2}{rgb}";
   }
 }
}
