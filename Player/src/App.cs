/*
 * Builds the player's main window from Player.xaml at runtime, binds each named button, slider,
 * list and key to handler methods, and hosts libvlc's video output inside a Windows Forms panel.
 * The static constructor fills the shared image extension set and the layout panel labels before
 * any instance exists. The instance constructor loads the window, sets the chrome, creates the VLC
 * engine and binds its player to the panel handle, calls Restore unless testing, and starts a 250
 * ms timer that drives Tick. Main chooses between self-test, preview rendering, video verification
 * and normal playback from its arguments and turns the outcome into an exit code. Closing waits
 * for tag saving and the info editor, then stops timers, saves, and disposes the engine before the
 * host.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Threading;
 internal partial class App
 {
 const double FullscreenIdleSeconds = 3;
 bool preparingVideo, playDeferred;
 int deferredPlay = -1;
 public static string Home;
 public static HashSet<string> Video;
 static HashSet<string> Audio;
 Window window;
 VLC vlc;
 ObservableCollection<Track> tracks = new ObservableCollection<Track>();
 ListBox queue;
 System.Windows.Forms.Panel panel;
 System.Windows.Forms.Integration.WindowsFormsHost host;
 DispatcherTimer timer;
 /// <summary>
 /// Index into tracks of the current entry; the queue progress-bar handler compares against it, and
 /// its starting value of -1 matches no row.
 /// </summary>
 int current = -1;
 bool shuffle, repeat, eqVisible = true, ended, errorSeen, seeking, closing;
 float rate = 1;
 string visualMode = "none", pendingInstaller;
 Slider seek, volume, heroSeek;
 long pendingPosition = -1;
 /// <summary>
 /// The queue progress-bar click sets this to a clamped 0–1 fraction after calling Play; -1 is its
 /// starting value.
 /// </summary>
 double pendingFraction = -1;
 bool pauseAfterSeek,fullScreen,testing;
 string activeVisual = "none", lastAspect = "";
 List<Slider> bands = new List<Slider>();
 Random random = new Random();
 /// <summary>
 /// Main replaces this path with preview-session.json beside the given file when started with
 /// --preview.
 /// </summary>
 string sessionPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "Local", "Alroza Spilarinn", "UserData", "session.json");
 public static HashSet<string> Images;
 bool stillImage;
 DispatcherTimer updateTimer;
 bool updateBusy,manualPending;
 ReleaseInfo pendingRelease;
 [DllImport("user32.dll")] static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);
 [DllImport("user32.dll")] static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorData info);
 [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hwnd, out NativeRect rect);
 [DllImport("user32.dll", EntryPoint = "GetDpiForWindow")] static extern uint GetDpiForWindow(IntPtr window);
 [DllImport("user32.dll", EntryPoint = "SetWindowPos")] static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);
 Dictionary<string, string> streamHeaders = new Dictionary<string, string>();
 DateTime nextMetadata = DateTime.MinValue;
 string artRequested = "", artSong = "";
 StreamSnapshot streamSnapshot;
 int artworkRevision, mediaGeneration;
 Window infoWindow;
 TextBox infoText;
 Image infoImage;
 AlrozaStation alrozaStation;
 DateTime nextAlrozaStatus = DateTime.MinValue;
 int statusBusyGeneration = -1;
 BitmapSource defaultSkinBackground, currentSkinBackground;
 byte[] currentSkinBackgroundData;
 SkinDefinition activeSkin = new SkinDefinition();
 Button skinButton;
 Window skinEditor, classicWindow;
 Canvas classicCanvas;
 TextBlock classicTitle, classicTime, classicCount;
 DispatcherTimer classicTimer;
 string infoSource = "";
 TagDocument localTagDocument;
 bool localInfoRequested, tagWriteInProgress, tagQueueBusy;
 string localArtKey = "";
 readonly Queue<Track> tagQueue = new Queue<Track>();
 readonly HashSet<Track> tagQueued = new HashSet<Track>();
 Window settingsWindow;
 StartupSettings startupSettings = new StartupSettings();
 bool audioProtectionBusy;
 DateTime nextAudioProtection = DateTime.MinValue;
 VideoInput videoInput;
 bool videoFullscreen, videoPreviousFullscreen;
 WindowState videoPreviousState;
 Grid videoParent, videoRoot;
 int videoIndex, videoRow, videoRowSpan;
 Thickness videoMargin;
 Window fullscreenControls;
 Point fullscreenMousePoint = new Point(double.NaN, double.NaN);
 Slider fullscreenProgress;
 TextBlock fullscreenElapsed, fullscreenDuration, fullscreenTitle;
 Button fullscreenPlay;
 DispatcherTimer fullscreenControlTimer;
 DateTime fullscreenActivity;
 bool fullscreenDragging, fullscreenUpdating;
 int fullscreenDragGeneration;
 /// <summary>
 /// Assigned once in the static constructor; index i labels layoutPanels[i].
 /// </summary>
 static readonly string[] PanelNames;
 FrameworkElement[] layoutPanels;
 Panel[] layoutParents;
 int[] layoutIndices;
 Thickness[] layoutMargins;
 double[][] originalLayout;
 Canvas layoutCanvas;
 bool creatorMode;
 Window mediaLibraryWindow;
 bool loopSection;
 long loopStart = -1, loopEnd = -1;
 DateTime sleepAt = DateTime.MinValue;
 // Home is the folder of the running exe: Player.xaml, assets/ and vlc/ sit beside both exes.
 static App()
 {
 Home = AppDomain.CurrentDomain.BaseDirectory;
 Video = MediaCatalog.Video; Audio = MediaCatalog.Audio;
 // The still image formats WPF decodes itself; Play shows them without the engine.
 Images = new HashSet<string> { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff", ".ico" };
 // Layout editor labels, in the order of LoadPanelLayout's layoutPanels.
 PanelNames = new[] { "Hliðarstika", "Svið", "Í spilun", "Lagalisti", "Tónjafnari", "Stjórnstika" };
 }
 /// <summary>
 /// test is true for the self-test, render-preview and verify-video runs, and it turns off
 /// load-time fullscreen, session restore, update checks and the save on close; skipResume is
 /// passed to Restore, and Main sets it when it got file arguments.
 /// </summary>
 App(bool test, bool skipResume = false)
 {
 testing = test;
 // Every later Get<T> lookup depends on names in this XAML; a missing name gives null, and the
 // member access that follows throws.
 using (var stream = File.OpenRead(Path.Combine(Home, "Player.xaml"))) window = (Window)XamlReader.Load(stream);
 window.Icon = BitmapFrame.Create(new Uri(Path.Combine(Home, "assets", "alroza-spilarinn-09.ico")));
 foreach (string name in new[] { "Brand", "HeroBrand", "MiniBrand" }) Get<Image>(name).Source = new BitmapImage(new Uri(Path.Combine(Home, "assets", "akranes-display.png")));
 // Only the hero and mini brand images lose their Border frame; the sidebar Brand keeps its
 // parent's styling.
 foreach (string name in new[] { "HeroBrand", "MiniBrand" })
  {
 var border = Get<Image>(name).Parent as Border;
 if (border != null)
  {
 border.Background = Brushes.Transparent;
 border.BorderThickness = new Thickness(0);
 border.Effect = null;
 Get<Image>(name).Margin = new Thickness(0);
 }
 }
 Get<Image>("AuroraBackground").Source = new BitmapImage(new Uri(Path.Combine(Home, "assets", "aurora-background.jpg")));
 Get<Image>("ThemeBackdrop").Source = Get<Image>("AuroraBackground").Source;
 window.SizeChanged += (s, e) => AdaptStage();
 // A caption height of 0 gives the window no built-in drag area, so the TitleBar handler below
 // supplies dragging and double-click maximize; the 6-pixel border keeps the edges resizable.
 var chrome = new WindowChrome { CaptionHeight = 0, ResizeBorderThickness = new Thickness(6), GlassFrameThickness = new Thickness(0), CornerRadius = new CornerRadius(12) };
 WindowChrome.SetWindowChrome(window, chrome);
 var titleBar = Get<Grid>("TitleBar");
 titleBar.MouseLeftButtonDown += (s, e) =>
 {
 // A press on a title-bar button is left to that button, so Minimize or Close does not start a
 // drag or count as a double-click.
 if (Ancestor<Button>(e.OriginalSource as DependencyObject) != null) return;
 if (e.ClickCount == 2) Maximize();
 else if (!fullScreen) window.DragMove();
 };
 Click("Minimize", () => window.WindowState = WindowState.Minimized);
 Click("Maximize", Maximize);
 Click("Close", () => window.Close());
 vlc = new VLC(Home, "none");
 panel = new System.Windows.Forms.Panel { BackColor = System.Drawing.Color.Black };
 // When the panel's handle is recreated, libvlc must be given the new handle; the checks skip this
 // while closing or when no player exists.
 panel.HandleCreated += (s, e) =>
 {
 if (!closing && vlc != null && vlc.Player != IntPtr.Zero) VLC.libvlc_media_player_set_hwnd(vlc.Player, panel.Handle);
 };
 host = new System.Windows.Forms.Integration.WindowsFormsHost { Child = panel };
 Get<Grid>("VideoLayer").Children.Add(host);
 // Reading panel.Handle creates the Windows Forms handle if it does not exist yet, so video output
 // is bound before any media plays.
 VLC.libvlc_media_player_set_hwnd(vlc.Player, panel.Handle);
 InitVideoInput();
 queue = Get<ListBox>("Queue"); queue.ItemsSource = tracks;
 // A double-click on a row's progress bar is ignored here because the preview handler below treats
 // that click as a seek.
 queue.MouseDoubleClick += (s, e) => { if (Ancestor<ProgressBar>(e.OriginalSource as DependencyObject) == null && queue.SelectedIndex >= 0) Safe(() => Play(queue.SelectedIndex)); };
 queue.KeyDown += (s, e) => { if (e.Key == Key.Return && queue.SelectedIndex >= 0) Safe(() => Play(queue.SelectedIndex)); if (e.Key == Key.Delete) Remove(); };
 seek = Get<Slider>("Seek"); volume = Get<Slider>("Volume"); volume.ValueChanged += (s, e) => VLC.libvlc_audio_set_volume(vlc.Player, (int)volume.Value);
 heroSeek = Get<Slider>("HeroSeek");
 WireSeek(seek); WireSeek(heroSeek);
 // A preview handler runs before the ListBox selects the row. The click's x becomes a fraction of
 // the bar: 50 on a 200-wide bar gives 0.25. Math.Max(1, width) stops a division by zero on a bar
 // that has not been laid out, and the result is clamped to 0–1.
 queue.PreviewMouseLeftButtonDown += (s, e) =>
 {
 ProgressBar progress = Ancestor<ProgressBar>(e.OriginalSource as DependencyObject);
 if (progress == null || !(progress.DataContext is Track)) return;
 Track track = (Track)progress.DataContext; double fraction = Math.Max(0, Math.Min(1, e.GetPosition(progress).X / Math.Max(1, progress.ActualWidth))); int index = tracks.IndexOf(track);
 // Play runs first only for a different row, and the fraction is stored after it; if Play throws,
 // Safe reports the error and the fraction is not stored.
 Safe(() => { if (index != current) Play(index); pendingFraction = fraction; });
 // Marking the event handled keeps the click from changing the list selection.
 e.Handled = true;
 };
 Get<ComboBox>("VisualMode").SelectionChanged += (s, e) => Safe(ChangeVisual);
 Click("VisualFocus", ToggleVideoFullscreen);
 Click("Open", Open); Click("HeroPlay", Toggle); Click("Play", Toggle); Click("Previous", () => Next(-1)); Click("Next", () => Next(1));
 // Stop also leaves video fullscreen and hides the still-image layer before stopping the engine.
 // Shuffle and Repeat set their colour through a resource reference, so a later skin change
 // recolours them.
 Click("Stop", () => { Get<Button>("VisualFocus").Visibility = Visibility.Collapsed; SetVideoFullscreen(false); stillImage = false; Get<Border>("ImageLayer").Visibility = Visibility.Collapsed; VLC.libvlc_media_player_stop(vlc.Player); ended = true; }); Click("Shuffle", () => { shuffle = !shuffle; Get<Button>("Shuffle").SetResourceReference(Control.ForegroundProperty, shuffle ? "SkinAccent" : "SkinText"); }); Click("Repeat", () => { repeat = !repeat; Get<Button>("Repeat").SetResourceReference(Control.ForegroundProperty, repeat ? "SkinAccent" : "SkinText"); });
 // Cycles through the rates and wraps: 1.25 is index 3, so the next is 1.5, and 2 wraps to 0.5. A
 // rate not in the list gives IndexOf -1, so it becomes 0.5. The invariant culture keeps the label
 // as "1.25×" in any locale.
 Click("Rate", () => { float[] rates = {0.5f,0.75f,1f,1.25f,1.5f,2f}; rate = rates[(Array.IndexOf(rates, rate) + 1) % rates.Length]; VLC.libvlc_media_player_set_rate(vlc.Player, rate); Get<Button>("Rate").Content = rate.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "×"; });
 Click("Folder", Folder); Click("Stream", Stream); Click("Import", Import); Click("Export", Export); Click("Remove", Remove); Click("Subtitle", Subtitle); Click("Fullscreen", Fullscreen);
 Click("NavPlayer", () => Get<Grid>("Hero").Visibility = Visibility.Visible);
 Click("NavList", () => queue.Focus());
 // The EQ column's width is set to 0 as well as collapsing the card, so the space is given back to
 // the other columns.
 Click("NavEQ", () => { eqVisible = !eqVisible; Get<ColumnDefinition>("EQWidth").Width = new GridLength(eqVisible ? 270 : 0); Get<Border>("EQCard").Visibility = eqVisible ? Visibility.Visible : Visibility.Collapsed; });
 Click("ResetEQ", () => { foreach (var band in bands) band.Value = 0; }); Click("Support", ShowFormats); Click("Snapshot", Snapshot); Click("Advanced", ShowAdvanced); Click("MediaInfo", ShowMediaInfo); Click("Settings", ShowSettings);
 BuildEQ();
 window.AllowDrop = true; window.DragOver += (s, e) => { e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; e.Handled = true; };
 window.Drop += (s, e) => { if (e.Data.GetDataPresent(DataFormats.FileDrop)) Safe(() => Add((string[])e.Data.GetData(DataFormats.FileDrop))); };
 window.KeyDown += (s, e) => { if (e.Key == Key.I && (Keyboard.Modifiers & ModifierKeys.Control) != 0) { ShowMediaInfo(); e.Handled = true; } if (e.Key == Key.S && (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) == (ModifierKeys.Control | ModifierKeys.Shift)) { OpenSkinCreator(); e.Handled = true; } if (e.Key == Key.C && (Keyboard.Modifiers & (ModifierKeys.Alt | ModifierKeys.Control)) == (ModifierKeys.Alt | ModifierKeys.Control)) { ShowClassicSkin(); e.Handled = true; } if (e.Key == Key.F11) { FullscreenKey(); e.Handled = true; } if (e.Key == Key.Escape) { EscapeFullscreen(); e.Handled = true; } if (e.Key == Key.O && (Keyboard.Modifiers & ModifierKeys.Control) != 0) { Safe(Open); e.Handled = true; } };
 // UpdateLayout runs before LoadPanelLayout so the panels have measured sizes when their layout is
 // read.
 window.Loaded += (s, e) => { if (!testing) SetFullscreen(true); window.UpdateLayout(); LoadPanelLayout(); };
 // The window stays topmost only while it is active in fullscreen; Deactivated drops it so other
 // windows can come in front.
 window.Activated += (s, e) => { if (fullScreen) window.Topmost = true; };
 window.Deactivated += (s, e) => window.Topmost = false;
 InitSkins();
 if (!test) Restore(skipResume);
 UpdateCount();
 VLC.libvlc_audio_set_volume(vlc.Player, (int)volume.Value);
 // Tick runs on the UI thread four times a second.
 timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) }; timer.Tick += (s, e) => Tick(); timer.Start();
 if (!testing) InitUpdates();
 window.Closing += (s, e) => {
  // Closing is cancelled while tags are being written or the editor is saving, and the status line
  // explains the wait.
  if (tagWriteInProgress ||
   (infoWindow is MediaInfoEditor && ((MediaInfoEditor)infoWindow).Busy)) {
   e.Cancel = true;
   Text("Status", "Bíð eftir að vistun lagaupplýsinga ljúki…");
   return;
  }
  // Closing a dirty editor may keep it open; if infoWindow is still set afterwards, the app close
  // is cancelled.
  if (infoWindow is MediaInfoEditor && ((MediaInfoEditor)infoWindow).Dirty) {
   infoWindow.Close();
   if (infoWindow != null) {
    e.Cancel = true;
    return;
   }
  }
  // Set before disposal so the panel's HandleCreated handler stops passing handles to a player
  // being torn down.
  closing=true;
  CloseFullscreenControls();
  if (videoInput!=null) videoInput.Dispose();
  timer.Stop();
  // The session is saved while the engine still exists; the engine is then disposed before the
  // host that holds its panel.
  if (!testing) Save();
  vlc.Dispose();
  host.Dispose();
  };
 }
 /// <summary>
 /// Returns source itself if it is a T, otherwise the nearest T above it, or null. Visual and
 /// Visual3D nodes climb the visual tree, and others, such as a Run inside a TextBlock, climb the
 /// logical tree.
 /// </summary>
 static T Ancestor<T>(DependencyObject source) where T : DependencyObject { while (source != null) { if (source is T) return (T)source; source = source is Visual || source is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source); } return null; }
 /// <summary>
 /// Returns null both for an unknown name and for an element of another type.
 /// </summary>
 T Get<T>(string name) where T : class { return window.FindName(name) as T; }
 /// <summary>
 /// Throws on a colour string the converter cannot parse.
 /// </summary>
 static Brush B(string color) { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)); }
 void Text(string name, string value) { Get<TextBlock>(name).Text = value; }
 void Click(string name, Action action) { Get<Button>(name).Click += (s, e) => Safe(action); }
 /// <summary>
 /// Each handler wrapped here reports its exception in the status line and a message box, so the
 /// exception never reaches the dispatcher.
 /// </summary>
 void Safe(Action action) { try { action(); } catch (Exception e) { Text("Status", e.Message); MessageBox.Show(window, e.Message, "Alroza Spilarinn", MessageBoxButton.OK, MessageBoxImage.Information); } }
 /// <summary>
 /// Main: verify-video with four arguments runs the window, and the exit code depends on whether
 /// the result file starts with PASS. Self-test and render-preview return without running the
 /// window. --preview changes sessionPath only after the constructor has run. Plain file arguments
 /// are added and the first one is played. After a failure, the test modes write the exception to
 /// their output file, and a missing engine DLL gets its own message.
 /// </summary>
 [STAThread]
 static int Main(string[] args) { try { var app = new Application(); app.ShutdownMode = ShutdownMode.OnMainWindowClose; var instance = new App(args.Contains("--self-test") || args.Contains("--render-preview") || args.Contains("--verify-video"), args.Length > 0 && !args[0].StartsWith("--")); if (args.Length == 4 && args[0] == "--verify-video") { instance.VerifyVideo(args[1], args[2], args[3]); app.Run(instance.window); return File.ReadAllText(args[3]).StartsWith("PASS") ? 0 : 1; } if (args.Length == 2 && args[0] == "--self-test") { instance.SelfTest(args[1]); return 0; } if (args.Length == 2 && args[0] == "--render-preview") { instance.RenderPreview(args[1]); return 0; } if (args.Length == 2 && args[0] == "--preview") instance.sessionPath = Path.Combine(Path.GetDirectoryName(args[1]), "preview-session.json"); if (args.Length > 0 && !args[0].StartsWith("--")) { instance.Add(args); instance.Play(0); } app.Run(instance.window); return 0; } catch (Exception e) { if (args.Length == 4 && args[0] == "--verify-video") { File.WriteAllText(args[3], e.ToString()); return 1; } if (args.Length == 2 && args[0] == "--self-test") { File.WriteAllText(args[1], e.ToString()); return 1; } MessageBox.Show(e is DllNotFoundException ? "Spilunarvél fannst ekki. Settu nýjustu útgáfu upp aftur." : e.Message, "Alroza Spilarinn"); return 1; } }
}
