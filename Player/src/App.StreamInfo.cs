/*
 * Runs a scripted self-test of the player, manages the update-installer lifecycle, and gathers
 * now-playing text and artwork for playlist items. For internet streams, PollStreamInfo runs at
 * most once a second, StartStreamHeaders collects icy-* response headers into streamHeaders, and
 * ApplyStreamInfo merges those headers and any alrozaStation record into a StreamSnapshot before
 * updating the UI and starting LoadStreamArtwork. mediaGeneration and artworkRevision are shared
 * counters that ResetStreamInfo bumps whenever the media changes, so async results from an earlier
 * item are thrown away. The rest detects DVD and Blu-ray folders, checks SoundFont files for MIDI
 * playback, and shows a format overview dialog.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Linq;
using System.Windows.Interop;
using Microsoft.Win32;
using System.Text;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Runtime.Serialization.Json;

partial class App {
 /// <summary>
 /// Drives the real window through a fixed scenario and throws at the first failed check. The
 /// finally block always writes result to the report path and closes the window, so any failure
 /// leaves an empty report instead of the PASS text.
 /// </summary>
 void SelfTest(string report) {
  string result="";
  try {
   window.Show();window.UpdateLayout();PumpVideoTest();window.Hide();
   // Visual mode must be "none" in all three places: the stored mode, the active visual, and the
   // Tag of the selected combo item.
   if(visualMode!="none" || activeVisual!="none" || (string)((ComboBoxItem)Get<ComboBox>("VisualMode").SelectedItem).Tag!="none")throw new Exception("Visual FX must default to off");
   string wav=System.IO.Path.Combine(System.IO.Path.GetDirectoryName(report),"self-test-probe.wav");
   // Builds a silent PCM WAV by hand: 1 channel, 22050 Hz, 16-bit, so byte rate is 44100 and block
   // align is 2. 132300 data bytes / 44100 bytes per second = 3 s, which is why the later duration
   // check expects 3000 ms. The RIFF size is dataSize+36 for the header bytes that follow the size
   // field.
   using(var w=new System.IO.BinaryWriter(System.IO.File.Create(wav))){int dataSize=132300;w.Write(Encoding.ASCII.GetBytes("RIFF"));w.Write(dataSize+36);w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));w.Write(16);w.Write((short)1);w.Write((short)1);w.Write(22050);w.Write(44100);w.Write((short)2);w.Write((short)16);w.Write(Encoding.ASCII.GetBytes("data"));w.Write(dataSize);w.Write(new byte[dataSize]);}
   // The probe is queued twice so the playlist holds two items. Each wait sleeps, then pushes a
   // DispatcherFrame that a Background-priority callback ends, letting queued UI work run while
   // waiting up to 8 s for the clock to pass 100 ms. Tick() then syncs progress, and has_vout must
   // stay zero for audio-only media.
   VLC.libvlc_audio_set_volume(vlc.Player,0);Add(new[]{wav,wav});Play(0);VLC.libvlc_audio_set_volume(vlc.Player,0);var timer=Stopwatch.StartNew();while(timer.Elapsed.TotalSeconds<8 && vlc.Time<100){Thread.Sleep(50);var pump=new DispatcherFrame();window.Dispatcher.BeginInvoke(DispatcherPriority.Background,new Action(delegate{pump.Continue=false;}));Dispatcher.PushFrame(pump);}if(vlc.Time<100)throw new Exception("Bundled playback clock did not advance");Tick();if(VLC.libvlc_media_player_has_vout(vlc.Player)!=0)throw new Exception("Audio unexpectedly started Visual FX");if(seek.Value<=0 || heroSeek.Value<=0 || tracks[0].Progress<=0)throw new Exception("Progress did not synchronize");if(Get<TextBlock>("Count").Text!="2 á lista")throw new Exception("Playlist count mismatch");
   // libvlc_media_player_pause toggles the player, so the first call must leave it paused and
   // the second call resumes it before the seek.
   SetFullscreen(true);window.Show();window.UpdateLayout();VerifyFullscreenBounds();if(!fullScreen || Get<Grid>("TitleBar").Visibility!=Visibility.Visible)throw new Exception("Fullscreen failed");SetFullscreen(false);if(vlc.Length!=3000)throw new Exception("Wrong media duration");vlc.Equalizer(0,3);VLC.libvlc_media_player_pause(vlc.Player);Thread.Sleep(150);if(VLC.libvlc_media_player_get_state(vlc.Player)!=VLC.libvlc_state_paused)throw new Exception("Pause failed");VLC.libvlc_media_player_pause(vlc.Player);vlc.Seek(1200);
   // The MP4 check runs only when test-movie.mp4 sits next to the report file; it waits up to 6 s
   // for at least one video track.
   string movie=System.IO.Path.Combine(System.IO.Path.GetDirectoryName(report),"test-movie.mp4");if(System.IO.File.Exists(movie)){vlc.Load(movie);timer.Restart();while(timer.Elapsed.TotalSeconds<6 && VLC.libvlc_video_get_track_count(vlc.Player)<1){Thread.Sleep(50);var pump=new DispatcherFrame();window.Dispatcher.BeginInvoke(DispatcherPriority.Background,new Action(delegate{pump.Continue=false;}));Dispatcher.PushFrame(pump);}if(VLC.libvlc_video_get_track_count(vlc.Player)<1)throw new Exception("MP4 video track failed");}
   // The bundled PNG is appended and played as the last item to exercise the still-image path.
   Add(new[]{System.IO.Path.Combine(Home,"assets","akranes-display.png")});Play(tracks.Count-1);
   if(!stillImage || Get<Border>("ImageLayer").Visibility!=Visibility.Visible)throw new Exception("Still image display failed");
   // The Maximize button toggles, so the first click must maximize and the second click must
   // restore.
   Get<Button>("Maximize").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
   if(window.WindowState!=WindowState.Maximized || Get<Grid>("TitleBar").Visibility!=Visibility.Visible)throw new Exception("Maximize button failed");
   Get<Button>("Maximize").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
   if(window.WindowState!=WindowState.Normal)throw new Exception("Restore button failed");
   Get<Button>("Minimize").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
   if(window.WindowState!=WindowState.Minimized)throw new Exception("Minimize button failed");
   // The window is restored directly before Stop, which must clear stillImage and collapse the
   // image layer.
   window.WindowState=WindowState.Normal;Get<Button>("Stop").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
   if(stillImage || Get<Border>("ImageLayer").Visibility!=Visibility.Collapsed)throw new Exception("Stop image failed");
   // The probe WAV is deleted only on this success path.
   result="PASS: Visual FX defaults off with no audio visualization output, image display/stop, custom minimize/maximize/restore, WPF layout, synchronized hero/footer/track progress, playlist count, full-monitor bounds including taskbar area, fullscreen entry/exit, WAV playback/duration, equalizer, pause/resume and seek call. MP4 checked when test fixture supplied.";VLC.libvlc_media_player_stop(vlc.Player);System.IO.File.Delete(wav);
  } finally { System.IO.File.WriteAllText(report,result,System.Text.Encoding.UTF8);window.Close(); }
 }

 /// <summary>
 /// The existence of DisabledFile alone means automatic updates are off; its content is never read.
 /// </summary>
 string UpdateDirectory { get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"AppData","Local","Alroza Spilarinn","Updates"); } }
 string DisabledFile { get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"AppData","Local","Alroza Spilarinn","UserData","updates-disabled"); } }
 bool AutoUpdates { get { return Get<CheckBox>("AutoUpdate").IsChecked.GetValueOrDefault(); } }
 void InitUpdates() {
  CheckBox check=Get<CheckBox>("AutoUpdate");check.IsChecked=!System.IO.File.Exists(DisabledFile);
  // Each toggle persists the choice. Enabling deletes the marker and starts an immediate
  // non-manual check. Disabling writes the marker and drops any pending installer, unless
  // manualPending shows the user asked for it.
  check.Click+=delegate{Safe(delegate{System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(DisabledFile));if(AutoUpdates){if(System.IO.File.Exists(DisabledFile))System.IO.File.Delete(DisabledFile);Text("Status","Sjálfvirkar uppfærslur virkar.");CheckForUpdates(false);}else{System.IO.File.WriteAllText(DisabledFile,"disabled");if(!manualPending){pendingInstaller=null;pendingRelease=null;}Text("Status","Sjálfvirkar uppfærslur óvirkar.");}});};
  Click("UpdateCheck",delegate{CheckForUpdates(true);});
  // The first tick comes 18 s after start; it then switches the interval to 6 hours, and each tick
  // checks only while AutoUpdates is on.
  updateTimer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(18)};
  updateTimer.Tick+=delegate(object sender,EventArgs e){updateTimer.Interval=TimeSpan.FromHours(6);if(AutoUpdates)CheckForUpdates(false);};updateTimer.Start();
  // On close, the installer starts only if both pending values are set, the update was manual or
  // auto-updates are on, and UpdateFiles.Verify accepts it. It runs elevated with the current
  // process id so it can wait for this process to exit. Any launch failure, including a declined
  // elevation, is written to last-install-error.txt, and errors while writing that file are
  // ignored.
  window.Closed+=delegate{updateTimer.Stop();if(pendingInstaller==null||pendingRelease==null||(!manualPending&&!AutoUpdates))return;try{if(!UpdateFiles.Verify(pendingInstaller,pendingRelease))return;Process.Start(new ProcessStartInfo(pendingInstaller,"--install-silent --wait-pid "+Process.GetCurrentProcess().Id){UseShellExecute=true,Verb="runas"});}catch(Exception error){try{System.IO.Directory.CreateDirectory(UpdateDirectory);System.IO.File.WriteAllText(System.IO.Path.Combine(UpdateDirectory,"last-install-error.txt"),error.Message);}catch{}}};
 }

 /// <summary>
 /// Puts the bundled logo on the three brand images, and on the info image only while infoSource is
 /// empty.
 /// </summary>
 void DefaultArtwork() {
  BitmapImage logo=new BitmapImage(new Uri(System.IO.Path.Combine(Home,"assets","akranes-display.png")));
  foreach(string id in new[]{"Brand","HeroBrand","MiniBrand"}){Get<Image>(id).Source=logo;Get<Image>(id).ToolTip="Alroza Spilarinn";}
  if(infoImage!=null && infoSource=="") infoImage.Source=logo;
 }
 /// <summary>
 /// Must run on every media change. Incrementing mediaGeneration and artworkRevision invalidates
 /// pending async loads. Clearing artRequested and artSong forces the next ApplyStreamInfo to fetch
 /// artwork again, and setting nextMetadata to MinValue lets the next poll run at once.
 /// </summary>
 void ResetStreamInfo() { localTagDocument=null; localInfoRequested=false;localArtKey="";mediaGeneration++;ResetAlrozaStation();artworkRevision++;artSong="";Get<TextBlock>("NowTitle").ToolTip=null;Get<TextBlock>("HeroDetail").ToolTip=null;streamHeaders.Clear();nextMetadata=DateTime.MinValue;streamSnapshot=null;artRequested="";DefaultArtwork();}
 void PollStreamInfo() {
  // Throttles polling to at most once per second while a valid item is current.
  if(current<0 || current>=tracks.Count || DateTime.UtcNow<nextMetadata)return;nextMetadata=DateTime.UtcNow.AddSeconds(1);
  // Non-stream items read local tags once per media, guarded by localInfoRequested and tagged with
  // the current mediaGeneration, but libVLC metadata is applied on every poll.
  if(tracks[current].Kind!="STREYMI"){if(!localInfoRequested){localInfoRequested=true;ReadLocalMetadataAsync(tracks[current].Source,mediaGeneration);}ApplyLocalInfo(vlc.Metadata());return;}
  // Stream metadata is read only while the player is playing or paused.
  int state=VLC.libvlc_media_player_get_state(vlc.Player);if(state!=VLC.libvlc_state_playing&&state!=VLC.libvlc_state_paused)return;
  // Exceptions are swallowed, so a failed poll simply waits for the next second.
  try{FetchAlrozaStatusAsync(tracks[current].Source);ApplyStreamInfo(vlc.Metadata());}catch(Exception){}
 }
 void ApplyStreamInfo(StreamSnapshot snapshot) {
  if(current<0 || current>=tracks.Count)return;
  // Copying the headers lets MergeAlrozaStation add rows to snapshot.Headers without changing
  // streamHeaders.
  snapshot.Headers=new Dictionary<string,string>(streamHeaders);
  string[] keys={"icy-name","icy-genre","icy-description","icy-url","icy-logo"};int[] slots={0,2,6,10,15};
  for(int i=0;i<keys.Length;i++){string value;if(streamHeaders.TryGetValue(keys[i],out value)&&(snapshot.At(slots[i]).Length==0 || (slots[i]==0 && snapshot.At(0).Contains("://"))))snapshot.Values[slots[i]]=value;}
  // The station record is merged after the headers, so its name always replaces slot 0.
  MergeAlrozaStation(snapshot);streamSnapshot=snapshot;
  string source=tracks[current].Source;string safeSource=StreamSnapshot.SafeSource(source);string title=snapshot.Heading(safeSource),detail=snapshot.Summary();
  tracks[current].SetMetadata(title,detail.Length>0?detail:"Netstreymi");
  Text("NowTitle",title);Text("StageTrack",title);Text("HeroTitle",title);
  Text("HeroDetail",detail.Length>0?detail:"Streymið hefur ekki sent frekari upplýsingar.");
  Get<TextBlock>("NowTitle").ToolTip=title;Get<TextBlock>("HeroDetail").ToolTip=snapshot.Details(source);
  UpdateInfoDetails(snapshot);
  // When a station record exists, its Logo overrides icy-logo as the primary artwork, even if that
  // Logo is empty.
  string artwork;streamHeaders.TryGetValue("icy-logo",out artwork);if(alrozaStation!=null)artwork=alrozaStation.Logo;string requestedArtwork=snapshot.At(15);
  string site=snapshot.At(10);if(site.Length==0)streamHeaders.TryGetValue("icy-url",out site);
  // The key combines the three artwork sources. A new key or a new title triggers a reload, but
  // only a key change falls back to the default logo first, so a title change keeps the current
  // image until the new one arrives.
  string key=(artwork??"")+"|"+requestedArtwork+"|"+(site??"");
  if(key!=artRequested || title!=artSong){bool changed=key!=artRequested;artRequested=key;artSong=title;artworkRevision++;if(changed)DefaultArtwork();LoadStreamArtwork(artwork,requestedArtwork,site,source,key,mediaGeneration,artworkRevision);}
 }
 /// <summary>
 /// Tries sources in order and keeps the first download that succeeds: the primary URL through four
 /// path variants, then the requested artwork, then an image scraped from the station site. Each
 /// failure resets bytes and moves on to the next source.
 /// </summary>
 async void LoadStreamArtwork(string primary,string artwork,string site,string source,string key,int generation,int revision) {
  byte[] bytes=null;System.Net.WebClient client=new System.Net.WebClient();client.Headers.Add("User-Agent","Alroza Spilarinn");
  if(!string.IsNullOrWhiteSpace(primary))foreach(string path in new[]{"","box","cover","mynd"}){
   try{string suffix=path=="box"&&primary.Contains("A14Od06")?"5/5":"";bytes=await client.DownloadDataTaskAsync(new Uri(StreamMetadataClient.Artwork(primary,path)+suffix));break;}catch(Exception){bytes=null;}
  }
  if(bytes==null && !string.IsNullOrWhiteSpace(artwork)) {
   try{bytes=await client.DownloadDataTaskAsync(new Uri(StreamMetadataClient.Artwork(artwork)));}catch(Exception){bytes=null;}
  }
  if(bytes==null && !string.IsNullOrWhiteSpace(site)) {
   // Prefers the og:image or twitter:image meta content. Otherwise it falls back to any quoted
   // path containing cover, album or artwork that ends in jpg, jpeg, png or webp.
   try{string html=await client.DownloadStringTaskAsync(new Uri(site));Match match=Regex.Match(html,"(?:og:image|twitter:image)[^>]+content=[\"']([^\"']+)",RegexOptions.IgnoreCase);if(!match.Success)match=Regex.Match(html,"(?:cover|album|artwork)[^\"']+\\.(?:jpe?g|png|webp)(?:\\?[^\"'<>\\s]*)?",RegexOptions.IgnoreCase);
    if(match.Success){string url=match.Groups.Count>1?match.Groups[1].Value:match.Value;if(!url.StartsWith("http",StringComparison.OrdinalIgnoreCase))url=new Uri(new Uri(site),url).ToString();bytes=await client.DownloadDataTaskAsync(new Uri(StreamMetadataClient.Artwork(url)));}
   }catch(Exception){}
  }
  // The awaits can outlast a media or artwork change, so the result is dropped if the generation,
  // revision, key or current source differs from the values captured at the call.
  if(bytes==null || generation!=mediaGeneration || revision!=artworkRevision || key!=artRequested || current<0 || current>=tracks.Count || tracks[current].Source!=source)return;
  // OnLoad decodes the stream immediately, and Freeze makes the bitmap usable from other threads.
  // Decode errors leave the current artwork in place.
  try{BitmapImage image=new BitmapImage();image.BeginInit();image.CacheOption=BitmapCacheOption.OnLoad;image.StreamSource=new System.IO.MemoryStream(bytes);image.EndInit();image.Freeze();ApplyStationArtwork(image);}catch(Exception){}
 }
 void ApplyStationArtwork(BitmapSource image) {
  ApplyMediaArtwork(image,"Mynd / merki stöðvar");
 }
 async void StartStreamHeaders(string source){
  // The generation is captured before the request so that headers from a replaced media can be
  // recognised.
  int generation=mediaGeneration;
  try{
   System.Net.HttpWebRequest request=System.Net.WebRequest.Create(new Uri(source)) as System.Net.HttpWebRequest;
   // Icy-MetaData: 1 asks the server to send icy headers. A non-HTTP URI yields a null request,
   // and nothing is collected.
   if(request!=null){request.UserAgent="Alroza Spilarinn";request.Headers.Add("Icy-MetaData","1");request.Timeout=8000;request.ReadWriteTimeout=8000;request.AllowAutoRedirect=true;
    // Only icy-* headers are kept. They are merged into streamHeaders, which ResetStreamInfo
    // clears per media; headers that arrive after the media changed are dropped.
    using(System.Net.HttpWebResponse response=await request.GetResponseAsync() as System.Net.HttpWebResponse)if(response!=null&&generation==mediaGeneration)foreach(string key in response.Headers.AllKeys)if(key.StartsWith("icy-",StringComparison.OrdinalIgnoreCase))streamHeaders[key]=response.Headers[key];
   }
  }catch(Exception){}
 }
 /// <summary>
 /// Clears the station record and resets its next-status time to the earliest value.
 /// </summary>
 void ResetAlrozaStation() { alrozaStation=null;nextAlrozaStatus=DateTime.MinValue; }
 /// <summary>
 /// Slot 0 always takes the station name. Slots 12, 6 and 11 are filled only when empty, and logo,
 /// listener and bitrate rows are added to Headers.
 /// </summary>
 void MergeAlrozaStation(StreamSnapshot snapshot){
  if(alrozaStation==null)return;AlrozaStation station=alrozaStation;snapshot.Values[0]=station.station;
  if(snapshot.At(12).Length==0 && !string.IsNullOrWhiteSpace(station.title))snapshot.Values[12]=station.title;
  if(snapshot.At(6).Length==0)snapshot.Values[6]=station.slogan??"";
  if(snapshot.At(11).Length==0)snapshot.Values[11]=station.language??"";
  snapshot.Headers["Stöðvarmynd"]=station.Logo;
  if(station.listeners.HasValue)snapshot.Headers["Hlustendur"]=station.listeners.Value.ToString();
  if(station.bitrate.HasValue)snapshot.Headers["Bitahraði stöðvar"]=station.bitrate.Value+" kb/s";
 }
 /// <summary>
 /// Returns a disc URI for a DVD or Blu-ray folder layout, or null when none matches.
 /// </summary>
 static string DetectDiscFolder(string path) {
  if(System.IO.File.Exists(System.IO.Path.Combine(path,"VIDEO_TS.IFO")) || System.IO.File.Exists(System.IO.Path.Combine(path,"VIDEO_TS","VIDEO_TS.IFO"))) return MediaCatalog.DiscUri("dvd",path);
  if(System.IO.File.Exists(System.IO.Path.Combine(path,"BDMV","index.bdmv"))) return MediaCatalog.DiscUri("bluray",path);
  // Handles a path that is the BDMV folder itself. The trailing separator is trimmed so
  // GetFileName yields "BDMV", and the disc root becomes the parent, e.g. "D:\Film\BDMV\" gives
  // "D:\Film".
  if(System.IO.File.Exists(System.IO.Path.Combine(path,"index.bdmv")) && string.Equals(System.IO.Path.GetFileName(System.IO.Path.GetFullPath(path).TrimEnd(System.IO.Path.DirectorySeparatorChar)),"BDMV",StringComparison.OrdinalIgnoreCase)) return MediaCatalog.DiscUri("bluray",System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path).TrimEnd(System.IO.Path.DirectorySeparatorChar)));
  return null;
 }
 bool ChooseSoundFont() {
  // Returns false when the dialog is cancelled.
  OpenFileDialog dialog=new OpenFileDialog{Title="Veldu MIDI hljóðbanka",Filter="SoundFont hljóðbanki|*.sf2;*.sf3"};bool? opened=dialog.ShowDialog(window);if(opened!=true)return false;
  // A SoundFont is a RIFF file: bytes 0-3 are "RIFF", 4-7 the size, and 8-11 the form type "sfbk".
  // A short read or a mismatch throws FormatException, which callers such as the MIDI button catch
  // through Safe.
  using(var stream=System.IO.File.OpenRead(dialog.FileName)){byte[] header=new byte[12];if(stream.Read(header,0,header.Length)!=12 || Encoding.ASCII.GetString(header,0,4)!="RIFF" || Encoding.ASCII.GetString(header,8,4)!="sfbk")throw new FormatException("Skráin er ekki gildur SoundFont hljóðbanki.");}
  // The chosen path is stored as plain text in SoundFontFile, and its folder is created if needed.
  System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(MediaCatalog.SoundFontFile));System.IO.File.WriteAllText(MediaCatalog.SoundFontFile,dialog.FileName);Text("Status","MIDI hljóðbanki valinn: "+System.IO.Path.GetFileName(dialog.FileName));return true;
 }
 bool EnsureMidi(string source) {
  // Cue entries are decoded to their underlying file first. Anything other than .mid, .midi or
  // .rmi passes, as does MIDI once a SoundFont is configured; otherwise the user is prompted, and
  // cancelling returns false.
  CueItem cue;if(CueItem.TryDecode(source,out cue))source=cue.Source;string ext=System.IO.Path.GetExtension(source).ToLowerInvariant();if(ext!=".mid"&&ext!=".midi"&&ext!=".rmi")return true;if(MediaCatalog.SoundFont().Length>0)return true;Text("Status","MIDI þarf SoundFont hljóðbanka (.sf2 / .sf3).");return ChooseSoundFont();
 }

 void ShowFormats() {
  // The dialog is borderless, so dragging is done from the title, and it reuses the main window's
  // resources for styling.
  var dialog=new Window{Title="Alroza Spilarinn",Width=810,Height=660,MinWidth=640,MinHeight=420,WindowStyle=WindowStyle.None,Owner=window,WindowStartupLocation=WindowStartupLocation.CenterOwner,Background=B("#0C1D28"),Foreground=B("#E7F2F4"),Resources=window.Resources};
  var panel=new DockPanel{Margin=new Thickness(24)};
  var title=new TextBlock(){Text="Skráarsnið og miðlar",FontSize=24,Margin=new Thickness(0,0,0,18)};
  title.MouseLeftButtonDown+=delegate{dialog.DragMove();};
  DockPanel.SetDock(title,Dock.Top);panel.Children.Add(title);
  var actions=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,16,0,0)};
  var disc=new Button{Content="Opna disk / ISO",Margin=new Thickness(0,0,10,0)};disc.Click+=delegate{dialog.Close();OpenDisc();};
  var midi=new Button{Content="Velja MIDI hljóðbanka",Margin=new Thickness(0,0,10,0)};midi.Click+=delegate{Safe(delegate{ChooseSoundFont();});};
  var close=new Button{Content="Loka"};close.Click+=delegate{dialog.Close();};
  actions.Children.Add(disc);actions.Children.Add(midi);actions.Children.Add(close);
  DockPanel.SetDock(actions,Dock.Bottom);panel.Children.Add(actions);
  // Each format list is sorted, stripped of its leading dot and uppercased, e.g. ".mkv" becomes
  // "MKV".
  string details="ALROZA SPILARINN 0.8.0\n\nMYNDSKEIÐ OG GEYMSLUSNIÐ\n"+string.Join(", ",MediaCatalog.Video.OrderBy(x=>x).Select(x=>x.TrimStart('.').ToUpperInvariant()))+"\n\nHLJÓÐ OG TRACKER\n"+string.Join(", ",MediaCatalog.Audio.OrderBy(x=>x).Select(x=>x.TrimStart('.').ToUpperInvariant()))+"\n\nSKJÁTEXTAR\n"+string.Join(", ",MediaCatalog.Subtitles.OrderBy(x=>x).Select(x=>x.TrimStart('.').ToUpperInvariant()))+"\n\nLAGALISTAR\nM3U, M3U8, PLS, XSPF, CUE, ASX, WPL. CUE styður einstök hljóðlög, tímastöður og flytjanda / titil. HLS-listar fara í aðlögunarhæfa streymisspilun.\n\nDISKAR\nDVD-Video, VCD / SVCD, Audio CD, Blu-ray, ISO og VIDEO_TS / BDMV möppur. ISO er sjálfgefið opnað sem DVD; veldu Blu-ray í diskaglugganum fyrir Blu-ray ISO.\n\nVIÐBÓTARKRÖFUR\nMIDI þarf gildan SoundFont (.sf2 / .sf3); valið vistast fyrir næstu spilun. Blu-ray valmyndir geta þurft Java. Dulkóðað Blu-ray efni getur þurft viðeigandi bókasöfn og lögmætan aðgang.\n\nSkráarending ein og sér tryggir ekki spilun. Innihald, merkjamál, skemmdir, diskagerð og aðgangsvörn ráða úrslitum. TXT þarf að vera raunveruleg skjátextaskrá; CUE þarf að vísa í tiltækar hljóðskrár.";
  // Added last, the read-only TextBox fills the space left between the title and the buttons.
  panel.Children.Add(new TextBox{Text=details,IsReadOnly=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,FontSize=13});
  dialog.Content=panel;dialog.ShowDialog();
 }
}
