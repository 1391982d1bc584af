/*
 * Builds the fixed-size classic skin window, pushes tag and stream metadata and artwork into the
 * track list, the main window and an open info editor, runs the startup settings dialog, and saves
 * and restores the playback session as JSON. These members share App state: current and tracks
 * select the track, localTagDocument and streamSnapshot hold its metadata, mediaGeneration,
 * artworkRevision and localArtKey guard late artwork loads, and the infoWindow, infoText,
 * infoImage and infoSource fields stay set only while the info editor is open. Restore calls
 * ReadStartupSettings first, because Save and Restore both branch on
 * startupSettings.ResumeLastPlayback. Settings and session files are written to a temporary file
 * first and then swapped into place.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using WinForms=System.Windows.Forms;
using Microsoft.Win32;

partial class App{
 /// <summary>
 /// Draws on a 275x348 canvas that a uniform Viewbox scales to the window, as three 116-high bands:
 /// player at y 0, equalizer at 116 and playlist at 232. ClassicAt places each element in canvas
 /// units. The sliders bind two-way to the shared volume, seek and band objects, so this window and
 /// the main window move together.
 /// </summary>
 void BuildClassicSkin(){
   classicCanvas=new Canvas{Width=275,Height=348,Background=B(activeSkin.background),ClipToBounds=true};
   var frame=new Viewbox{Child=classicCanvas,Stretch=Stretch.Uniform};classicWindow.Content=frame;
   ClassicAt(new Border{Background=new LinearGradientBrush(SkinFiles.Color(activeSkin.panel),SkinFiles.Color(activeSkin.panelAlt),90),BorderBrush=B(activeSkin.border),BorderThickness=new Thickness(1)},0,0,275,116);
   ClassicAt(new TextBlock{Text="ALROZA SPILARINN · CLASSIC",FontSize=9,Foreground=B(activeSkin.text)},9,3,230,14);
   ClassicAt(new Border{Background=B(activeSkin.background),CornerRadius=new CornerRadius(4)},10,21,255,28);
   // The drag strip ends at x 258, so it does not cover the close button placed at x 263.
   var titleBar=new Border{Background=Brushes.Transparent};ClassicAt(titleBar,0,0,258,14);
   titleBar.MouseLeftButtonDown+=(s,e)=>classicWindow.DragMove();
   var close=new Button{Content="×",Padding=new Thickness(0),FontSize=10,Background=Brushes.Transparent,BorderThickness=new Thickness(0),Foreground=B(activeSkin.text)};ClassicAt(close,263,2,10,10);close.Click+=(s,e)=>classicWindow.Close();
   classicTime=new TextBlock{Text=Clock(vlc.Time),FontFamily=new FontFamily("Consolas"),FontSize=19,Foreground=B(activeSkin.accent),Background=B(activeSkin.background)};ClassicAt(classicTime,38,24,67,23);
   // Shows the current track's name only when current is a valid index, and the player name
   // otherwise.
   classicTitle=new TextBlock{Text=current>=0&&current<tracks.Count?tracks[current].Name:"Alroza Spilarinn",FontSize=8,Foreground=B(activeSkin.text),Background=B(activeSkin.background),TextTrimming=TextTrimming.CharacterEllipsis};ClassicAt(classicTitle,111,25,155,12);
   var vol=new Slider{Minimum=0,Maximum=100,Height=12,Template=ClassicSlider()};vol.SetBinding(Slider.ValueProperty,new Binding("Value"){Source=volume,Mode=BindingMode.TwoWay});ClassicAt(vol,107,54,68,13);
   var seekSlider=new Slider{Minimum=0,Maximum=1000,IsMoveToPointEnabled=true,Template=ClassicSlider()};seekSlider.SetBinding(Slider.ValueProperty,new Binding("Value"){Source=seek,Mode=BindingMode.TwoWay});WireSeek(seekSlider);ClassicAt(seekSlider,16,72,249,11);
   // The actions line up by index with icons and tips. Play resumes a paused track, calls Toggle
   // from any state except Playing, and does nothing while playing. Pause acts only when playing
   // or paused. Stop and EQ reset raise Click on the main window's buttons so the same handlers
   // run.
   Action[] actions={()=>Next(-1),()=>{int st=VLC.libvlc_media_player_get_state(vlc.Player);if(st==(int)LibVLCState.Paused){VLC.libvlc_media_player_pause(vlc.Player);}else if(st!=(int)LibVLCState.Playing){Toggle();}},()=>{int st=VLC.libvlc_media_player_get_state(vlc.Player);if(st==(int)LibVLCState.Playing||st==(int)LibVLCState.Paused){VLC.libvlc_media_player_pause(vlc.Player);}},()=>Get<Button>("Stop").RaiseEvent(new RoutedEventArgs(Button.ClickEvent)),()=>Next(1),Open};
   string[] icons={"⏮","▶","Ⅱ","■","⏭","⏏"},tips={"Fyrra","Spila","Hlé","Stöðva","Næsta","Opna"};
   for(int i=0;i<6;i++){int ix=i;var b=new Button{Padding=new Thickness(0),BorderThickness=new Thickness(0),Background=Brushes.Transparent,ToolTip=tips[i],FontSize=12};
    // ix copies i so each handler keeps its own index. The first five buttons are 23x18 at
    // x=16+i*23 (i=4 gives 108). Eject is 22x16 at x 136. Every click runs through Safe.
    int w=i<5?23:22,h=i<5?18:16;b.Content=icons[i];b.Background=B(activeSkin.button);b.BorderBrush=B(activeSkin.border);b.BorderThickness=new Thickness(1);b.Click+=(s,e)=>Safe(actions[ix]);ClassicAt(b,i<5?16+i*23:136,i<5?88:89,w,h);}
   var eq0=new Button{Content="0dB",ToolTip="Endurstilla tónjafnara",FontSize=7,Padding=new Thickness(0)};ClassicAt(eq0,219,57,23,13);eq0.Click+=(s,e)=>Get<Button>("ResetEQ").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
   ClassicAt(new Border{Background=B(activeSkin.panelAlt),BorderBrush=B(activeSkin.border),BorderThickness=new Thickness(2)},0,116,275,116);
   ClassicAt(new TextBlock{Text="ALROZA · TÓNJAFNARI",Foreground=B(activeSkin.text),FontSize=9,TextAlignment=TextAlignment.Center},5,120,265,15);
   // Each band gets a vertical slider from -20 to 20 at x=15+i*25. Its frequency label is picked
   // by the same index from a ten-entry table.
   for(int i=0;i<bands.Count;i++){var eq=new Slider{Minimum=-20,Maximum=20,Orientation=Orientation.Vertical,Template=bands[i].Template,ToolTip="EQ "+(i+1)};eq.SetBinding(Slider.ValueProperty,new Binding("Value"){Source=bands[i],Mode=BindingMode.TwoWay});ClassicAt(eq,15+i*25,141,16,65);
    ClassicAt(new TextBlock{Text=new[]{"60","170","310","600","1k","3k","6k","12k","14k","16k"}[i],FontSize=6,Foreground=B(activeSkin.muted),TextAlignment=TextAlignment.Center},8+i*25,212,28,12);}
   ClassicAt(new Border{Background=B(activeSkin.panel),BorderBrush=B(activeSkin.border),BorderThickness=new Thickness(2)},0,232,275,116);
   ClassicAt(new TextBlock{Text="LAGALISTI",FontSize=9,Foreground=B(activeSkin.text)},9,237,160,13);
   classicCount=new TextBlock{Text=tracks.Count+" lög",FontSize=8,Foreground=B(activeSkin.muted),TextAlignment=TextAlignment.Right};ClassicAt(classicCount,200,237,65,13);
   var list=new ListBox{ItemsSource=tracks,Background=B(activeSkin.background),Foreground=B(activeSkin.text),BorderThickness=new Thickness(0),FontSize=8};
   // The progress bar binds Progress against a maximum of 1000. Its colours use DynamicResource
   // keys, so they follow later skin changes.
   list.ItemTemplate=(DataTemplate)System.Windows.Markup.XamlReader.Parse("<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><StackPanel Margin='3,2'><TextBlock Text='{Binding Name}' TextTrimming='CharacterEllipsis' FontSize='8'/><ProgressBar Value='{Binding Progress}' Maximum='1000' Height='2' Margin='0,2,0,0' Foreground='{DynamicResource SkinAccent}' Background='{DynamicResource SkinBorder}'/></StackPanel></DataTemplate>");
   // The bare container template drops the default ListBoxItem chrome. A double-click plays the
   // selected index, and nothing happens when no item is selected.
   var itemStyle=new Style(typeof(ListBoxItem));itemStyle.Setters.Add(new Setter(Control.PaddingProperty,new Thickness(0)));itemStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty,HorizontalAlignment.Stretch));itemStyle.Setters.Add(new Setter(Control.TemplateProperty,(ControlTemplate)System.Windows.Markup.XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='ListBoxItem'><Border Background='{TemplateBinding Background}'><ContentPresenter/></Border></ControlTemplate>")));list.ItemContainerStyle=itemStyle;list.MouseDoubleClick+=(s,e)=>{if(list.SelectedIndex>=0)Safe(()=>Play(list.SelectedIndex));};ClassicAt(list,7,253,261,88);
 }
 /// <summary>
 /// Joins Album, Year and Genres in that order, skipping missing or blank values, then adds the
 /// duration if it is positive, all separated by " · ". For example, Album "A", no Year, Genres
 /// "Rock" and 200 s gives "A · Rock · " followed by Clock(200000).
 /// </summary>
 string TagDetail(TagDocument document){
  var parts=new List<string>();string value;
  foreach(var key in new[]{"Album","Year","Genres"})if(document.Values.TryGetValue(key,out value)&&!string.IsNullOrWhiteSpace(value))parts.Add(value);
  if(document.Duration.TotalSeconds>0)parts.Add(Clock((long)document.Duration.TotalMilliseconds));
  return string.Join(" · ",parts);
 }
 /// <summary>
 /// Returns when no valid track is current. Otherwise local tag values overwrite the snapshot's
 /// numbered slots before the title and detail are worked out, and the changed snapshot becomes
 /// streamSnapshot.
 /// </summary>
 void ApplyLocalInfo(StreamSnapshot snapshot){
  if(current<0||current>=tracks.Count)return;
  var source=tracks[current].Source;
  if(localTagDocument!=null){
   // Maps each tag key to a snapshot slot. Only keys the tag document holds overwrite a slot, so
   // other slots keep their stream values.
   var mapping=new Dictionary<string,int>{{"Title",0},{"Performers",1},{"Album",4},{"Genres",2},{"Track",5},{"Year",8},{"TrackCount",17},{"Disc",24},{"DiscCount",25},{"AlbumArtists",23},{"Copyright",3},{"Publisher",13},{"Comment",6}};
   string value;foreach(var item in mapping)if(localTagDocument.Values.TryGetValue(item.Key,out value))snapshot.Values[item.Value]=value;
  }
  // A cue-encoded source uses the cue item's name. Any other source lets the snapshot choose a
  // heading, with the file name without extension as the fallback.
  var plain=CueItem.TryDecode(source,out var cue)?cue.Name:snapshot.Heading(Path.GetFileNameWithoutExtension(source));
  var detail=localTagDocument==null?snapshot.Summary():TagDetail(localTagDocument);
  // An empty detail is stored as null, not as an empty string.
  tracks[current].SetMetadata(plain,detail.Length>0?detail:null);Text("NowTitle",plain);Text("StageTrack",plain);Text("HeroTitle",plain);
  Text("HeroDetail",tracks[current].Detail);streamSnapshot=snapshot;
  UpdateInfoDetails(snapshot);
  var art=snapshot.At(15);
  // Engine artwork from slot 15 is loaded only when the tag document has no cover, the value is
  // non-empty and it differs from the last request. localArtKey is set before loading, so repeated
  // snapshots with the same art do not start another load.
  if(localTagDocument?.Cover==null&&art.Length>0&&art!=localArtKey){localArtKey=art;LoadLocalEngineArt(art,mediaGeneration,artworkRevision);}
 }
 /// <summary>
 /// Decodes the artwork on a worker thread. The result is applied only if the media generation,
 /// artwork revision and requested key are all unchanged, so a load that finishes after a track
 /// change is dropped. Any failure is swallowed and leaves the current image in place. Slot 16
 /// supplies the tooltip, with a fallback label.
 /// </summary>
 async void LoadLocalEngineArt(string art,int generation,int revision){
  try{var bitmap=await Task.Run(()=>StreamArtwork.Load(art));
   if(generation==mediaGeneration&&revision==artworkRevision&&localArtKey==art){bitmap.Freeze();ApplyMediaArtwork(bitmap,streamSnapshot?.At(16)??"Albúmmynd");}
  }catch(Exception){}
 }
 /// <summary>
 /// Writes only while the info editor is open on the current track's source. Technical text from
 /// the local tag document comes first when present.
 /// </summary>
 void UpdateInfoDetails(StreamSnapshot snapshot){
  if(infoText!=null&&current>=0&&current<tracks.Count&&infoSource==tracks[current].Source)
   infoText.Text=(localTagDocument!=null&&!string.IsNullOrEmpty(localTagDocument.Technical)?localTagDocument.Technical+"\n\n":"")+snapshot.Details(infoSource);
 }
 /// <summary>
 /// Both brand images always update. The editor's cover updates only when the editor shows the
 /// current source and, for a MediaInfoEditor, the user has not changed the cover there.
 /// </summary>
 void ApplyMediaArtwork(BitmapSource image,string label){
  foreach(var name in new[]{"HeroBrand","MiniBrand"}){Get<Image>(name).Source=image;Get<Image>(name).ToolTip=label;}
  var editor=infoWindow as MediaInfoEditor;if(infoImage!=null&&current>=0&&infoSource==tracks[current].Source&&(editor==null||!editor.CoverChanged))infoImage.Source=image;
 }
 /// <summary>
 /// Only one editor exists at a time; a second call just activates it. It starts from
 /// streamSnapshot, or from fresh player metadata when there is none. The Closed handler clears the
 /// four info fields, so UpdateInfoDetails and ApplyMediaArtwork stop writing into a closed window.
 /// </summary>
 void ShowMediaInfo(){
  if(infoWindow!=null){infoWindow.Activate();return;}
  if(current<0||current>=tracks.Count){Text("Status","Veldu og spilaðu lag til að skoða upplýsingar.");return;}
  infoSource=tracks[current].Source;
  var editor=new MediaInfoEditor(window,infoSource,streamSnapshot??vlc.Metadata(),Get<Image>("HeroBrand").Source);
  infoWindow=editor;infoText=editor.TechnicalText;infoImage=editor.CoverImage;editor.SaveTags=SaveTags;
  editor.Closed+=(s,e)=>{infoWindow=null;infoText=null;infoImage=null;infoSource="";};
  editor.Show();
 }
 /// <summary>
 /// Sits in the same directory as the session file.
 /// </summary>
 string SettingsPath{get{return Path.Combine(Path.GetDirectoryName(sessionPath),"settings.json");}}
 /// <summary>
 /// Starts from defaults. A missing file, a null result or any read or parse error leaves default
 /// settings.
 /// </summary>
 void ReadStartupSettings(){
  startupSettings=new StartupSettings();
  try{
   if(File.Exists(SettingsPath)){
    using(var input=File.OpenRead(SettingsPath))startupSettings=(StartupSettings)new DataContractJsonSerializer(typeof(StartupSettings)).ReadObject(input)??new StartupSettings();
   }
  }catch{startupSettings=new StartupSettings();}
 }
 /// <summary>
 /// Serializes to a .tmp file, then replaces or moves it into place. Exceptions reach the caller,
 /// and startupSettings changes only after the write succeeds.
 /// </summary>
 void WriteStartupSettings(StartupSettings value){
  Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
  var temporaryPath=SettingsPath+".tmp";
  using(var output=File.Create(temporaryPath))new DataContractJsonSerializer(typeof(StartupSettings)).WriteObject(output,value);
  if(File.Exists(SettingsPath))File.Replace(temporaryPath,SettingsPath,null);
  else File.Move(temporaryPath,SettingsPath);
  startupSettings=value;
 }
 void ShowSettings(){
  if(settingsWindow!=null){settingsWindow.Activate();return;}
  // Sharing the main window's resources lets the skin keys used with SetResourceReference below
  // resolve.
  settingsWindow=new Window{Title="Alroza Spilarinn · Stillingar",Width=650,Height=415,MinWidth=560,MinHeight=360,Owner=window,WindowStyle=WindowStyle.None,WindowStartupLocation=WindowStartupLocation.CenterOwner,Resources=window.Resources};
  settingsWindow.SetResourceReference(Control.BackgroundProperty,"SkinBackground");
  settingsWindow.SetResourceReference(Control.ForegroundProperty,"SkinText");
  var chrome=new Border{Padding=new Thickness(25),BorderThickness=new Thickness(1)};
  chrome.SetResourceReference(Border.BorderBrushProperty,"SkinBorder");
  var root=new DockPanel();chrome.Child=root;settingsWindow.Content=chrome;
  var title=new DockPanel{Margin=new Thickness(0,0,0,22)};
  var closeButton=new Button{Content="×",Width=34,Padding=new Thickness(0)};
  DockPanel.SetDock(closeButton,Dock.Right);title.Children.Add(closeButton);title.Children.Add(new TextBlock{Text="Stillingar",FontSize=25,FontWeight=FontWeights.SemiBold});
  // Drags only when the press did not start inside a Button, so the close button still gets its
  // click.
  title.MouseLeftButtonDown+=(s,e)=>{if(Ancestor<Button>(e.OriginalSource as DependencyObject)==null)settingsWindow.DragMove();};
  closeButton.Click+=(s,e)=>settingsWindow.Close();
  DockPanel.SetDock(title,Dock.Top);root.Children.Add(title);
  var content=new StackPanel();
  content.Children.Add(new TextBlock{Text="Þegar spilarinn er opnaður",FontSize=17,Margin=new Thickness(0,0,0,16)});
  var emptyMode=new RadioButton{Content="Opna auðan spilara",IsChecked=!startupSettings.ResumeLastPlayback,GroupName="Startup",Margin=new Thickness(0,0,0,14)};emptyMode.SetResourceReference(Control.ForegroundProperty,"SkinText");
  var resume=new RadioButton{Content="Endurheimta síðustu spilun og halda áfram",IsChecked=startupSettings.ResumeLastPlayback,GroupName="Startup",Margin=new Thickness(0,0,0,16)};resume.SetResourceReference(Control.ForegroundProperty,"SkinText");
  content.Children.Add(emptyMode);content.Children.Add(resume);
  var detail=new TextBlock{Text="Sjálfgefið opnast spilarinn auður. Endurheimt geymir lagalistann, lagið og spilunarstöðuna. "
   +"Lag sem var í hléi verður áfram í hléi. Streymi byrjar aftur í beinni.",TextWrapping=TextWrapping.Wrap,FontSize=12,Margin=new Thickness(0,0,0,14)};detail.SetResourceReference(TextBlock.ForegroundProperty,"SkinMuted");
  content.Children.Add(detail);
  var status=new TextBlock{FontSize=12,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,10)};
  content.Children.Add(status);
  var actions=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right};
  var save=new Button{Content="Vista stillingar",Padding=new Thickness(20,9,20,9)};
  var cancel=new Button{Content="Hætta við",Padding=new Thickness(15,9,15,9),Margin=new Thickness(10,0,0,0)};
  // The actions are docked at the bottom before content is added, because a DockPanel's last child
  // fills the space left over.
  actions.Children.Add(save);actions.Children.Add(cancel);DockPanel.SetDock(actions,Dock.Bottom);root.Children.Add(actions);
  root.Children.Add(content);
  cancel.Click+=(s,e)=>settingsWindow.Close();
  save.Click+=(s,e)=>{try{
   // Save runs right after the settings write, so the session file reflects the new choice at
   // once: turning resume off writes an empty queue. On failure the dialog stays open and shows
   // the error in its status line.
   var value=new StartupSettings{ResumeLastPlayback=resume.IsChecked==true};WriteStartupSettings(value);Save();
   Text("Status",startupSettings.ResumeLastPlayback?"Síðasta spilun verður endurheimt við næstu opnun.":"Spilarinn mun opnast auður.");settingsWindow.Close();
  }catch(Exception error){status.Text="Ekki tókst að vista: "+error.Message;}};
  settingsWindow.KeyDown+=(s,e)=>{if(e.Key==Key.Escape)settingsWindow.Close();};
  settingsWindow.Closed+=(s,e)=>settingsWindow=null;
  settingsWindow.Show();
 }
 /// <summary>
 /// Cue entries need their underlying file to exist. Disc sources are refused. URLs are accepted
 /// when ValidateStream does not throw. Local paths must exist and must not be a playlist or a skin
 /// archive (.wsz, .wal, .skagaskin).
 /// </summary>
 static bool CanRestoreTrack(string source){
  if(string.IsNullOrWhiteSpace(source))return false;
  if(CueItem.TryDecode(source,out var cue))return File.Exists(cue.Source);
  if(MediaCatalog.IsDisc(source))return false;
  if(source.Contains("://")){try{MediaSources.ValidateStream(source);return true;}catch{return false;}}
  return File.Exists(source)&&!MediaSources.IsPlaylist(source)&&!new[]{".wsz",".wal",".skagaskin"}.Contains(Path.GetExtension(source).ToLowerInvariant());
 }
 /// <summary>
 /// Volume is always saved. The queue, current index and position are kept only when resume is on;
 /// otherwise an empty queue and Current -1 are written. WasPlaying and HadMedia come from the
 /// player state at save time. Any error is swallowed.
 /// </summary>
 void Save(){
  try{int mediaState=vlc==null?(int)LibVLCState.Nothing:VLC.libvlc_media_player_get_state(vlc.Player);bool resume=startupSettings.ResumeLastPlayback;
   Session session=new Session{Queue=resume?tracks.Select(t=>t.Source).ToArray():new string[0],Volume=(int)volume.Value,Current=resume?current:-1,Position=resume&&current>=0?Math.Max(0,vlc.Time):0,WasPlaying=mediaState==(int)LibVLCState.Playing,HadMedia=mediaState==(int)LibVLCState.Playing||mediaState==(int)LibVLCState.Paused};
   Directory.CreateDirectory(Path.GetDirectoryName(sessionPath));
   var temporaryPath=sessionPath+".tmp";
   using(var output=File.Create(temporaryPath)) new DataContractJsonSerializer(typeof(Session)).WriteObject(output,session);
   if(File.Exists(sessionPath))File.Replace(temporaryPath,sessionPath,null);else File.Move(temporaryPath,sessionPath);
  }catch(Exception){}
 }
 /// <summary>
 /// Volume is restored even when skipQueue is set, clamped to 0..100, with 75 when absent. Tracks
 /// that fail CanRestoreTrack are dropped, and at most the first 5000 entries are checked.
 /// </summary>
 void Restore(bool skipQueue=false){
  ReadStartupSettings();
  try{
   if(!File.Exists(sessionPath))return;Session session;
   using(var input=File.OpenRead(sessionPath))session=(Session)new DataContractJsonSerializer(typeof(Session)).ReadObject(input);
   if(session==null)return;
   volume.Value=session.Volume.HasValue?Math.Max(0,Math.Min(100,session.Volume.Value)):75;
   if(!startupSettings.ResumeLastPlayback||skipQueue||session.Queue==null)return;
   int restored=-1;
   for(int i=0;i<Math.Min(5000,session.Queue.Length);i++)
    if(CanRestoreTrack(session.Queue[i])){
     // Maps the saved index to the track's new position after filtering. With an empty list, a
     // queue [a, missing b, c] and Current 2 gives restored 1. If the saved current entry was
     // dropped, restored stays -1 and nothing plays.
     if(i==session.Current)restored=tracks.Count;
     tracks.Add(new Track{Source=session.Queue[i]});
    }
   UpdateCount();
   if(restored>=0&&session.HadMedia){
    // Playback restarts only if media was loaded at save time. Streams start again at 0 (live),
    // while files seek to the saved position. pauseAfterSeek keeps a track that was paused paused.
    Play(restored);pendingPosition=tracks[restored].Kind=="STREYMI"?0:Math.Max(0,session.Position);
    pauseAfterSeek=!session.WasPlaying;
   }
  }catch(Exception error){Text("Status","Síðasta spilun gat ekki hlaðist: "+error.Message);}
 }
 void InitVideoInput(){
  // The callback can arrive off the UI thread, so work is queued to the dispatcher at Input
  // priority. closing is checked both before queuing and when the work runs.
  videoInput=new VideoInput(panel.Handle,command=>{
   if(closing||window.Dispatcher.HasShutdownStarted)return;
   window.Dispatcher.BeginInvoke(DispatcherPriority.Input,new Action(()=>{
    if(closing)return;
    // Command 4 forwards mouse movement only while the video is fullscreen. Command 2 leaves video
    // fullscreen if it is active, otherwise window fullscreen. Any other value toggles video
    // fullscreen.
    if(command==4){
     if(videoFullscreen)FullscreenMouseMoved();
     return;
    }
    if(command==2){
     if(videoFullscreen)SetVideoFullscreen(false);else SetFullscreen(false);
     return;
    }
    ToggleVideoFullscreen();
   }));
  });
  videoInput.Refresh();
 }
 /// <summary>
 /// False for still images or when no player exists. Otherwise it reports whether libvlc gives a
 /// non-zero video output count.
 /// </summary>
 bool HasVideo(){return !stillImage&&vlc!=null&&VLC.libvlc_media_player_has_vout(vlc.Player)!=0;}
}
