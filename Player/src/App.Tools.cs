/*
 * Adds the creator's panel layout editor and the advanced tool windows: track and sync settings,
 * the A–B loop and sleep timer, and file conversion or stream recording. The layout editor works
 * on a copy of the active skin whose panel rectangles are fractions of the canvas, and it restores
 * the old skin unless the user confirms. The playback tools only set the shared fields loopStart,
 * loopEnd, loopSection and sleepAt, and TickPlaybackTools acts on them whenever it is called.
 * Export runs MediaExport.Run on a worker task and sends every progress or result update back
 * through the dialog's dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Linq;
using Microsoft.Win32;
using System.Windows.Media.Effects;

internal partial class App
{
    /// <summary>
    /// Works only in creator mode and leaves video fullscreen first. before is a snapshot of the
    /// skin and draft is the copy being edited. Closing the window any way other than the confirm
    /// button, including the title-bar close, reapplies before after ShowDialog returns.
    /// </summary>
    private void EditPanelLayout()
    {
        if (!creatorMode) return;
        if (videoFullscreen) SetVideoFullscreen(false);
        SkinDefinition before = activeSkin.Copy();
        SkinDefinition draft = before.Copy(); bool saved = false;
        Window dialog = new Window { Owner = window, Title = "Raða svæðum · Alroza Skin Creator", Width = 920, Height = 650, MinWidth = 600, MinHeight = 400, WindowStartupLocation = WindowStartupLocation.CenterOwner, Resources = window.Resources };
        dialog.SetResourceReference(Control.BackgroundProperty, "SkinBackground"); dialog.SetResourceReference(Control.ForegroundProperty, "SkinText");
        DockPanel root = new DockPanel { Margin = new Thickness(14) };
        TextBlock hint = new TextBlock { Text = "Dragðu svæðin til. Dragðu ↘ í neðra hægra horninu til að breyta stærð.", Margin = new Thickness(0,0,0,12), TextWrapping = TextWrapping.Wrap };
        DockPanel.SetDock(hint, Dock.Top); root.Children.Add(hint);
        StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0,10,0,0) }; DockPanel.SetDock(actions, Dock.Bottom); root.Children.Add(actions);
        Canvas canvas = new Canvas { ClipToBounds = true, Background = new SolidColorBrush(Color.FromRgb(16, 32, 43)) }; root.Children.Add(canvas); dialog.Content = root;
        Action redraw = null;
        redraw = delegate {
            // Each layout entry is {x, y, width, height} as fractions of the canvas. The whole
            // canvas is rebuilt on every call, and originalLayout is used while the draft has no
            // layout of its own.
            canvas.Children.Clear(); double[][] layout = draft.layout ?? originalLayout;
            for (int i = 0; i < layout.Length; i++) {
                // index is copied per iteration so each block's drag handlers edit their own entry
                // and not the final value of i.
                int index = i; Grid block = new Grid();
                // PanelNames must have at least as many entries as the layout.
                Thumb move = new Thumb { Cursor = Cursors.SizeAll, Template = LayoutThumbTemplate(PanelNames[i]) };
                Thumb resize = new Thumb { Width = 25, Height = 25, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Cursor = Cursors.SizeNWSE, Template = LayoutThumbTemplate("↘") };
                block.Children.Add(move); block.Children.Add(resize); canvas.Children.Add(block);
                // Raises the clicked block above all others so the panel being dragged stays
                // visible over any it overlaps.
                block.PreviewMouseDown += delegate { foreach (UIElement child in canvas.Children) Panel.SetZIndex(child, 0); Panel.SetZIndex(block, 1); };
                PositionPanel(block, layout[i], canvas.ActualWidth, canvas.ActualHeight);
                move.DragDelta += delegate(object sender, DragDeltaEventArgs change) { DragLayoutPanel(draft, index, block, canvas, change, false); };
                resize.DragDelta += delegate(object sender, DragDeltaEventArgs change) { DragLayoutPanel(draft, index, block, canvas, change, true); };
            }
        };
        // redraw runs only here, so the blocks first appear once the canvas has a real size, and
        // later they are rescaled whenever the dialog is resized.
        canvas.SizeChanged += delegate { redraw(); };
        // saved is set before Close so the check after ShowDialog does not revert the confirmed
        // draft.
        actions.Children.Add(CreatorButton("Nota í forskoðun", delegate { ApplySkin(draft); saved = true; dialog.Close(); }));
        // Clearing draft.layout returns to originalLayout, and the next drag clones it again. If
        // the user then cancels, the skin from before is still restored.
        actions.Children.Add(CreatorButton("Upprunaleg röðun", delegate { draft.layout = null; ApplySkin(draft); redraw(); }));
        actions.Children.Add(CreatorButton("Hætta við", delegate { dialog.Close(); }));
        dialog.ShowDialog(); if (!saved) ApplySkin(before);
    }
    /// <summary>
    /// Builds a Thumb template of a rounded border with centred white text. It is used both for the
    /// panel body and for the ↘ resize handle.
    /// </summary>
    private ControlTemplate LayoutThumbTemplate(string label)
    {
        FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(31, 61, 75)));
        border.SetValue(Border.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(108, 188, 175)));
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1)); border.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
        FrameworkElementFactory text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetValue(TextBlock.TextProperty, label); text.SetValue(TextBlock.ForegroundProperty, Brushes.White);
        text.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(text); return new ControlTemplate(typeof(Thumb)) { VisualTree = border };
    }
    /// <summary>
    /// Changes the draft in place and repositions only this block without a full redraw. Nothing
    /// reaches the live skin until the user confirms.
    /// </summary>
    private void DragLayoutPanel(SkinDefinition draft, int index, Grid block, Canvas canvas, DragDeltaEventArgs change, bool resize)
    {
        // The first drag deep-copies originalLayout, because each inner array is cloned, so edits
        // never change the original rectangles.
        if (draft.layout == null) draft.layout = originalLayout.Select(original => (double[])original.Clone()).ToArray();
        // Pixel deltas become fractions. For example, dragging 40 px on an 800 px wide canvas
        // gives dx = 0.05.
        double dx = change.HorizontalChange / canvas.ActualWidth, dy = change.VerticalChange / canvas.ActualHeight;
        double[] position = draft.layout[index];
        // Resizing keeps the width at least 0.08 and the height at least 0.06, but never more than
        // the room left to the right or bottom edge. Moving clamps x to [0, 1 − width]. For
        // example, x 0.7, width 0.25, dx 0.1 gives min(0.75, 0.8) = 0.75, so the panel stops flush
        // with the right edge.
        if (resize) { position[2] = Math.Min(1 - position[0], Math.Max(0.08, position[2] + dx)); position[3] = Math.Min(1 - position[1], Math.Max(0.06, position[3] + dy)); }
        else { position[0] = Math.Max(0, Math.Min(1 - position[2], position[0] + dx)); position[1] = Math.Max(0, Math.Min(1 - position[3], position[1] + dy)); }
        PositionPanel(block, position, canvas.ActualWidth, canvas.ActualHeight);
    }
    /// <summary>
    /// Keeps the library file in the same folder as the session file.
    /// </summary>
    private string LibraryPath { get { return Path.Combine(Path.GetDirectoryName(sessionPath), "library.json"); } }
    /// <summary>
    /// Wraps a WPF window handle as a WinForms owner so WinForms dialogs can be parented to it. The
    /// handle is read once in the constructor, so the window must already have its native handle.
    /// </summary>
    private sealed class ColorDialogOwner : System.Windows.Forms.IWin32Window
    {
        public IntPtr Handle { get; private set; }
        public ColorDialogOwner(Window window) { Handle = new WindowInteropHelper(window).Handle; }
    }
    /// <summary>
    /// Builds a borderless window. Because it has no title bar, it supplies its own × button and
    /// lets the heading drag the window. The caller fills content, which comes back through the out
    /// parameter, and then shows the dialog. The shared Resources give it the main window's styles.
    /// </summary>
    private Window AdvancedWindow(string title, int height, out StackPanel content)
    {
        Window dialog = new Window { Title = "Alroza Spilarinn · " + title, Owner = window, Width = 620, Height = height, MinWidth = 380, MinHeight = 300, WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.CanResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = B("#10222D"), Foreground = B("#E7F2F4") };
        dialog.Resources = window.Resources;
        DockPanel root = new DockPanel { Margin = new Thickness(16) };
        DockPanel header = new DockPanel { Margin = new Thickness(0,0,0,12) };
        Button close = new Button { Content = "×", Padding = new Thickness(12,4,12,4), HorizontalAlignment = HorizontalAlignment.Right }; close.Click += delegate { dialog.Close(); }; DockPanel.SetDock(close, Dock.Right); header.Children.Add(close);
        TextBlock heading = new TextBlock { Text = title, FontSize = 21, VerticalAlignment = VerticalAlignment.Center }; heading.MouseLeftButtonDown += delegate { dialog.DragMove(); }; header.Children.Add(heading); DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
        content = new StackPanel(); root.Children.Add(new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        dialog.Content = root; return dialog;
    }
    /// <summary>
    /// The handlers in this file report bad input by throwing. Each click goes through Safe, which
    /// receives those exceptions.
    /// </summary>
    private Button ToolButton(string title, Action action) { Button button = new Button { Content = title, Margin = new Thickness(0,5,0,5), Padding = new Thickness(12,10,12,10), HorizontalContentAlignment = HorizontalAlignment.Left }; button.Click += delegate { Safe(action); }; return button; }
    private void ShowAdvanced()
    {
        // The hub is modeless, and each button opens its own tool window.
        StackPanel content; Window dialog = AdvancedWindow("Safn og verkfæri", 500, out content);
        content.Children.Add(ToolButton("Endurtekning A–B og svefntími", ShowPlaybackTools));
        // The library window is modal, so its task has ended when BrowseLibrary returns; GetResult
        // hands any failure, such as an unreadable library.json, to Safe.
        content.Children.Add(ToolButton("Miðlasafn og bókamerki", () => BrowseLibrary().GetAwaiter().GetResult()));
        content.Children.Add(ToolButton("Hljóðrásir, skjátextar og samstilling", ShowTracks));
        content.Children.Add(ToolButton("Umbreyta núverandi skrá", delegate { StartExport(false); }));
        content.Children.Add(ToolButton("Vista núverandi streymi", delegate { StartExport(true); }));
        content.Children.Add(new TextBlock { Text = "Upprunalegar skrár haldast óbreyttar við umbreytingu. Streymi er vistað sem TS. Aðgerðirnar sýna framvindu og má stöðva.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,12,0,0) });
        dialog.Show();
    }
    private void ShowTracks()
    {
        // Needs a current item because the track lists come from the loaded media.
        if (current < 0) throw new Exception("Spilaðu miðil fyrst.");
        StackPanel content; Window dialog = AdvancedWindow("Rásir og samstilling", 480, out content);
        // Runs twice: first for audio tracks, then for subtitle tracks, using the same controls.
        foreach (bool subtitle in new bool[] { false, true })
        {
            content.Children.Add(new TextBlock { Text = subtitle ? "Skjátextarás" : "Hljóðrás", Margin = new Thickness(0,10,0,5) });
            MediaTrackChoice[] choices = vlc.TrackChoices(subtitle);
            ComboBox combo = new ComboBox { ItemsSource = choices, Margin = new Thickness(0,0,0,10) };
            int selected = subtitle ? VLC.libvlc_video_get_spu(vlc.Player) : VLC.libvlc_audio_get_track(vlc.Player);
            // Preselects the track libVLC reports as active. If no choice has that Id, the combo
            // starts empty.
            combo.SelectedItem = choices.FirstOrDefault(x => x.Id == selected);
            // A new selection is applied at once. libVLC returns nonzero when the track cannot be
            // set, and that becomes an error.
            combo.SelectionChanged += delegate { Safe(delegate { MediaTrackChoice choice = combo.SelectedItem as MediaTrackChoice; if (choice == null) return; int result = subtitle ? VLC.libvlc_video_set_spu(vlc.Player, choice.Id) : VLC.libvlc_audio_set_track(vlc.Player, choice.Id); if (result != 0) throw new Exception("Ekki tókst að velja rásina."); }); };
            content.Children.Add(combo);
        }
        content.Children.Add(new TextBlock { Text = "Seinkun hljóðs (ms)", Margin = new Thickness(0,10,0,5) });
        // libVLC delays are in microseconds and the box shows milliseconds, so 250000 µs appears
        // as "250".
        TextBox audio = new TextBox { Text = (VLC.libvlc_audio_get_delay(vlc.Player) / 1000.0).ToString(CultureInfo.InvariantCulture) };
        content.Children.Add(audio);
        content.Children.Add(new TextBlock { Text = "Seinkun skjátexta (ms)", Margin = new Thickness(0,10,0,5) });
        TextBox captions = new TextBox { Text = (VLC.libvlc_video_get_spu_delay(vlc.Player) / 1000.0).ToString(CultureInfo.InvariantCulture) };
        content.Children.Add(captions);
        content.Children.Add(ToolButton("Nota samstillingu", delegate {
            // A comma is turned into a dot, so both "12,5" and "12.5" parse. Values must lie
            // within ±600000 ms, which is ten minutes.
            double audioMs, captionsMs; if (!double.TryParse(audio.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out audioMs) || !double.TryParse(captions.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out captionsMs) || double.IsNaN(audioMs) || double.IsNaN(captionsMs) || Math.Abs(audioMs) > 600000 || Math.Abs(captionsMs) > 600000) throw new Exception("Sláðu inn seinkun á bilinu −600000 til 600000 ms.");
            // The old audio delay is kept so that a failed subtitle delay can undo the audio
            // change, leaving both delays as they were.
            long oldAudio = VLC.libvlc_audio_get_delay(vlc.Player);
            // Milliseconds are multiplied by 1000 back into microseconds.
            if (VLC.libvlc_audio_set_delay(vlc.Player, (long)(audioMs * 1000)) != 0) throw new Exception("Miðillinn studdi ekki hljóðsamstillinguna.");
            if (VLC.libvlc_video_set_spu_delay(vlc.Player, (long)(captionsMs * 1000)) != 0) { VLC.libvlc_audio_set_delay(vlc.Player, oldAudio); throw new Exception("Miðillinn studdi ekki skjátextasamstillinguna."); }
        }));
        dialog.Show();
    }
    private void ShowPlaybackTools()
    {
        StackPanel content; Window dialog = AdvancedWindow("Endurtekning og svefntími", 500, out content);
        TextBlock marks = new TextBlock { Margin = new Thickness(0,12,0,12) };
        // Shows "—" for an unset mark, which is negative, and adds "Virkt" while the loop is
        // active.
        Action refresh = delegate { marks.Text = "A: " + (loopStart < 0 ? "—" : Clock(loopStart)) + " · B: " + (loopEnd < 0 ? "—" : Clock(loopEnd)) + (loopSection ? " · Virkt" : ""); };
        content.Children.Add(marks); refresh();
        // Marking A or B turns the loop off, so a pair that is half re-marked never loops.
        content.Children.Add(ToolButton("Merkja A hér", delegate { if (current < 0 || vlc.Length <= 0) throw new Exception("Veldu miðil með þekktri lengd."); loopStart = vlc.Time; loopSection = false; refresh(); }));
        content.Children.Add(ToolButton("Merkja B hér", delegate { if (current < 0 || vlc.Length <= 0) throw new Exception("Veldu miðil með þekktri lengd."); loopEnd = vlc.Time; loopSection = false; refresh(); }));
        // B must lie more than 100 units of vlc.Time past A. Starting the loop seeks straight to
        // A.
        content.Children.Add(ToolButton("Endurtaka A–B", delegate { if (loopStart < 0 || loopEnd <= loopStart + 100) throw new Exception("Merktu A og síðan B á síðari stað í miðlinum."); loopSection = true; vlc.Seek(loopStart); refresh(); }));
        content.Children.Add(ToolButton("Hætta við endurtekningu", delegate { loopSection = false; refresh(); }));
        content.Children.Add(new TextBlock { Text = "Svefntími (mínútur)", Margin = new Thickness(0,12,0,6) });
        TextBox minutes = new TextBox { Text = "30" }; content.Children.Add(minutes);
        content.Children.Add(ToolButton("Stöðva eftir tímann", delegate {
            // Minutes are parsed in the current culture, unlike the delay boxes, and must be
            // between 1 and 1440, which is one day.
            double m; if (!double.TryParse(minutes.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out m) || double.IsNaN(m) || m < 1 || m > 1440) throw new Exception("Veldu 1–1440 mínútur.");
            sleepAt = DateTime.UtcNow.AddMinutes(m); Text("Status", "Spilun fer í hlé eftir " + m + " mínútur.");
        }));
        // DateTime.MinValue is the value meaning that no timer is set.
        content.Children.Add(ToolButton("Hætta við tímastilli", delegate { sleepAt = DateTime.MinValue; Text("Status", "Svefntími óvirkur."); }));
        dialog.Show();
    }
    private void TickPlaybackTools()
    {
        // When the timer expires it clears itself and the loop, so the A–B check below cannot
        // restart playback after the pause.
        if (sleepAt != DateTime.MinValue && DateTime.UtcNow >= sleepAt) { sleepAt = DateTime.MinValue; loopSection = false; VLC.libvlc_media_player_set_pause(vlc.Player, 1); Text("Status", "Svefntíminn er liðinn. Spilun sett í hlé."); }
        // Loops back when playback passes B, or when the media ended before reaching B. An ended
        // player has its source reloaded before the seek.
        if (loopSection && loopStart >= 0 && loopEnd > loopStart && (vlc.Time >= loopEnd || VLC.libvlc_media_player_get_state(vlc.Player) == VLC.libvlc_state_ended)) { if (VLC.libvlc_media_player_get_state(vlc.Player) == VLC.libvlc_state_ended) vlc.Load(tracks[current].Source); vlc.Seek(loopStart); ended = false; }
    }
    private void StartExport(bool recording)
    {
        // Recording needs a track of kind "STREYMI", and conversion needs a source that exists as
        // a local file.
        if (current < 0) throw new Exception("Opnaðu miðil fyrst.");
        string source = tracks[current].Source; if (recording && tracks[current].Kind != "STREYMI") throw new Exception("Veldu netstreymi til upptöku."); if (!recording && !File.Exists(source)) throw new Exception("Veldu staðbundna skrá til umbreytingar.");
        SaveFileDialog target = new SaveFileDialog { Title = recording ? "Vista streymi" : "Umbreyta miðli", Filter = recording ? "TS streymi|*.ts" : "MP4 myndband|*.mp4|WAV hljóð|*.wav|FLAC hljóð|*.flac", FileName = recording ? "Alroza-streymi.ts" : "Alroza-midlaskra.mp4" };
        // Cancelling the save dialog ends the operation without a message.
        if (target.ShowDialog(window) != true) return;
        StackPanel content; Window dialog = AdvancedWindow(recording ? "Upptaka streymis" : "Umbreyting miðils", 320, out content);
        TextBlock info = new TextBlock { Text = "Byrja…", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,10,0,10) }; content.Children.Add(info);
        ProgressBar progress = new ProgressBar { Minimum = 0, Maximum = 100, Height = 12, IsIndeterminate = true }; content.Children.Add(progress);
        // save is an int so the worker can read it atomically. finished stops late progress
        // updates and stops a later close from cancelling a run that has completed.
        CancellationTokenSource cancel = new CancellationTokenSource(); bool finished = false; int save = 0;
        if (recording) content.Children.Add(ToolButton("Stöðva og vista", delegate { Interlocked.Exchange(ref save, 1); }));
        Button cancelButton = ToolButton("Hætta við", delegate { cancel.Cancel(); }); content.Children.Add(cancelButton);
        // Closing the window during a run cancels the export.
        dialog.Closed += delegate { if (!finished) cancel.Cancel(); };
        // The format comes from the chosen extension, so "Clip.MP4" gives "mp4".
        string format = Path.GetExtension(target.FileName).TrimStart('.').ToLowerInvariant();
        if (!recording && new[] { "mp4", "wav", "flac" }.Contains(format) == false) throw new Exception("Veldu MP4, WAV eða FLAC.");
        if (recording && format != "ts") throw new Exception("Veldu TS-skrá fyrir streymið.");
        // The export runs off the UI thread, so every change to the controls is queued through the
        // dialog's dispatcher.
        dialog.Show(); Task.Run(delegate {
            // CompareExchange with equal values is an atomic read of the save flag, which the
            // worker polls to stop and keep what it has.
            try { MediaExport.Run(Home, source, target.FileName, format, recording, cancel.Token, () => Interlocked.CompareExchange(ref save, 0, 0) == 1, delegate(long position, long total) { dialog.Dispatcher.BeginInvoke(new Action(delegate {
                // A total of zero or less leaves the bar indeterminate. Otherwise, position 30 of
                // 120 gives 25%, clamped to 0–100.
                if (finished) return; progress.IsIndeterminate = total <= 0; if (total > 0) progress.Value = Math.Min(100, Math.Max(0, position * 100.0 / total));
                info.Text = recording ? "Vista streymi…" : "Umbreyti miðli…";
            })); }); dialog.Dispatcher.BeginInvoke(new Action(delegate { finished = true; cancelButton.IsEnabled = false; progress.IsIndeterminate = false; progress.Value = 100; info.Text = "Vistað: " + target.FileName; cancel.Dispose(); })); }
            catch (Exception ex) { dialog.Dispatcher.BeginInvoke(new Action(delegate { finished = true; cancelButton.IsEnabled = false; progress.IsIndeterminate = false; info.Text = ex is OperationCanceledException ? "Hætt við." : ex.Message; cancel.Dispose(); })); }
        });
    }
    /// <summary>
    /// Runs a nested dispatcher loop until a Background-priority item is processed, which lets
    /// pending higher-priority work such as layout and rendering run first. It then waits 30 ms on
    /// the calling thread.
    /// </summary>
    private void PumpVideoTest()
    {
        DispatcherFrame frame = new DispatcherFrame();
        window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate { frame.Continue = false; }));
        Dispatcher.PushFrame(frame); System.Threading.Thread.Sleep(30);
    }
    /// <summary>
    /// A value of −1 marks A and B as unset, which is what the loop and label checks test for.
    /// </summary>
    private void ResetSection() { loopStart = loopEnd = -1; loopSection = false; }
}
