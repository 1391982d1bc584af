/*
 * Builds two windows on the partial App class: a borderless skin editor, and a small classic
 * player window that mirrors playback state. The editor keeps two copies of the active skin. It
 * edits one (the draft) and applies it live through ApplySkin as a preview. On close it restores
 * the other copy unless the user committed the draft with SaveSkin. A shared loading flag mutes
 * every edit handler while refresh pushes a newly chosen draft into all controls at once, followed
 * by a single preview. The classic window is built by BuildClassicSkin onto classicCanvas and
 * refreshed by a 250 ms timer, and its Closed handler nulls the fields so it can be reopened.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Ink;
using System.Windows.Threading;
using System.Linq;
using System.Windows.Automation.Peers;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Controls.Primitives;
using System.Xml.Linq;
using Microsoft.Win32;
using WinInt = System.Windows.Interop;

partial class App {
    // --- SKIN CREATOR ---
    void ShowSkinEditor() {
        // The editor only opens in creator mode. A second call just brings the existing window to
        // the front, because skinEditor stays non-null until the Closed handler clears it.
        if (!creatorMode) return;
        if (skinEditor != null) { skinEditor.Activate(); return; }
        // original is the revert target used when the window closes uncommitted. draft is the copy
        // every control writes into. draft is a captured local that is reassigned on preset change
        // and import, so every lambda below always sees the current draft.
        var original = activeSkin.Copy();
        var draft = activeSkin.Copy();
        // loading is true only while refresh writes controls, so their change handlers do not
        // write back into draft or preview it field by field. committed tells the Closed handler
        // whether to keep the draft or reapply original.
        bool loading = false, committed = false;
        // Maps each SkinDefinition color field name to its text box. refresh uses it to reload the
        // boxes, and export and commit use it to re-check every color.
        var fields = new Dictionary<string, TextBox>();
        // WindowStyle None removes the system title bar, so the title row below handles dragging
        // and closing. Sharing the main window's Resources lets the Skin* resource references here
        // follow each ApplySkin, so the editor itself previews the draft.
        skinEditor = new Window {Title="Alroza Spilarinn", Width=1080, Height=810, MinWidth=850, MinHeight=600, WindowStyle=WindowStyle.None, Owner=window, WindowStartupLocation=WindowStartupLocation.CenterOwner, Resources=window.Resources};
        skinEditor.SetResourceReference(Control.BackgroundProperty, "SkinBackground");
        skinEditor.SetResourceReference(Control.ForegroundProperty, "SkinText");
        var root=new Border {BorderThickness=new Thickness(1), Padding=new Thickness(24)};
        root.SetResourceReference(Border.BorderBrushProperty, "SkinBorder");
        var body=new DockPanel(); root.Child=body; skinEditor.Content=root;
        var title=new DockPanel {Margin=new Thickness(0,0,0,18)};
        var close=new Button {Content="×", Width=38, Padding=new Thickness(0)};
        DockPanel.SetDock(close, Dock.Right); title.Children.Add(close);
        title.Children.Add(new TextBlock {Text="Skins og þemu", FontSize=25, FontWeight=FontWeights.SemiBold});
        // Dragging starts only when the press did not land inside a Button, so clicking × closes
        // the window instead of starting a drag.
        title.MouseLeftButtonDown+=(s,e)=>{if(Ancestor<Button>(e.OriginalSource as DependencyObject)==null)skinEditor.DragMove();};
        close.Click+=(s,e)=>skinEditor.Close();
        DockPanel.SetDock(title, Dock.Top); body.Children.Add(title);
        var message=new TextBlock {Text="Hannaðu þitt eigið útlit. Forskoðun breytir ekki spiluninni.", TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,10,0,12)};
        message.SetResourceReference(TextBlock.ForegroundProperty, "SkinMuted");
        DockPanel.SetDock(message, Dock.Bottom); body.Children.Add(message);
        var actions=new WrapPanel {Margin=new Thickness(0,15,0,0)};
        DockPanel.SetDock(actions, Dock.Bottom); body.Children.Add(actions);
        // Makes a bottom-row button whose action runs inside try/catch, with any exception text
        // shown in message. The import, background and export actions rely on this to report bad
        // files or colors without closing the editor.
        Func<string,Action,Button> action=(name,run)=>{
            var button=new Button {Content=name,Margin=new Thickness(0,0,8,8),Padding=new Thickness(13,9,13,9)};
            button.Click+=(s,e)=>{try{run();}catch(Exception ex){message.Text=ex.Message;}};actions.Children.Add(button);return button;};
        var columns=new Grid();
        columns.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1.1,GridUnitType.Star)});columns.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
        body.Children.Add(columns);
        var scroll=new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Margin=new Thickness(0,0,22,0)};
        var form=new StackPanel(); scroll.Content=form; columns.Children.Add(scroll);
        var right=new StackPanel{Margin=new Thickness(10,0,0,0)}; Grid.SetColumn(right,1);columns.Children.Add(right);
        right.Children.Add(new TextBlock {Text="FORSKOÐUN", FontSize=10, Margin=new Thickness(0,0,0,15)});
        var livePane=new Border{Padding=new Thickness(22),BorderThickness=new Thickness(1)};
        livePane.SetResourceReference(Border.CornerRadiusProperty, "SkinRadius");livePane.SetResourceReference(Border.BackgroundProperty, "SkinPanel");livePane.SetResourceReference(Border.BorderBrushProperty, "SkinBorder");
        var live=new StackPanel();livePane.Child=live;live.Children.Add(new TextBlock {Text="Alroza Spilarinn",FontSize=25,FontWeight=FontWeights.SemiBold});
        var liveText=new TextBlock {Text="Þinn litur. Þinn hljómur. Þitt skin.",Margin=new Thickness(0,8,0,20),TextWrapping=TextWrapping.Wrap};liveText.SetResourceReference(TextBlock.ForegroundProperty, "SkinMuted");live.Children.Add(liveText);
        live.Children.Add(new System.Windows.Controls.ProgressBar{Value=42,Maximum=100,Height=7,Margin=new Thickness(0,0,0,18)});
        // The sample play button is wired to the real Toggle through Safe, not to a dummy handler.
        var liveButton=new Button{Content="▶   Spila",HorizontalAlignment=HorizontalAlignment.Left,Style=(Style)window.Resources["AccentButton"]};liveButton.Click+=(s,e)=>Safe(Toggle);live.Children.Add(liveButton);right.Children.Add(livePane);
        var legacyPreview = new System.Windows.Controls.Image{Stretch=Stretch.Uniform, MaxHeight=160, Margin=new Thickness(0,20,0,0)};
        RenderOptions.SetBitmapScalingMode(legacyPreview, BitmapScalingMode.NearestNeighbor);
        right.Children.Add(legacyPreview);
        var legacyText = new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,12,0,0),FontSize=12};
        legacyText.SetResourceReference(TextBlock.ForegroundProperty, "SkinMuted");
        right.Children.Add(legacyText);
        // Validate runs before ApplySkin, so an invalid draft leaves the last applied skin on
        // screen and only shows the error text. The early return while loading keeps refresh from
        // applying a half-loaded draft.
        Action previewDraft=()=>{if(loading)return;try{SkinFiles.Validate(draft);ApplySkin(draft);legacyPreview.Source=null;
            legacyText.Text=draft.classic ? "Classic-skin: litir, letur og þéttleiki yfirfærast á okkar eigin stýringar. Opnaðu Classic-gluggann fyrir lítið spilunarborð." : "Eigin skin: litir, letur, horn, þéttleiki og bakgrunnur. Alroza-lógóið í hliðarvalmyndinni helst þitt.";
            message.Text="Forskoðun: "+draft.name;}catch(Exception ex){message.Text=ex.Message;}};

        var preset=new ComboBox{Margin=new Thickness(0,0,0,18)};
        foreach(var item in SkinFiles.Presets()) preset.Items.Add(item);
        // At most 100 matching files are read from the skins folder, and any file that fails to
        // read is skipped silently, so one broken package cannot block the editor.
        if(Directory.Exists(SkinFiles.Root)) foreach(var file in Directory.EnumerateFiles(SkinFiles.Root,"skin-*.skagaskin").Take(100)) {
            try{preset.Items.Add(SkinFiles.Read(file));}catch{}
        }
        // If the current skin's name matches no preset or file, a copy of it is added. This
        // guarantees the First call below finds a match. With duplicate names, the first match in
        // list order is selected.
        if(!preset.Items.OfType<SkinDefinition>().Any(item=>item.name==draft.name))preset.Items.Add(draft.Copy());
        preset.SelectedItem=preset.Items.OfType<SkinDefinition>().First(item=>item.name==draft.name);
        form.Children.Add(new TextBlock{Text="Byrja með tilbúið þema",Margin=new Thickness(0,0,0,6)});form.Children.Add(preset);
        // Adds a labeled text box whose edits go to draft through changed and then trigger a
        // preview. The loading check keeps refresh from echoing values back.
        Func<string,string,Action<string>,TextBox> input=(label,value,changed)=>{
            form.Children.Add(new TextBlock{Text=label,FontSize=12,Margin=new Thickness(0,9,0,5)});
            var box=new TextBox{Text=value};box.TextChanged+=(s,e)=>{if(!loading){changed(box.Text);previewDraft();}};form.Children.Add(box);return box;
        };
        var skinName=input("Nafn skins",draft.name,value=>draft.name=value);
        var author=input("Hönnuður",draft.author,value=>draft.author=value);
        foreach(var item in new[]{
            new[]{"background","Bakgrunnur",draft.background},
            new[]{"panel","Spjöld",draft.panel},
            new[]{"panelAlt","Aukaspjöld",draft.panelAlt},
            new[]{"text","Texti",draft.text},
            new[]{"currentText","Texti valinnar raðar",draft.currentText},
            new[]{"muted","Aukatexti",draft.muted},
            new[]{"accent","Aðallitur",draft.accent},
            new[]{"secondary","Aukalitur",draft.secondary},
            new[]{"border","Línur",draft.border},
            new[]{"selection","Valin röð",draft.selection},
            new[]{"button","Hnappar",draft.button},
            new[]{"accentText","Texti á aðalhnappi",draft.accentText}}) {
            // The key must equal a public field name on SkinDefinition, because the handlers read
            // and write the draft through reflection with GetField(key).
            var key=item[0];
            form.Children.Add(new TextBlock{Text=item[1],FontSize=12,Margin=new Thickness(0,9,0,5)});
            var row=new DockPanel();
            var swatch = new Border{Width=30,Height=30,Margin=new Thickness(0,0,10,0),CornerRadius=new CornerRadius(6),BorderThickness=new Thickness(1),BorderBrush=new SolidColorBrush(SkinFiles.Color(draft.border)),Background=new SolidColorBrush(SkinFiles.Color(item[2]))};
            DockPanel.SetDock(swatch,Dock.Left);row.Children.Add(swatch);
            var box=new TextBox{Text=item[2]};fields[key]=box;
            var rgb=new Button{Content="RGB…",ToolTip="Velja eigin lit með rauðum, grænum og bláum styrk",Margin=new Thickness(8,0,0,0),Padding=new Thickness(8,3,8,3)};
            // The current value is read from draft at click time, not from the box. If the box
            // holds an invalid entry, the picker starts from the last valid color.
            rgb.Click+=(s,e)=>ChooseSkinRgb(box,(string)typeof(SkinDefinition).GetField(key).GetValue(draft));
            DockPanel.SetDock(rgb,Dock.Right);row.Children.Add(rgb);row.Children.Add(box);form.Children.Add(row);
            // The palette only sets box.Text, so a chosen color takes the same validation and
            // preview path as typing.
            swatch.Cursor=Cursors.Hand;swatch.ToolTip="Velja lit";swatch.MouseLeftButtonDown+=(s,e)=>ShowSkinPalette(swatch,value=>{box.Text=value;});
            // Only a color that parses is written into draft; an invalid entry keeps the last
            // valid value in draft and shows the format hint, so the box and draft can differ
            // until corrected. The swatch is updated before the loading check so that it follows
            // the box when refresh loads another skin.
            box.TextChanged+=(s,e)=>{try{var next=SkinFiles.Color(box.Text);swatch.Background=new SolidColorBrush(next);if(loading)return;typeof(SkinDefinition).GetField(key).SetValue(draft,box.Text);previewDraft();}catch{message.Text="Litur þarf að vera #RRGGBB eða #AARRGGBB.";}};
        }
        // Setting SelectedItem to a font not in this list leaves nothing selected, which is why
        // the handler below ignores a null selection.
        var font=new ComboBox {Margin=new Thickness(0,0,0,10)};foreach(var item in new[]{"Segoe UI","Arial","Consolas","Tahoma","Verdana","Georgia"})font.Items.Add(item);font.SelectedItem=draft.font;
        form.Children.Add(new TextBlock{Text="Letur",Margin=new Thickness(0,16,0,6)});form.Children.Add(font);
        font.SelectionChanged+=(s,e)=>{if(!loading&&font.SelectedItem!=null){draft.font=(string)font.SelectedItem;previewDraft();}};
        // Adds a labeled slider whose value is written into draft and previewed on every change,
        // except while refresh is loading values.
        Func<string,double,double,double,Action<double>,Slider> slider=(label,min,max,value,changed)=>{
            form.Children.Add(new TextBlock{Text=label,Margin=new Thickness(0,9,0,0)});var box=new Slider{Minimum=min,Maximum=max,Value=value,ToolTip=label};
            box.ValueChanged+=(s,e)=>{if(!loading){changed(box.Value);previewDraft();}};form.Children.Add(box);return box;};
        // Corner radius ranges from 0 to 30, and the font scale from 0.85 to 1.25 of normal size.
        // WPF clamps a loaded value outside these ranges to the nearest end.
        var radius=slider("Rúnnuð horn",0,30,draft.radius,v=>draft.radius=v);var scale=slider("Leturstærð",.85,1.25,draft.fontScale,v=>draft.fontScale=v);
        var opacity=slider("Styrkur bakgrunnsmyndar",0,.8,draft.artworkOpacity,v=>draft.artworkOpacity=v);
        var compact=new CheckBox{Content="Þéttara viðmót",IsChecked=draft.compact,Margin=new Thickness(0,12,0,8)};
        var artwork=new CheckBox{Content="Sýna bakgrunnsmynd",IsChecked=draft.useArtwork,Margin=new Thickness(0,0,0,10)};
        compact.SetResourceReference(Control.ForegroundProperty,"SkinText");
        artwork.SetResourceReference(Control.ForegroundProperty,"SkinText");
        form.Children.Add(compact);form.Children.Add(artwork);
        // Click fires only on user interaction, not when refresh sets IsChecked, so these handlers
        // need no loading check.
        compact.Click+=(s,e)=>{draft.compact=compact.IsChecked==true;previewDraft();};artwork.Click+=(s,e)=>{draft.useArtwork=artwork.IsChecked==true;previewDraft();};
        // refresh copies the whole draft into the controls. The color boxes still update their
        // swatches while loading is true, and previewDraft runs once at the end instead of once
        // per field.
        Action refresh=()=>{loading=true;skinName.Text=draft.name;author.Text=draft.author;foreach(var item in fields)item.Value.Text=(string)typeof(SkinDefinition).GetField(item.Key).GetValue(draft);
            font.SelectedItem=draft.font;radius.Value=draft.radius;scale.Value=draft.fontScale;opacity.Value=draft.artworkOpacity;compact.IsChecked=draft.compact;artwork.IsChecked=draft.useArtwork;loading=false;previewDraft();};
        // The selected preset is copied so edits never change the item kept in the list.
        // Reselecting a preset therefore restores its saved values.
        preset.SelectionChanged+=(s,e)=>{if(loading||preset.SelectedItem==null)return;draft=((SkinDefinition)preset.SelectedItem).Copy();refresh();};
        action("Flytja inn skin",()=>{var dialog=new OpenFileDialog{Title="Opna skin",Filter="Skins|*.skagaskin;*.wsz;*.zip|Classic skin|*.wsz|Alroza skin|*.skagaskin"};if(dialog.ShowDialog(skinEditor)==true){draft=SkinFiles.Read(dialog.FileName);refresh();}});
        // The size check runs before the file is read. 8388608 bytes is 8 × 1024 × 1024, the 8 MB
        // named in the error.
        action("Velja bakgrunn",()=>{var dialog=new OpenFileDialog{Filter="Bakgrunnsmynd|*.png;*.jpg;*.jpeg"};if(dialog.ShowDialog(skinEditor)==true){var info=new FileInfo(dialog.FileName);if(info.Length>8388608)throw new InvalidDataException("Myndin má mest vera 8 MB.");
            // SkinFiles.Image is called before any asset is removed, so if it throws, the draft
            // keeps its old background. All three background names are cleared so only one
            // remains. For example, picking Photo.JPG after a PNG removes background.png and
            // stores background.jpg.
            var data=File.ReadAllBytes(dialog.FileName);SkinFiles.Image(data);foreach(var name in new[]{"background.png","background.jpg","background.jpeg"})draft.Assets.Remove(name);
            draft.Assets["background"+Path.GetExtension(dialog.FileName).ToLowerInvariant()]=data;draft.useArtwork=true;refresh();}});
        // Each box is re-parsed before writing, because an invalid box never reaches the draft. A
        // bad entry throws here, the action wrapper shows the error, and no file is written.
        action("Flytja út",()=>{var dialog=new SaveFileDialog{Filter="Alroza skin|*.skagaskin",DefaultExt=".skagaskin",FileName="Mitt skin.skagaskin"};if(dialog.ShowDialog(skinEditor)==true){foreach(var field in fields)SkinFiles.Color(field.Value.Text);SkinFiles.Write(dialog.FileName,draft);message.Text="Skin-pakki vistaður. Hann inniheldur stillingar og myndir.";}});
        // The draft is applied first so the classic window opens in the draft's colors. An
        // uncommitted close still reverts it.
        action("Classic-gluggi",()=>{ApplySkin(draft);ShowClassicSkin();});
        // committed is set before Close, so the Closed handler keeps the saved draft instead of
        // reapplying original.
        action("Nota í forskoðun",()=>{foreach(var field in fields)SkinFiles.Color(field.Value.Text);SaveSkin(draft);committed=true;skinEditor.Close();});
        action("Hætta við",()=>skinEditor.Close());
        skinEditor.KeyDown+=(s,e)=>{if(e.Key==Key.Escape)skinEditor.Close();};
        // The close button, Escape and the cancel action all end here. Clearing skinEditor allows
        // a fresh editor next time, and an uncommitted session reapplies original.
        skinEditor.Closed+=(s,e)=>{skinEditor=null;if(!committed)ApplySkin(original);};
        // The draft is previewed once before the window appears, so the window opens already
        // showing it.
        previewDraft();skinEditor.Show();
    }
    // --- CLASSIC SKIN ---
    BitmapSource Crop(BitmapSource bitmap, int x, int y, int width, int height) {
        // Returns null when the region does not fit inside the bitmap. For example, x = 200 with
        // width 100 on a 275-pixel-wide bitmap needs 300 pixels, so the result is null. The
        // cropped bitmap is frozen, which makes it read-only and shareable.
        if (bitmap == null || bitmap.PixelWidth < x + width || bitmap.PixelHeight < y + height) return null;
        var cropped = new CroppedBitmap(bitmap, new Int32Rect(x, y, width, height));
        cropped.Freeze(); return cropped;
    }
    ControlTemplate ClassicSlider() {
        // PART_Track is the part name a Slider template needs for its Track. The filled part left
        // of the thumb uses SkinAccent, the rest shows the SkinBorder line, and DynamicResource
        // keeps both in step with later skin changes.
        return (ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Slider'><Grid Height='10' Background='Transparent'><Border Height='3' VerticalAlignment='Center' CornerRadius='2' Background='{DynamicResource SkinBorder}'/><Track x:Name='PART_Track' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'><Track.DecreaseRepeatButton><RepeatButton Command='Slider.DecreaseLarge'><RepeatButton.Template><ControlTemplate><Border Height='3' CornerRadius='2' Background='{DynamicResource SkinAccent}'/></ControlTemplate></RepeatButton.Template></RepeatButton></Track.DecreaseRepeatButton><Track.Thumb><Thumb><Thumb.Template><ControlTemplate><Border Width='9' Height='10' CornerRadius='2' Background='{DynamicResource SkinAccent}'/></ControlTemplate></Thumb.Template></Thumb></Track.Thumb><Track.IncreaseRepeatButton><RepeatButton Command='Slider.IncreaseLarge'><RepeatButton.Template><ControlTemplate><Border Background='Transparent'/></ControlTemplate></RepeatButton.Template></RepeatButton></Track.IncreaseRepeatButton></Track></Grid></ControlTemplate>");
    }
    /// <summary>
    /// classicCanvas must already exist, so this is for use while building the classic window.
    /// Width and height apply only to a FrameworkElement, and any other UIElement is just
    /// positioned.
    /// </summary>
    void ClassicAt(UIElement element, double x, double y, double width, double height) {
        Canvas.SetLeft(element, x); Canvas.SetTop(element, y);
        if (element is FrameworkElement) { ((FrameworkElement)element).Width = width; ((FrameworkElement)element).Height = height; }
        classicCanvas.Children.Add(element);
    }
    /// <summary>
    /// Rebuilds the classic layout only while its window is open, so skin changes made with no
    /// classic window open do nothing here.
    /// </summary>
    void UpdateClassicSkin() { if (classicWindow != null) BuildClassicSkin(); }
    void ShowClassicSkin() {
        // A single classic window is kept. A second call activates it, because classicWindow stays
        // non-null until its Closed handler runs.
        if (classicWindow != null) { classicWindow.Activate(); return; }
        classicWindow = new Window {Title="Alroza Spilarinn · Classic", Width=550, Height=696, MinWidth=275, MinHeight=348, WindowStyle=WindowStyle.None, Owner=window, WindowStartupLocation=WindowStartupLocation.CenterOwner, ResizeMode=ResizeMode.CanResizeWithGrip, Background=B(activeSkin.background), Resources=window.Resources};
        BuildClassicSkin();
        classicTimer = new DispatcherTimer {Interval=TimeSpan.FromMilliseconds(250)};
        // Shows the current track's name when current is a valid index into tracks, and otherwise
        // the default title. Nothing is updated once closing is set.
        classicTimer.Tick+=(s,e)=>{if(closing)return;classicTitle.Text=current>=0&&current<tracks.Count?tracks[current].Name:"Alroza Spilarinn · Classic";classicTime.Text=Clock(vlc.Time);classicCount.Text=tracks.Count+" lög";};
        classicTimer.Start();
        // Stopping the timer and nulling the fields lets the next ShowClassicSkin build a new
        // window, and makes UpdateClassicSkin skip rebuilding.
        classicWindow.Closed+=(s,e)=>{classicTimer.Stop();classicWindow=null;classicCanvas=null;};
        classicWindow.KeyDown+=(s,e)=>{if(e.Key==Key.Escape)classicWindow.Close();};
        classicWindow.Show();
    }
}
