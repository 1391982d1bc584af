/*
 * Drives media playback through a VLC wrapper. It loads paths into the shared `tracks` list,
 * starts a track with `Play`, and relies on a periodic `Tick` to mirror player state into the UI,
 * apply deferred seeks and advance at the end. It also handles fullscreen windowing, the file,
 * folder, stream and subtitle dialogs, and the equalizer. `ConfigureEngine` replaces the whole
 * `vlc` instance, so any caller that needs playback to continue must reload the media itself.
 * Callers such as `ChangeVisual` and the deferred-play handler do this by setting
 * `pendingPosition` and `pauseAfterSeek` after `Play` or `Load` has reset them. `Tick` then
 * applies those values once the player reports playing or paused with a known length.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Markup;
using System.Windows.Shell;
using System.Windows.Threading;
using System.Text.RegularExpressions;
using System.IO.Compression;

partial class App {
    /// <summary>
    /// The `seeking` flag stops `Tick` from overwriting the slider while it is dragged. On release
    /// the seek is queued at Input priority instead of running inside the Preview handler, so the
    /// slider finishes its own handling of the release first. Both seek sliders are then synced,
    /// because `Seek` reads only `seek`.
    /// </summary>
    void WireSeek(Slider slider) {
        slider.PreviewMouseLeftButtonDown+=delegate{seeking=true;};
        slider.PreviewMouseLeftButtonUp+=delegate{window.Dispatcher.BeginInvoke((Action)delegate{seek.Value=slider.Value;heroSeek.Value=slider.Value;Seek();seeking=false;},System.Windows.Threading.DispatcherPriority.Input);};
        slider.KeyUp+=delegate{seek.Value=slider.Value;Seek();};
    }

    /// <summary>
    /// Scales the stage with window height and clamps it to 200–390. For example, 900 gives
    /// (900-230)*0.42=281.4, 600 gives 155.4 and is raised to 200, and 1200 gives 407.4 and is
    /// capped at 390.
    /// </summary>
    double StageSize() {
        return Math.Max(200,Math.Min(390,(window.ActualHeight-230)*0.42));
    }

    void AdaptStage() {
        Get<RowDefinition>("StageHeight").Height=new GridLength(StageSize());
    }

    /// <summary>
    /// Does nothing when the mode is unchanged. Otherwise it builds a fresh player, so the panel
    /// handle, every equalizer band and the volume are pushed again, and `lastAspect` is cleared so
    /// `Tick` resends the aspect ratio. It does not reload media.
    /// </summary>
    void ConfigureEngine(string mode) {
        if(activeVisual==mode) return;
        vlc.Dispose();
        vlc=new VLC(Home,mode);
        activeVisual=mode;
        lastAspect="";
        VLC.libvlc_media_player_set_hwnd(vlc.Player,panel.Handle);
        for(int band=0;band<bands.Count;band++) vlc.Equalizer((uint)band,(float)bands[band].Value);
        VLC.libvlc_audio_set_volume(vlc.Player,(int)volume.Value);
    }

    void ChangeVisual() {
        var selected=Get<ComboBox>("VisualMode").SelectedItem as ComboBoxItem;
        if(selected==null || vlc==null) return;
        var mode=(string)selected.Tag;
        if(mode==visualMode) return;
        // Time and state are read before `ConfigureEngine` disposes the old player, because they
        // are lost afterwards.
        var position=vlc.Time;var state=VLC.libvlc_media_player_get_state(vlc.Player);
        // The new mode is stored even when the current item is a video or image. The engine is not
        // rebuilt in that case; the mode takes effect when `Play` next starts an audio track.
        visualMode=mode;
        if(current>=0 && current<tracks.Count && (tracks[current].Kind=="MYNDSKEIÐ"||tracks[current].Kind=="MYND")){
            Text("Status","Sjónræn áhrif verða notuð við hljóðspilun.");return;
        }
        ConfigureEngine(mode);
        // A track that was playing or paused is reloaded on the new engine. `Tick` then seeks to
        // the saved position and re-pauses it if it was paused.
        if(current>=0 && current<tracks.Count && (state==VLC.libvlc_state_playing||state==VLC.libvlc_state_paused)){
            vlc.Load(tracks[current].Source);pendingPosition=Math.Max(0,position);
            pauseAfterSeek=state==VLC.libvlc_state_paused;ended=false;errorSeen=false;
        }
        Text("Status","Sjónræn áhrif: "+selected.Content+" · Skipting endurræsir spilunarvélina við sömu stöðu.");
    }

    /// <summary>
    /// Leaves video fullscreen first, then toggles window fullscreen based on whether the window is
    /// currently maximized.
    /// </summary>
    void Maximize() { if(videoFullscreen)SetVideoFullscreen(false);SetFullscreen(window.WindowState!=WindowState.Maximized); }
    void Fullscreen() { SetFullscreen(!fullScreen); }
    void SetFullscreen(bool value) {
        fullScreen=value;
        Get<Grid>("TitleBar").Visibility=Visibility.Visible;
        ((Grid)Get<Grid>("TitleBar").Parent).RowDefinitions[0].Height=new GridLength(40);
        window.Topmost=false;
        // The window is set back to Normal before the chrome and resize mode change, then
        // maximized again when entering fullscreen. Topmost is only set if the window is active,
        // so an inactive fullscreen window does not cover others.
        window.WindowState=WindowState.Normal;
        WindowChrome.SetWindowChrome(window,value?null:new WindowChrome{
            CaptionHeight=0,ResizeBorderThickness=new Thickness(6),GlassFrameThickness=new Thickness(0),
            CornerRadius=new CornerRadius(12)});
        window.ResizeMode=value?ResizeMode.NoResize:ResizeMode.CanResize;
        if(value) {
            window.WindowState=WindowState.Maximized;
            window.Topmost=window.IsActive;
        }
        Get<Button>("Maximize").Content=value?"❐":"□";
        Get<Button>("Maximize").ToolTip=value?"Endurheimta":"Stækka";
    }

    /// <summary>
    /// Audio files and streams are counted together as songs/streams. The empty-list placeholder
    /// shows only when nothing is queued.
    /// </summary>
    void UpdateCount() {
        ReadQueuedTags();
        Text("Count",tracks.Count+" á lista");
        Text("ListSummary",tracks.Count+" á listanum · "+tracks.Count(t=>t.Kind=="HLJÓÐ"||t.Kind=="STREYMI")+" lög / streymi · "+tracks.Count(t=>t.Kind=="MYNDSKEIÐ")+" myndskeið · "+tracks.Count(t=>t.Kind=="MYND")+" myndir · "+tracks.Count(t=>t.Kind=="DISKUR")+" diskar");
        Get<TextBlock>("Empty").Visibility=tracks.Count==0?Visibility.Visible:Visibility.Collapsed;
    }

    /// <summary>
    /// Expands each path into tracks and refreshes the counts once at the end. A `.wal` skin
    /// throws, which skips the remaining paths and the count refresh.
    /// </summary>
    void Add(IEnumerable<string> paths) {
        foreach(var path in paths) {
            var extension=Path.GetExtension(path).ToLowerInvariant();
            if(extension==".wsz" || extension==".skagaskin"){SaveSkin(SkinFiles.Read(path));continue;}
            if(extension==".wal")throw new NotSupportedException("Þetta skin-snið er ekki stutt. Veldu Classic .wsz eða .skagaskin.");
            // A folder that is recognised as a disc becomes one disc track. Otherwise only its
            // top-level files with known media, image or playlist extensions are passed back into
            // `Add`.
            if(Directory.Exists(path)){
                var disk=DetectDiscFolder(path);
                if(disk!=null){tracks.Add(new Track{Source=disk});continue;}
                Add(Directory.EnumerateFiles(path).Where(p=>Audio.Contains(Path.GetExtension(p).ToLowerInvariant())||Video.Contains(Path.GetExtension(p).ToLowerInvariant())||Images.Contains(Path.GetExtension(p).ToLowerInvariant())||MediaSources.IsPlaylist(p)));
            } else {
                // A local subtitle file is attached to the player if a track has been started; it
                // is never queued as a track.
                if(!path.Contains("://")&&MediaCatalog.Subtitles.Contains(extension)){
                    if(current>=0)vlc.Subtitle(path);else Text("Status","Opnaðu myndskeið áður en skjátexta er bætt við.");
                    continue;
                }
                if(!path.Contains("://")&&extension==".cda"){
                    // The first digit run in the file name becomes the disc track number, so
                    // `Track05.cda` appends "#5" to the cdda URI of the drive root. With no
                    // digits, the whole disc is used.
                    var number=Regex.Match(Path.GetFileNameWithoutExtension(path),@"\d+");
                    tracks.Add(new Track{Source=MediaCatalog.DiscUri("cdda",Path.GetPathRoot(Path.GetFullPath(path)))+(number.Success?"#"+int.Parse(number.Value):"")});continue;
                }
                if(!path.Contains("://")&&(extension==".iso"||extension==".ifo")) {
                    // An `.iso` points the DVD URI at the image file itself, while an `.ifo`
                    // points at its containing folder.
                    tracks.Add(new Track{Source=MediaCatalog.DiscUri("dvd",extension==".iso"?path:Path.GetDirectoryName(Path.GetFullPath(path)))});continue;
                }
                foreach(var item in MediaSources.ExpandLocal(path)) tracks.Add(new Track{Source=item});
            }
        }
        UpdateCount();
    }

    void Open() {
        var dialog=new Microsoft.Win32.OpenFileDialog{Multiselect=true,Title="Opna miðla eða lagalista",
            Filter="Allar skrár|*.*|Hljóð|"+string.Join(";",Audio.Select(x=>"*"+x))+"|Myndskeið|"+string.Join(";",Video.Select(x=>"*"+x))+"|Myndir|"+string.Join(";",Images.Select(x=>"*"+x))+"|Skjátextar|"+MediaCatalog.Pattern(MediaCatalog.Subtitles)+"|Diskamyndir|*.iso;*.ifo;*.mpls|"+MediaCatalog.PlaylistFilter};
        // The count is captured before adding, so playback starts at the first new item. If
        // nothing was added, that index equals `tracks.Count` and `Play` ignores it.
        if(dialog.ShowDialog(window)==true){var start=tracks.Count;Add(dialog.FileNames);Play(start);}
    }

    void Play(int index) {
        // Before the window has loaded, only the latest requested index is kept. `playDeferred`
        // ensures a single Loaded handler, which removes itself when it fires.
        if(!window.IsLoaded){
            deferredPlay=index;pendingPosition=-1;pendingFraction=-1;pauseAfterSeek=false;
            if(!playDeferred){
                playDeferred=true;
                RoutedEventHandler ready=null;
                ready=delegate{
                    window.Loaded-=ready;playDeferred=false;
                    var requested=deferredPlay;deferredPlay=-1;
                    // Position and pause flag are saved before `Play`, which clears them, and
                    // restored afterwards. A seek requested after the deferring call therefore
                    // survives the deferred start.
                    long position=pendingPosition;bool paused=pauseAfterSeek;
                    if(closing)return;
                    Play(requested);
                    if(position>=0){pendingPosition=position;pauseAfterSeek=paused;}
                };
                window.Loaded+=ready;
            }
            return;
        }
        // Playback requests are ignored while tags are being written and for out-of-range indexes.
        if(tagWriteInProgress)return;
        if(index<0 || index>=tracks.Count) return;
        ResetSection();
        if(!EnsureMidi(tracks[index].Source))return;
        if(videoFullscreen && (tracks[index].Kind=="HLJÓÐ" || tracks[index].Kind=="MYND")) SetVideoFullscreen(false);
        Get<Button>("VisualFocus").Visibility=Visibility.Collapsed;
        ResetStreamInfo();
        tracks[index].SetMetadata(null,null);
        stillImage=false;Get<Border>("ImageLayer").Visibility=Visibility.Collapsed;
        // Videos, images and discs always use the plain engine; only audio gets the selected
        // visualization.
        ConfigureEngine(tracks[index].Kind=="MYNDSKEIÐ"||tracks[index].Kind=="MYND"||tracks[index].Kind=="DISKUR"?"none":visualMode);
        pendingPosition=-1;pendingFraction=-1;pauseAfterSeek=false;
        // `preparingVideo` keeps the video layer visible while loading, before `Tick` can see any
        // video output. `UpdateLayout` then applies that visibility before the player is bound to
        // the panel handle.
        preparingVideo=tracks[index].Kind=="MYNDSKEIÐ"||tracks[index].Kind=="STREYMI"||tracks[index].Kind=="DISKUR"||activeVisual!="none";
        Get<Grid>("VideoLayer").Visibility=preparingVideo?Visibility.Visible:Visibility.Collapsed;
        window.UpdateLayout();
        VLC.libvlc_media_player_set_hwnd(vlc.Player,panel.Handle);
        // Local images are decoded by WPF with OnLoad caching, so the file is read fully during
        // `EndInit`. The player is stopped in that case. A format WPF cannot decode falls back to
        // VLC.
        if(tracks[index].Kind=="MYND" && !tracks[index].Source.Contains("://")) {
            try {
                var image=new BitmapImage();
                image.BeginInit();image.CacheOption=BitmapCacheOption.OnLoad;
                image.UriSource=new Uri(Path.GetFullPath(tracks[index].Source));image.EndInit();
                Get<Image>("StillImage").Source=image;VLC.libvlc_media_player_stop(vlc.Player);
                Get<Grid>("VideoLayer").Visibility=Visibility.Collapsed;
                Get<Border>("ImageLayer").Visibility=Visibility.Visible;stillImage=true;
            } catch(NotSupportedException) { vlc.Load(tracks[index].Source); }
        } else vlc.Load(tracks[index].Source);
        current=index;ended=false;errorSeen=false;
        queue.SelectedIndex=index;
        queue.ScrollIntoView(tracks[index]);
        Text("NowTitle",tracks[index].Name);
        Text("StageTrack",tracks[index].Name);
        Text("HeroTitle",tracks[index].Name);
        Text("HeroDetail",tracks[index].Detail);
        if(tracks[index].Kind=="STREYMI")FetchStreamHeadersAsync(tracks[index].Source);
        if(stillImage) {
            Text("NowState","Mynd til sýnis");
            Text("HeroTime","Mynd · veldu næsta miðil til að halda áfram");
            seek.Value=heroSeek.Value=0;
        }
        // Volume and playback rate are reapplied on every start because the player may be new or
        // just reloaded.
        VLC.libvlc_audio_set_volume(vlc.Player,(int)volume.Value);
        VLC.libvlc_media_player_set_rate(vlc.Player,rate);
    }

    /// <summary>
    /// Playing or paused media just toggles pause. Otherwise it plays the selected row, else the
    /// current or first track, and with an empty list it opens the file dialog.
    /// </summary>
    void Toggle() {
        var state=VLC.libvlc_media_player_get_state(vlc.Player);
        if(state==VLC.libvlc_state_playing || state==VLC.libvlc_state_paused) {VLC.libvlc_media_player_pause(vlc.Player);return;}
        if(tracks.Count>0)Play(queue.SelectedIndex>=0?queue.SelectedIndex:Math.Max(current,0));else Open();
    }

    void Next(int step){
        if(tracks.Count==0)return;
        // A disc first tries to step within itself; only when `StepDisc` returns false does it
        // move to another list entry.
        if(current>=0 && current<tracks.Count && MediaCatalog.IsDisc(tracks[current].Source) && vlc.StepDisc(step)){ended=false;return;}
        var target=current+step;
        // Shuffle picks any index except the current one; the count check keeps the loop from
        // spinning with one track. Repeat wraps around: with 5 tracks, 4+1 becomes 0 and 0-1
        // becomes 4. Without repeat, an out-of-range target is ignored by `Play`.
        if(shuffle && tracks.Count>1) {
            do target=random.Next(tracks.Count);while(target==current);
        } else if(repeat) {
            target=(target+tracks.Count)%tracks.Count;
        }
        Play(target);
    }
    void Remove() {
        var selected=queue.SelectedIndex;if(selected<0)return;
        // Stopping the current item sets `ended`, so `Tick` will not auto-advance to the next one.
        if(selected==current) {
            SetVideoFullscreen(false);
            VLC.libvlc_media_player_stop(vlc.Player);ended=true;
        }
        tracks.RemoveAt(selected);
        // Keeps `current` on the same item. For example, if `current` is 3 and entry 1 is removed,
        // `current` becomes 2. Removing the current item leaves `current` on the previous entry,
        // or -1.
        if(selected<=current)current--;
        UpdateCount();
    }
    /// <summary>
    /// The slider works in thousandths of the length, so 250 on a 200000 ms track seeks to 50000
    /// ms. Nothing happens while the length is unknown.
    /// </summary>
    void Seek() { var length=vlc.Length;if(length>0)vlc.Seek((long)(seek.Value*length/1000)); }
    /// <summary>
    /// Shows m:ss under an hour and h:mm:ss otherwise, with negatives clamped to zero. For example,
    /// 75000 gives "1:15" and 3723000 gives "1:02:03".
    /// </summary>
    static string Clock(long ms) { var time=TimeSpan.FromMilliseconds(Math.Max(0,ms));return time.TotalHours<1?((int)time.TotalMinutes)+time.ToString(@"\:ss"):((int)time.TotalHours)+time.ToString(@"\:mm\:ss"); }
    void Tick() {
        // Skipped while closing, while a still image is shown, and during tag writes.
        if(closing||stillImage || tagWriteInProgress)return;
        TickPlaybackTools();
        if(videoInput!=null)videoInput.Refresh();
        ProtectAudioSession();
        PollStreamInfo();
        var state=VLC.libvlc_media_player_get_state(vlc.Player);
        // For streams, a pending pause is applied as soon as playback starts and any pending
        // position is dropped, without waiting for a known length.
        if(pauseAfterSeek && state==VLC.libvlc_state_playing && current>=0 && tracks[current].Kind=="STREYMI") {
            VLC.libvlc_media_player_pause(vlc.Player);pauseAfterSeek=false;pendingPosition=-1;
        }
        var position=vlc.Time;var length=vlc.Length;
        // A deferred seek waits for a known length and a playing or paused state. A fraction is
        // scaled by the length, so 0.5 of 180000 gives 90000, and the target is clamped to
        // 0..length-1. Both pending values are cleared afterwards.
        if(length>0&&(pendingPosition>=0||pendingFraction>=0)&&(state==VLC.libvlc_state_playing||state==VLC.libvlc_state_paused)){
            var target=pendingPosition>=0?pendingPosition:(long)(pendingFraction*length);
            vlc.Seek(Math.Max(0,Math.Min(length-1,target)));pendingPosition=-1;pendingFraction=-1;
            if(pauseAfterSeek&&state==VLC.libvlc_state_playing)VLC.libvlc_media_player_pause(vlc.Player);
            pauseAfterSeek=false;
        }
        // Percent uses integer arithmetic on longs, so 45000 of 180000 shows 25%.
        Text("HeroTime",Clock(position)+" / "+Clock(length)+" · "+(length>0?Math.Min(100,Math.Max(0,position)*100/length):0)+"%");
        if(!seeking)heroSeek.Value=length>0?Math.Max(0,position)*1000d/length:0;
        if(current>=0&&current<tracks.Count){tracks[current].Progress=length>0?Math.Max(0,position)*1000d/length:0;tracks[current].ProgressText=Clock(position)+" / "+Clock(length);}
        Text("Elapsed",Clock(position));Text("Duration",Clock(length));
        if(!seeking)seek.Value=length>0?Math.Max(0,position)*1000d/length:0;
        Get<Button>("Play").Content=state==VLC.libvlc_state_playing?"Ⅱ":"▶";
        // These labels are indexed by the numeric libvlc state; any value outside the array falls
        // back to the first label.
        var states=new[]{"Tilbúið","Opna miðil…","Hleð inn…","Í spilun","Í hléi","Stöðvað","Spilun lokið","Spilun mistókst"};
        Text("NowState",state>=0&&state<states.Length?states[state]:"Tilbúið");
        int videoTracks=VLC.libvlc_video_get_track_count(vlc.Player);
        // Preparation ends once playback runs and the video track count has been reported.
        if(state==VLC.libvlc_state_playing&&videoTracks>=0)preparingVideo=false;
        // The video layer is shown when media is playing or paused and has a video output, video
        // tracks or an active visualization. It is also shown while an expected video is still
        // loading: at buffering or earlier, or playing before tracks are known. It is never shown
        // for a still image.
        var shouldShowVisual=!stillImage&&(((state==VLC.libvlc_state_playing||state==VLC.libvlc_state_paused)
            &&(VLC.libvlc_media_player_has_vout(vlc.Player)>0||videoTracks>0||activeVisual!="none"))||
            (current>=0&&preparingVideo&&(state<=VLC.libvlc_state_buffering||(state==VLC.libvlc_state_playing&&videoTracks<0))));
        Get<Button>("VisualFocus").Visibility=shouldShowVisual&&current>=0&&tracks[current].Kind!="HLJÓÐ"&&VLC.libvlc_video_get_track_count(vlc.Player)>0?Visibility.Visible:Visibility.Collapsed;
        Get<Grid>("VideoLayer").Visibility=shouldShowVisual?Visibility.Visible:Visibility.Collapsed;
        if(videoFullscreen&&!shouldShowVisual&&(state==VLC.libvlc_state_ended||state==VLC.libvlc_state_stopped||state==VLC.libvlc_state_error))SetVideoFullscreen(false);
        // If a visualization engine turns out to be playing media that has video, it switches to
        // the plain engine and reloads at the current position. The early return skips the rest of
        // this tick.
        if(shouldShowVisual&&activeVisual!="none") {
            if(VLC.libvlc_video_get_track_count(vlc.Player)>0&&current>=0&&current<tracks.Count) {
                ConfigureEngine("none");vlc.Load(tracks[current].Source);
                pendingPosition=Math.Max(0,position);
                return;
            } else {
                // The aspect is resent only when the panel size changes; the height is kept at
                // least 1, so 800x0 becomes "800:1".
                var aspect=panel.ClientSize.Width+":"+Math.Max(1,panel.ClientSize.Height);
                if(lastAspect!=aspect){vlc.Aspect(aspect);lastAspect=aspect;}
            }
        }
        // `ended` makes the advance happen once per finished track, and section looping suppresses
        // it.
        if(state==VLC.libvlc_state_ended&&!ended&&!loopSection){ended=true;Safe(delegate{Next(1);});}
        // `errorSeen` limits the error message to once per started track; `Play` resets it.
        if(state==VLC.libvlc_state_error&&!errorSeen){errorSeen=true;Text("Status","Spilarinn gat ekki spilað miðilinn. Athugaðu skrá, merkjamál eða aðgang að streymi.");}
    }

    void Folder() {
        using(var dialog=new System.Windows.Forms.FolderBrowserDialog{Description="Bæta miðlum úr möppu við lagalista"})
            if(dialog.ShowDialog()==System.Windows.Forms.DialogResult.OK)Add(new[]{dialog.SelectedPath});
    }

    void Stream() {
        var dialog=new Window{Title="Alroza Spilarinn",Width=580,Height=245,WindowStyle=WindowStyle.None,
            WindowStartupLocation=WindowStartupLocation.CenterOwner,Owner=window,ResizeMode=ResizeMode.NoResize,
            Background=B("#10222D"),Foreground=B("#E7F2F4")};dialog.Resources=window.Resources;bool dismissed=false;dialog.Closed+=delegate{dismissed=true;};
        var panelOuter=new StackPanel{Margin=new Thickness(22)};
        panelOuter.Children.Add(new TextBlock{Text="Opna streymi eða lagalistaslóð",FontSize=19,Margin=new Thickness(0,0,0,15)});
        var input=new TextBox{Margin=new Thickness(0,0,0,12),ToolTip="Bein miðlaslóð, M3U, M3U8, PLS, XSPF, ASX eða WPL"};
        var buttons=new StackPanel{Orientation=Orientation.Horizontal};
        var open=new Button{Content="Opna",Padding=new Thickness(20,8,20,8)};
        var cancel=new Button{Content="Hætta við",Margin=new Thickness(10,0,0,0),Padding=new Thickness(20,8,20,8)};cancel.Click+=delegate{dialog.Close();};
        buttons.Children.Add(open);buttons.Children.Add(cancel);
        panelOuter.Children.Add(input);panelOuter.Children.Add(buttons);
        var info=new TextBlock{Text="HTTP(S), RTSP, RTMP, RTP, UDP, MMS · HLS og DASH",Margin=new Thickness(0,15,0,0),FontSize=11};
        panelOuter.Children.Add(info);
        dialog.Content=panelOuter;
        open.Click+=delegate{
            var value=input.Text.Trim();if(value.Length==0)return;
            // Only remote URLs or playlist paths are accepted; anything else keeps the dialog open
            // with a hint.
            if(!MediaSources.IsRemote(value) && !MediaSources.IsPlaylist(value)){info.Text="Sláðu inn vottaða streymslóð eða lagalistaslóð.";return;}
            info.Text="Athuga streymi…";
            // The start index is captured now, before any items arrive, so `Play` starts at the
            // first added entry.
            var start=tracks.Count;
            // Remote expansion runs on the thread pool so network access does not block the UI.
            // The result is handled back on the dispatcher, where an exception's message or an
            // empty-result notice is shown in the dialog.
            ThreadPool.QueueUserWorkItem(delegate {
                string[] items;Exception failure=null;
                try{items=MediaSources.ExpandRemote(value);}catch(Exception ex){items=new string[0];failure=ex;}
                window.Dispatcher.BeginInvoke((Action)delegate{
                    if(dismissed)return;
                    if(failure!=null||items.Length==0){info.Text=failure==null?"Netmiðillinn svaraði ekki með nothæfum miðli.":failure.Message;return;}
                    foreach(var remote in items)tracks.Add(new Track{Source=remote});
                    UpdateCount();dialog.Close();Play(start);
                });
            });
        };
        dialog.ShowDialog();
    }

    void Subtitle() {
        // A subtitle needs a started track, because it is attached to the live player.
        if(current<0){Text("Status","Byrjaðu að spila myndskeið áður en skjátexta er bætt við.");return;}
        var dialog=new Microsoft.Win32.OpenFileDialog{Filter="Skjátextar|"+MediaCatalog.Pattern(MediaCatalog.Subtitles)+"|Allar skrár|*.*"};
        if(dialog.ShowDialog(window)==true)vlc.Subtitle(dialog.FileName);
    }

    void Import() { var dialog=new Microsoft.Win32.OpenFileDialog{Filter=MediaCatalog.PlaylistFilter+"|Allar skrár|*.*"};if(dialog.ShowDialog(window)==true)Add(new[]{dialog.FileName}); }
    /// <summary>
    /// Writes an `#EXTM3U` header followed by one source per line in UTF-8, without titles or
    /// durations.
    /// </summary>
    void Export() { var dialog=new Microsoft.Win32.SaveFileDialog{Filter="M3U8 lagalisti|*.m3u8",DefaultExt=".m3u8"};if(dialog.ShowDialog(window)==true)File.WriteAllLines(dialog.FileName,new[]{"#EXTM3U"}.Concat(tracks.Select(t=>t.Source)),Encoding.UTF8); }

    /// <summary>
    /// Builds ten vertical sliders from -20 to 20. Each one captures its own band index, updates
    /// its label and sends the gain to the current player. The sliders are kept in `bands` so
    /// `ConfigureEngine` can reapply them to a new player.
    /// </summary>
    void BuildEQ() {
        string[] names={"60","170","310","600","1k","3k","6k","12k","14k","16k"};
        for(int index=0;index<10;index++){
            var band=(uint)index;
            var container=new Grid{Margin=new Thickness(3,0,3,0)};
            container.RowDefinitions.Add(new RowDefinition{Height=new GridLength(20)});
            container.RowDefinitions.Add(new RowDefinition());
            container.RowDefinitions.Add(new RowDefinition{Height=new GridLength(22)});
            var value=new TextBlock{Text="0",FontSize=8,Foreground=B("#86CDB9"),HorizontalAlignment=HorizontalAlignment.Center};
            value.SetResourceReference(TextBlock.ForegroundProperty,"SkinAccent");
            container.Children.Add(value);
            var slider=new Slider{Orientation=Orientation.Vertical,Minimum=-20,Maximum=20,Value=0,IsDirectionReversed=false};
            // The template is parsed from XAML once per slider. Its colours use dynamic skin
            // resources, so they follow skin changes.
            slider.Template=(ControlTemplate)XamlReader.Parse(@"<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Slider'><Grid Width='16' Background='Transparent'><Border Width='3' CornerRadius='2' Background='{DynamicResource SkinBorder}'/><Track Name='PART_Track' Orientation='Vertical'><Track.DecreaseRepeatButton><RepeatButton Command='Slider.DecreaseLarge'><RepeatButton.Template><ControlTemplate><Border Width='3' Background='{DynamicResource SkinAccent}'/></ControlTemplate></RepeatButton.Template></RepeatButton></Track.DecreaseRepeatButton><Track.Thumb><Thumb><Thumb.Template><ControlTemplate><Border Width='11' Height='8' CornerRadius='3' Background='{DynamicResource SkinAccent}'/></ControlTemplate></Thumb.Template></Thumb></Track.Thumb><Track.IncreaseRepeatButton><RepeatButton Command='Slider.IncreaseLarge'><RepeatButton.Template><ControlTemplate><Border Background='Transparent'/></ControlTemplate></RepeatButton.Template></RepeatButton></Track.IncreaseRepeatButton></Track></Grid></ControlTemplate>");
            Grid.SetRow(slider,1);
            container.Children.Add(slider);
            var label=new TextBlock{Text=names[index],FontSize=8,Foreground=B("#779CAB"),HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Bottom};
            label.SetResourceReference(TextBlock.ForegroundProperty,"SkinMuted");
            Grid.SetRow(label,2);
            container.Children.Add(label);
            slider.ValueChanged+=delegate{value.Text=((int)slider.Value).ToString();vlc.Equalizer(band,(float)slider.Value);};
            bands.Add(slider);
            Get<System.Windows.Controls.Primitives.UniformGrid>("EQBands").Children.Add(container);
        }
    }

    /// <summary>
    /// Shows and lays out the window, renders it at 96 DPI to a PNG of its actual size, then closes
    /// the window.
    /// </summary>
    void RenderPreview(string path) {
        window.Show();
        window.UpdateLayout();
        var bitmap=new RenderTargetBitmap((int)window.ActualWidth,(int)window.ActualHeight,96,96,PixelFormats.Pbgra32);
        bitmap.Render(window);
        var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using(var stream=File.Create(path))encoder.Save(stream);
        window.Close();
    }

    void VerifyFullscreenBounds() {
        var handle=new System.Windows.Interop.WindowInteropHelper(window).Handle;
        // The size field must be set to the structure size before `GetMonitorInfo` is called.
        var monitor=new MonitorData{Size=Marshal.SizeOf(typeof(MonitorData))};NativeRect rect;
        if(!GetMonitorInfo(MonitorFromWindow(handle,2),ref monitor)||!GetWindowRect(handle,out rect))throw new Exception("Cannot inspect fullscreen monitor");
        var area=monitor.Monitor;
        // Throws unless the window rectangle exactly matches the monitor rectangle, and then
        // throws unless the custom chrome is removed and resizing is disabled.
        if(rect.Left!=area.Left||rect.Top!=area.Top||rect.Right!=area.Right||rect.Bottom!=area.Bottom)throw new Exception("Fullscreen does not cover full monitor: "+rect.Left+","+rect.Top+","+rect.Right+","+rect.Bottom+" versus "+area.Left+","+area.Top+","+area.Right+","+area.Bottom);
        if(WindowChrome.GetWindowChrome(window)!=null || window.ResizeMode!=ResizeMode.NoResize)throw new Exception("Fullscreen chrome was not removed");
    }
}
