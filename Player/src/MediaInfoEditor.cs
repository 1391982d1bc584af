/*
 * Shows a borderless, skin-themed window with a media source's tags, cover art and technical
 * details, and lets the user edit and save them. The constructor builds three tabs. The first two
 * hold one text box per entry in MediaTags.Fields, split by General, and the third holds technical
 * text. On Loaded it reads the tags off the UI thread and hands them to LoadDocument. Text edits
 * and cover actions set Dirty, and RefreshSave enables saving only when a document is loaded,
 * editable, changed and not busy. SaveAsync passes the field texts and cover draft to the SaveTags
 * delegate, then rereads the file and reloads the form; Busy and dismissed keep closing and late
 * async results from colliding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

public class MediaInfoEditor : Window
{
    /// <summary>
    /// Fixed-height preview; the enlarge popup reuses its Source, so whatever is shown here is what
    /// Enlarge opens.
    /// </summary>
    public readonly Image CoverImage = new Image { Stretch = Stretch.Uniform, Height = 190 };
    public readonly TextBox TechnicalText = new TextBox { IsReadOnly = true, TextWrapping = System.Windows.TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, FontSize = 13 };
    /// <summary>
    /// Null until LoadDocument first runs; RefreshSave tests LoadedDocument before reading it,
    /// relying on short-circuit evaluation.
    /// </summary>
    public TagDocument Document;
    /// <summary>
    /// Keyed by TagField.Key, which the constructor also uses as a TagLib.Tag property name; these
    /// keys become the keys of the map handed to SaveTags.
    /// </summary>
    public Dictionary<string, TextBox> Fields = new Dictionary<string, TextBox>();
    /// <summary>
    /// Cover bytes to be saved; when CoverChanged is true, null here means the front cover should
    /// be removed.
    /// </summary>
    public byte[] DraftCover;
    public bool CoverChanged, Dirty, Busy, LoadedDocument;
    public Button SaveButton;
    public TextBlock Status;
    /// <summary>
    /// Supplied by the caller and given the loaded document, each field key with its current text,
    /// the cover-changed flag and the draft cover bytes; the returned string is shown as the
    /// prior-file location. While it is null, SaveAsync does nothing.
    /// </summary>
    public Func<TagDocument, Dictionary<string, string>, bool, byte[], System.Threading.Tasks.Task<string>> SaveTags;
    /// <summary>
    /// dismissed is set once the window has closed so async continuations stop touching it; loading
    /// stops TextChanged from marking edits while LoadDocument fills the boxes.
    /// </summary>
    bool dismissed, loading;
    StackPanel coverControls;
    TextBlock origin;
    string source;

    public MediaInfoEditor(Window owner, string mediaSource, StreamSnapshot snapshot, System.Windows.Media.ImageSource image)
    {
        source = mediaSource;
        Title = "Alroza Spilarinn · Lagaupplýsingar";
        Width = 960; Height = 790; MinWidth = 720; MinHeight = 540; MaxHeight = SystemParameters.WorkArea.Height;
        Owner = owner; WindowStyle = WindowStyle.None; WindowStartupLocation = WindowStartupLocation.CenterOwner; Resources = owner.Resources;
        ResizeMode = ResizeMode.CanResizeWithGrip; SetResourceReference(BackgroundProperty, "SkinBackground"); SetResourceReference(ForegroundProperty, "SkinText"); FontFamily = owner.FontFamily;
        CoverImage.Source = image;

        var outer = new Border { Padding = new Thickness(23), BorderThickness = new Thickness(1) };
        outer.SetResourceReference(Border.BorderBrushProperty, "SkinBorder");
        Content = outer;
        var root = new DockPanel();
        outer.Child = root;
        var title = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
        var close = new Button { Content = "×", Width = 36, Padding = new Thickness(0), ToolTip = "Loka" };
        DockPanel.SetDock(close, Dock.Right);
        title.Children.Add(close);
        title.Children.Add(new TextBlock { Text = "Lagaupplýsingar", FontSize = 25, FontWeight = FontWeights.SemiBold });
        // Lets the title bar drag the window, except when the press lands inside a button, where
        // DragMove would swallow the close click.
        title.MouseLeftButtonDown += delegate(object s, System.Windows.Input.MouseButtonEventArgs e) { if (AncestorButton(e.OriginalSource as DependencyObject) == null) DragMove(); };
        close.Click += delegate { Close(); };
        DockPanel.SetDock(title, Dock.Top);
        root.Children.Add(title);

        var bottom = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
        Status = new TextBlock { Text = "Les lagaupplýsingar…", TextWrapping = System.Windows.TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 0, 0, 10) };
        Status.SetResourceReference(ForegroundProperty, "SkinMuted");
        bottom.Children.Add(Status);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        SaveButton = new Button { Content = "Vista breytingar", IsEnabled = false, Padding = new Thickness(20, 9, 20, 9) };
        var cancel = new Button { Content = "Loka", Padding = new Thickness(18, 9, 18, 9), Margin = new Thickness(10, 0, 0, 0) };
        cancel.Click += delegate { Close(); };
        actions.Children.Add(SaveButton); actions.Children.Add(cancel);
        bottom.Children.Add(actions);
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);

        var path = new TextBlock { Text = StreamSnapshot.SafeSource(source), FontSize = 11, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 0, 12), ToolTip = StreamSnapshot.SafeSource(source) };
        path.SetResourceReference(ForegroundProperty, "SkinMuted");
        DockPanel.SetDock(path, Dock.Top);
        root.Children.Add(path);

        var tabs = new TabControl { BorderThickness = new Thickness(0), Background = System.Windows.Media.Brushes.Transparent };
        tabs.SetResourceReference(ForegroundProperty, "SkinText");
        // Replaces the default template with a bare dock: tab strip on top, selected page below,
        // without the standard border chrome.
        tabs.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='TabControl'><DockPanel><TabPanel DockPanel.Dock='Top' IsItemsHost='True' Margin='0,0,0,5'/><ContentPresenter ContentSource='SelectedContent'/></DockPanel></ControlTemplate>");
        var tabStyle = new Style(typeof(TabItem));
        // Resolved once from the owner's resources (white if absent or not a brush); the
        // ContentPresenter in the template below sets its own foreground dynamically.
        tabStyle.Setters.Add(new System.Windows.Setter(ForegroundProperty, WindowBrush(owner, "SkinMuted")));
        tabStyle.Setters.Add(new System.Windows.Setter(TemplateProperty, (ControlTemplate)System.Windows.Markup.XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='TabItem'><Border x:Name='Tab' Background='{DynamicResource SkinPanel}' BorderBrush='{DynamicResource SkinBorder}' BorderThickness='1' CornerRadius='9' Margin='0,0,8,0' Padding='15,10'><ContentPresenter ContentSource='Header' TextElement.Foreground='{DynamicResource SkinMuted}'/></Border><ControlTemplate.Triggers><Trigger Property='IsSelected' Value='True'><Setter TargetName='Tab' Property='Background' Value='{DynamicResource SkinSelection}'/><Setter TargetName='Tab' Property='BorderBrush' Value='{DynamicResource SkinAccent}'/></Trigger><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Tab' Property='Opacity' Value='0.8'/></Trigger></ControlTemplate.Triggers></ControlTemplate>")));
        tabs.ItemContainerStyle = tabStyle;
        root.Children.Add(tabs);
        // The first pass builds the general tab with an extra 240-wide cover column; the second
        // pass builds the fields-only tab.
        foreach (bool general in new[] { true, false })
        {
            var page = new Grid { Margin = new Thickness(0, 14, 0, 0) };
            page.ColumnDefinitions.Add(new ColumnDefinition());
            if (general) page.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240) });
            var fields = new Grid { Margin = new Thickness(0, 0, general ? 20 : 0, 0) };
            fields.ColumnDefinitions.Add(new ColumnDefinition());
            fields.ColumnDefinitions.Add(new ColumnDefinition());
            int i = 0;
            foreach (TagField field in MediaTags.Fields.Where(f => f.General == general))
            {
                // Fields flow two per row: index i goes to row i/2, column i%2, and a row is added
                // on each even index. For example, i=4 starts row 2 in column 0 and i=5 fills row
                // 2 in column 1; the 7-unit inner margins give a 14-unit gutter.
                if (i % 2 == 0) fields.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var panel = new StackPanel { Margin = new Thickness(i % 2 == 0 ? 0 : 7, 0, i % 2 == 0 ? 7 : 0, 12) };
                var label = new TextBlock { Text = field.Label, FontSize = 11, Margin = new Thickness(0, 0, 0, 5) };
                label.SetResourceReference(ForegroundProperty, "SkinMuted");
                panel.Children.Add(label);
                // Boxes start read-only and become editable only when a loaded document reports
                // CanEdit. Tag properties of type string[] get the semicolon-separator hint as
                // their tooltip.
                var value = new TextBox { MinHeight = 32, IsReadOnly = true, MaxLength = 131072, ToolTip = typeof(TagLib.Tag).GetProperty(field.Key).PropertyType == typeof(string[]) ? "Aðskildu fleiri en eitt gildi með ;" : field.Label };
                value.SetResourceReference(ForegroundProperty, "SkinText");
                // These three keys get taller, wrapping, multi-line boxes.
                if (field.Key == "Comment" || field.Key == "Lyrics" || field.Key == "Description") { value.Height = 82; value.AcceptsReturn = true; value.TextWrapping = System.Windows.TextWrapping.Wrap; value.VerticalScrollBarVisibility = ScrollBarVisibility.Auto; }
                // Counts as an edit only after a document is loaded and not while LoadDocument is
                // writing values.
                value.TextChanged += delegate { if (!loading && LoadedDocument) { Dirty = true; RefreshSave(); } };
                Fields[field.Key] = value;
                panel.Children.Add(value);
                Grid.SetRow(panel, i / 2);
                Grid.SetColumn(panel, i % 2);
                fields.Children.Add(panel);
                i++;
            }
            page.Children.Add(new ScrollViewer { Content = fields, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            if (general)
            {
                var right = new StackPanel { Margin = new Thickness(10, 0, 0, 0) };
                var coverShell = new Border { Padding = new Thickness(10), Child = CoverImage, Background = System.Windows.Media.Brushes.Transparent };
                right.Children.Add(coverShell);
                origin = new TextBlock { Text = "Plötuumslag / mynd miðils", TextWrapping = System.Windows.TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(0, 10, 0, 10) };
                origin.SetResourceReference(ForegroundProperty, "SkinMuted");
                right.Children.Add(origin);
                var zoom = new Button { Content = "Opna mynd", Margin = new Thickness(0, 0, 0, 8) };
                zoom.Click += delegate { Enlarge(); };
                right.Children.Add(zoom);
                coverControls = new StackPanel { IsEnabled = false };
                var choose = new Button { Content = "Velja plötuumslag…", Margin = new Thickness(0, 0, 0, 8) };
                var remove = new Button { Content = "Fjarlægja framhlið" };
                choose.Click += delegate { ChooseCover(); };
                // Clears the draft and flags the change, so the next save asks SaveTags to drop
                // the front cover.
                remove.Click += delegate { DraftCover = null; CoverChanged = true; CoverImage.Source = null; origin.Text = "Framhlið verður fjarlægð við vistun."; Dirty = true; RefreshSave(); };
                coverControls.Children.Add(choose); coverControls.Children.Add(remove);
                right.Children.Add(coverControls);
                var note = new TextBlock { Text = "Fleiri flytjendur eða tegundir: aðskildu með ;\n\nBreytingar vistast í lagaskrána. Afrit af fyrri skrá verður varðveitt við hlið hennar.", TextWrapping = System.Windows.TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(0, 18, 0, 0) };
                note.SetResourceReference(ForegroundProperty, "SkinMuted"); right.Children.Add(note);
                var scroll = new ScrollViewer { Content = right, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
                Grid.SetColumn(scroll, 1); page.Children.Add(scroll);
            }
            tabs.Items.Add(new TabItem { Header = general ? "Almennt" : "Fleiri upplýsingar", Content = page, Padding = new Thickness(15, 9, 15, 9) });
        }
        // Initial technical text comes from the snapshot alone; LoadDocument may later prepend the
        // document's own details.
        TechnicalText.Text = snapshot.Details(source);
        tabs.Items.Add(new TabItem { Header = "Snið og streymi", Content = TechnicalText, Padding = new Thickness(15, 9, 15, 9) });
        SaveButton.Click += async delegate { await SaveAsync(); };
        // Escape still goes through the Closing guard. Ctrl+S is marked Handled so the key does
        // not reach the focused box; the bitwise modifier test also accepts Ctrl with other
        // modifiers held.
        KeyDown += async delegate(object s, System.Windows.Input.KeyEventArgs e) { if (e.Key == System.Windows.Input.Key.Escape) Close(); else if (e.Key == System.Windows.Input.Key.S && (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) != 0) { e.Handled = true; await SaveAsync(); } };
        // Closing is refused outright while a save is running; with unsaved edits, any answer but
        // Yes keeps the window open.
        Closing += delegate(object s, System.ComponentModel.CancelEventArgs e) { if (Busy) { e.Cancel = true; return; } if (Dirty && MessageBox.Show(this, "Loka án þess að vista breytingarnar?", "Alroza Spilarinn", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) e.Cancel = true; };
        Closed += delegate { dismissed = true; };
        Loaded += async delegate
        {
            // The read runs on the thread pool and resumes on the UI thread. If the window closed
            // meanwhile, the result is dropped; on failure the message goes to Status and the form
            // stays read-only with Save disabled.
            try { TagDocument read = await System.Threading.Tasks.Task.Run(() => MediaTags.Read(source)); if (!dismissed) LoadDocument(read, snapshot); }
            catch (Exception error) { if (!dismissed) Status.Text = error.Message; }
        };
    }

    static System.Windows.Media.Brush WindowBrush(Window owner, string key)
    {
        return owner.Resources[key] as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.White;
    }

    static Button AncestorButton(System.Windows.DependencyObject node)
    {
        // Walks up visual parents, switching to the logical parent for non-visual nodes, until it
        // finds a button or runs out of parents.
        while (node != null) { if (node is Button) return (Button)node; node = node is Visual ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node); }
        return null;
    }

    public void LoadDocument(TagDocument document, StreamSnapshot snapshot)
    {
        loading = true;
        Document = document; DraftCover = document.Cover; CoverChanged = false;
        // Fallback positions in the snapshot, used only when the document has no value for a key;
        // keys missing from both get an empty string.
        var snapshotSlots = new Dictionary<string, int> {
            { "Title", 0 }, { "Performers", 1 }, { "Album", 4 }, { "Year", 8 }, { "Genres", 2 }, { "Track", 5 }, { "TrackCount", 17 }, { "Disc", 24 }, { "DiscCount", 25 }, { "Publisher", 13 }, { "Copyright", 3 }, { "AlbumArtists", 23 }, { "Comment", 6 }
        };
        foreach (var pair in Fields)
        {
            string value; int part;
            // Precedence is document value, then snapshot slot, then empty text.
            pair.Value.Text = document.Values.TryGetValue(pair.Key, out value) ? value : snapshotSlots.TryGetValue(pair.Key, out part) ? snapshot.At(part) : "";
            pair.Value.IsReadOnly = !document.CanEdit;
        }
        // A cover that fails to decode is ignored, and a null cover leaves the current preview
        // untouched.
        if (document.Cover != null) { try { CoverImage.Source = MediaTags.DecodeCover(document.Cover); } catch { } }
        origin.Text = document.CoverOrigin.Length == 0 ? "Plötuumslag / mynd miðils" : document.CoverOrigin;
        coverControls.IsEnabled = document.CanEdit;
        Status.Text = document.CanEdit ? "Breyttu upplýsingum eða umslagi og veldu Vista breytingar." : document.Error;
        // Dirty is cleared after the boxes are filled and loading is reset last, so the writes
        // above never count as user edits.
        Dirty = false; LoadedDocument = true; loading = false; RefreshSave();
        if (!string.IsNullOrEmpty(document.Technical)) TechnicalText.Text = document.Technical + "\n\n" + snapshot.Details(source);
    }

    void RefreshSave()
    {
        // All four conditions must hold; LoadedDocument comes first so Document is never read
        // before a load.
        SaveButton.IsEnabled = LoadedDocument && Document.CanEdit && Dirty && !Busy;
    }

    void ChooseCover()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Velja plötuumslag", Filter = "Plötuumslag (JPG, PNG)|*.jpg;*.jpeg;*.png" };
        if (dialog.ShowDialog(this) != true) return;
        // If reading or decoding the file throws, the message goes to Status and CoverChanged and
        // Dirty keep their previous values.
        try { DraftCover = MediaTags.ReadCover(dialog.FileName); CoverImage.Source = MediaTags.DecodeCover(DraftCover); origin.Text = Path.GetFileName(dialog.FileName) + " · óvistað"; CoverChanged = true; Dirty = true; RefreshSave(); }
        catch (Exception error) { Status.Text = error.Message; }
    }

    void Enlarge()
    {
        // Nothing to enlarge when there is no preview.
        if (CoverImage.Source == null) return;
        // Shares this window's resources so the dynamic skin keys resolve; shown modally over the
        // editor.
        var popup = new Window { Title = "Alroza Spilarinn · Plötuumslag", Owner = this, WindowStyle = WindowStyle.None, Width = 640, Height = 690, MaxHeight = SystemParameters.WorkArea.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, Resources = Resources };
        popup.SetResourceReference(BackgroundProperty, "SkinBackground");
        var dock = new DockPanel { Margin = new Thickness(18) };
        var close = new Button { Content = "×  Loka", HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 0, 0, 12) };
        close.Click += delegate { popup.Close(); }; DockPanel.SetDock(close, Dock.Top); dock.Children.Add(close);
        dock.Children.Add(new Image { Source = CoverImage.Source, Stretch = Stretch.Uniform }); popup.Content = dock;
        popup.KeyDown += delegate(object s, System.Windows.Input.KeyEventArgs e) { if (e.Key == System.Windows.Input.Key.Escape) popup.Close(); };
        popup.ShowDialog();
    }

    public async System.Threading.Tasks.Task SaveAsync()
    {
        // Reusing the button's enabled state applies RefreshSave's conditions to Ctrl+S as well,
        // so a second save cannot start while Busy.
        if (!SaveButton.IsEnabled || SaveTags == null) return;
        // Locks every input before awaiting; Busy is set ahead of RefreshSave so the button
        // disables immediately.
        Busy = true; coverControls.IsEnabled = false; foreach (var field in Fields.Values) field.IsReadOnly = true; RefreshSave(); Status.Text = "Vista og sannreyni breytingar…";
        try
        {
            // The field texts are captured at this moment; the returned string is shown after the
            // reload.
            string backup = await SaveTags(Document, Fields.ToDictionary(p => p.Key, p => p.Value.Text), CoverChanged, DraftCover);
            // Rereading shows what the file actually holds after the write.
            TagDocument read = await System.Threading.Tasks.Task.Run(() => MediaTags.Read(source));
            // Reloads with a new StreamSnapshot instead of the construction-time one, then
            // replaces LoadDocument's status text with the save message.
            if (!dismissed) { LoadDocument(read, new StreamSnapshot()); Status.Text = "Vistað í lagaskrána. Fyrri skrá: " + backup; }
        }
        catch (Exception error) { if (!dismissed) Status.Text = "Ekki vistað: " + error.Message; }
        finally { Busy = false; if (!dismissed) { coverControls.IsEnabled = Document.CanEdit; foreach (var field in Fields.Values) field.IsReadOnly = !Document.CanEdit; RefreshSave(); } }
    }
}
