/*
 * Provides a video-only fullscreen mode by moving the video layer into the window's root grid and
 * later putting it back with its saved row, span, margin and child index. On exit it also restores
 * the window's earlier fullscreen and maximized state. A borderless owned window serves as a
 * floating control bar pinned to the bottom of the main window. A 150 ms timer refreshes that bar
 * from the libvlc player and hides it after an idle period. Slider seeking is split into begin and
 * finish steps, so dragging only previews the time and the seek is applied on release. The rest
 * handles skin-creator mode and a panel layout that either moves six captured panels onto an
 * absolute canvas, placed by fractions from the active skin, or returns them to their saved
 * parents.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Drawing.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Diagnostics;
using System.Windows.Interop;
partial class App {
 /// <summary>
 /// Turning fullscreen on only happens when HasVideo is true. Without video, the call asks for
 /// false while already off, so SetVideoFullscreen returns at once.
 /// </summary>
 void ToggleVideoFullscreen(){if(videoFullscreen){SetVideoFullscreen(false);return;}SetVideoFullscreen(HasVideo());}
 /// <summary>
 /// The previous fullscreen flag and window state are saved before SetFullscreen(true) changes
 /// them. The layer is removed from its parent before being added to the root, because a WPF
 /// element can have only one parent. On exit, the insert index is clamped with Math.Min, so the
 /// layer is appended if the parent now has fewer children. UpdateLayout runs before
 /// videoInput.Refresh so the layer already has its new size. If either grid cast fails, nothing
 /// changes.
 /// </summary>
 void SetVideoFullscreen(bool value){if(videoFullscreen==value)return;var layer=Get<System.Windows.Controls.Grid>("VideoLayer");if(value){if(!HasVideo())return;videoParent=layer.Parent as System.Windows.Controls.Grid;videoRoot=((System.Windows.Controls.Border)window.Content).Child as System.Windows.Controls.Grid;if(videoParent==null||videoRoot==null)return;videoPreviousFullscreen=fullScreen;videoPreviousState=window.WindowState;videoIndex=videoParent.Children.IndexOf(layer);videoRow=System.Windows.Controls.Grid.GetRow(layer);videoRowSpan=System.Windows.Controls.Grid.GetRowSpan(layer);videoMargin=layer.Margin;SetFullscreen(true);videoParent.Children.Remove(layer);System.Windows.Controls.Grid.SetRow(layer,0);System.Windows.Controls.Grid.SetRowSpan(layer,3);layer.Margin=new System.Windows.Thickness(0);Panel.SetZIndex(layer,100);videoRoot.Children.Add(layer);videoFullscreen=true;}else{HideFullscreenControls();videoRoot.Children.Remove(layer);System.Windows.Controls.Grid.SetRow(layer,videoRow);System.Windows.Controls.Grid.SetRowSpan(layer,videoRowSpan);layer.Margin=videoMargin;Panel.SetZIndex(layer,0);videoParent.Children.Insert(Math.Min(videoIndex,videoParent.Children.Count),layer);videoFullscreen=false;SetFullscreen(videoPreviousFullscreen);if(!videoPreviousFullscreen&&videoPreviousState==System.Windows.WindowState.Maximized)window.WindowState=System.Windows.WindowState.Maximized;}window.UpdateLayout();videoInput.Refresh();if(value)RevealFullscreenControls();}
 /// <summary>
 /// When video is present or video fullscreen is already on, the key toggles the video-only mode;
 /// otherwise it falls back to the general Fullscreen.
 /// </summary>
 void FullscreenKey(){if(videoFullscreen||HasVideo()){ToggleVideoFullscreen();return;}Fullscreen();}
 void EscapeFullscreen(){if(videoFullscreen){SetVideoFullscreen(false);return;}SetFullscreen(false);}
 /// <summary>
 /// Seeking needs a player, a positive length and a seekable report from libvlc. A stream with
 /// length 0 fails this check, so the slider is disabled.
 /// </summary>
 bool FullscreenCanSeek=>vlc!=null&&vlc.Length>0&&VLC.libvlc_media_player_is_seekable(vlc.Player)!=0;
 /// <summary>
 /// The bar is built lazily and only once; later calls return here. It shares the main window's
 /// resources, so the SkinBorder, SkinText and SkinMuted references resolve.
 /// </summary>
 void InitFullscreenControls(){if(fullscreenControls!=null)return;
  fullscreenControls=new System.Windows.Window{Title="Alroza Spilarinn · Spilun",Owner=window,WindowStyle=System.Windows.WindowStyle.None,AllowsTransparency=true,Background=System.Windows.Media.Brushes.Transparent,ResizeMode=System.Windows.ResizeMode.NoResize,ShowActivated=false,ShowInTaskbar=false,Width=800,Height=106,Resources=window.Resources};
  var row=new System.Windows.Controls.Grid();row.RowDefinitions.Add(new System.Windows.Controls.RowDefinition{Height=new GridLength(27)});row.RowDefinitions.Add(new System.Windows.Controls.RowDefinition());
  var hud=new System.Windows.Controls.Border{Padding=new System.Windows.Thickness(19,12,19,12),CornerRadius=new System.Windows.CornerRadius(14),BorderThickness=new System.Windows.Thickness(1),Background=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(245,7,18,27)),Child=row};
  hud.SetResourceReference(Border.BorderBrushProperty,"SkinBorder");
  fullscreenControls.Content=hud;
  var header=new System.Windows.Controls.DockPanel();
  var back=new System.Windows.Controls.Button{Content="↙  Til baka",Padding=new System.Windows.Thickness(11,3,11,3),FontSize=11,ToolTip="Loka heilskjá · Esc"};back.Click+=(s,e)=>SetVideoFullscreen(false);
  System.Windows.Controls.DockPanel.SetDock(back,System.Windows.Controls.Dock.Right);header.Children.Add(back);
  fullscreenTitle=new System.Windows.Controls.TextBlock{FontSize=12,VerticalAlignment=VerticalAlignment.Center,TextTrimming=System.Windows.TextTrimming.CharacterEllipsis,Margin=new System.Windows.Thickness(0,0,15,0)};fullscreenTitle.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty,"SkinText");header.Children.Add(fullscreenTitle);row.Children.Add(header);
  var lower=new System.Windows.Controls.Grid{Margin=new System.Windows.Thickness(0,6,0,0)};
  // The columns are 42 px for play, 65 px for elapsed time, a star column for the slider (marked
  // by -1) and 85 px for duration.
  foreach(double width in new double[]{42,65,-1,85})lower.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition{Width=width<0?new GridLength(1,GridUnitType.Star):new GridLength(width)});
  System.Windows.Controls.Grid.SetRow(lower,1);row.Children.Add(lower);
  fullscreenPlay=new System.Windows.Controls.Button{Content="Ⅱ",Padding=new System.Windows.Thickness(0),Width=33,Height=32,ToolTip="Spila / hlé"};fullscreenPlay.Click+=(s,e)=>{Safe(Toggle);RevealFullscreenControls();};lower.Children.Add(fullscreenPlay);
  fullscreenElapsed=new System.Windows.Controls.TextBlock{Text="0:00",FontSize=12,VerticalAlignment=VerticalAlignment.Center,HorizontalAlignment=System.Windows.HorizontalAlignment.Center};fullscreenElapsed.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty,"SkinText");System.Windows.Controls.Grid.SetColumn(fullscreenElapsed,1);lower.Children.Add(fullscreenElapsed);
  // The slider range 0–1000 is thousandths of the media length. For example, value 250 on 200000
  // ms means 50000 ms.
  fullscreenProgress=new System.Windows.Controls.Slider{Minimum=0,Maximum=1000,IsMoveToPointEnabled=true,VerticalAlignment=VerticalAlignment.Center,ToolTip="Smelltu eða dragðu til að færa spilun"};System.Windows.Controls.Grid.SetColumn(fullscreenProgress,2);lower.Children.Add(fullscreenProgress);
  fullscreenDuration=new System.Windows.Controls.TextBlock{Text="0:00",FontSize=12,VerticalAlignment=VerticalAlignment.Center,HorizontalAlignment=System.Windows.HorizontalAlignment.Right};fullscreenDuration.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty,"SkinMuted");System.Windows.Controls.Grid.SetColumn(fullscreenDuration,3);lower.Children.Add(fullscreenDuration);
  // The mouse-up finish is posted at Input priority, so it runs after the slider has handled the
  // click and moved Value to the point.
  fullscreenProgress.PreviewMouseLeftButtonDown+=(s,e)=>BeginFullscreenSeek();
  fullscreenProgress.PreviewMouseLeftButtonUp+=(s,e)=>window.Dispatcher.BeginInvoke(DispatcherPriority.Input,new Action(FinishFullscreenSeek));
  // Losing capture covers releases that never reach the slider. A second finish call does nothing,
  // because FinishFullscreenSeek returns when no drag is active.
  fullscreenProgress.LostMouseCapture+=(s,e)=>{if(fullscreenDragging)window.Dispatcher.BeginInvoke(DispatcherPriority.Input,new Action(FinishFullscreenSeek));};
  // fullscreenUpdating keeps the timer's own Value writes from being treated as user seeks. During
  // a drag only the label changes: value 500 on 180000 ms shows Clock(90000). Clicks and keys
  // outside a drag seek at once.
  fullscreenProgress.ValueChanged+=(s,e)=>{if(fullscreenUpdating)return;fullscreenActivity=DateTime.UtcNow;if(fullscreenDragging){fullscreenElapsed.Text=Clock((long)(vlc.Length*fullscreenProgress.Value/1000));return;}SeekFullscreenPosition();};
  fullscreenControls.PreviewMouseMove+=(s,e)=>FullscreenMouseMoved();
  fullscreenControls.PreviewMouseDown+=(s,e)=>fullscreenActivity=DateTime.UtcNow;
  fullscreenControls.PreviewKeyDown+=(s,e)=>{fullscreenActivity=DateTime.UtcNow;if(e.Key==Key.Escape||e.Key==Key.F11){SetVideoFullscreen(false);e.Handled=true;}};
  // Both windows become topmost only while video fullscreen is active, and the activation counts
  // as activity so the bar stays up.
  fullscreenControls.Activated+=(s,e)=>{if(videoFullscreen){window.Topmost=true;fullscreenControls.Topmost=true;fullscreenActivity=DateTime.UtcNow;}};
  // The check is deferred to Background priority so that focus moving between the main window and
  // the bar settles before deciding whether either one is still active.
  fullscreenControls.Deactivated+=(s,e)=>window.Dispatcher.BeginInvoke(DispatcherPriority.Background,new Action(CheckFullscreenActivation));
  // Closing is cancelled unless the app itself is closing; the user's close leaves fullscreen
  // instead, so the same bar window is reused.
  fullscreenControls.Closing+=(s,e)=>{if(!closing){e.Cancel=true;SetVideoFullscreen(false);}};
  window.Deactivated+=(s,e)=>window.Dispatcher.BeginInvoke(DispatcherPriority.Background,new Action(CheckFullscreenActivation));
  window.LocationChanged+=(s,e)=>PositionFullscreenControls();window.SizeChanged+=(s,e)=>PositionFullscreenControls();
  // The timer is created stopped and is started only by RevealFullscreenControls.
  fullscreenControlTimer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(150)};fullscreenControlTimer.Tick+=(s,e)=>UpdateFullscreenControls();}
 /// <summary>
 /// Placement uses physical pixels from GetWindowRect, scaled by the window DPI. The factor stays 1
 /// when GetDpiForWindow is absent. At 144 dpi the factor is 1.5, giving a margin of 36 and a
 /// height of 159, so a 1920-wide window yields a 1848-wide bar.
 /// </summary>
 void PositionFullscreenControls(){if(fullscreenControls==null||!fullscreenControls.IsVisible)return;IntPtr mainWindow=new System.Windows.Interop.WindowInteropHelper(window).Handle,overlayWindow=new System.Windows.Interop.WindowInteropHelper(fullscreenControls).Handle;NativeRect bounds;if(!GetWindowRect(mainWindow,out bounds))return;double factor=1;try{uint dpi=GetDpiForWindow(mainWindow);if(dpi>0)factor=dpi/96.0;}catch(EntryPointNotFoundException){}int margin=(int)Math.Round(24*factor),height=(int)Math.Round(106*factor),width=Math.Max(1,bounds.Right-bounds.Left-2*margin);const uint noActivateZ=0x0010|0x0200;SetWindowPos(overlayWindow,IntPtr.Zero,bounds.Left+margin,bounds.Bottom-margin-height,width,height,noActivateZ);}
 /// <summary>
 /// The bar is not shown when neither window is active, so it does not appear over other
 /// applications. Show must come before PositionFullscreenControls, which returns while the bar is
 /// hidden. The cursor position is recorded for FullscreenMouseMoved.
 /// </summary>
 void RevealFullscreenControls(){if(closing||!videoFullscreen||window.WindowState==System.Windows.WindowState.Minimized)return;InitFullscreenControls();if(!window.IsActive&&!fullscreenControls.IsActive)return;System.Drawing.Point cursor=System.Windows.Forms.Cursor.Position;fullscreenMousePoint=new System.Windows.Point(cursor.X,cursor.Y);fullscreenActivity=DateTime.UtcNow;fullscreenControls.Topmost=true;if(!fullscreenControls.IsVisible)fullscreenControls.Show();PositionFullscreenControls();UpdateFullscreenControls();fullscreenControlTimer.Start();}
 /// <summary>
 /// Move events that arrive with the cursor still at the recorded screen point neither reveal the
 /// bar nor reset its idle time.
 /// </summary>
 void FullscreenMouseMoved(){if(!videoFullscreen)return;System.Drawing.Point cursor=System.Windows.Forms.Cursor.Position;var point=new System.Windows.Point(cursor.X,cursor.Y);if(point==fullscreenMousePoint)return;fullscreenMousePoint=point;RevealFullscreenControls();}
 /// <summary>
 /// The drag and seeking flags are also cleared, so a drag cut short by hiding does not leave
 /// seeking set.
 /// </summary>
 void HideFullscreenControls(){fullscreenDragging=false;seeking=false;if(fullscreenControlTimer!=null)fullscreenControlTimer.Stop();if(fullscreenControls!=null)fullscreenControls.Hide();}
 /// <summary>
 /// When focus has left both windows, Topmost is dropped on both so other applications can come
 /// forward.
 /// </summary>
 void CheckFullscreenActivation(){if(!videoFullscreen||closing||fullscreenControls==null)return;if(!window.IsActive&&!fullscreenControls.IsActive){window.Topmost=false;fullscreenControls.Topmost=false;HideFullscreenControls();}}
 /// <summary>
 /// The bar hides after 3 seconds without activity unless a drag is in progress. The progress value
 /// is clamped to the 0–1000 range. When the length is 0 or less, the slider shows 0 and the
 /// duration label shows the live-stream text. The playing state shows the pause glyph, and any
 /// other state shows the play glyph.
 /// </summary>
 void UpdateFullscreenControls(){if(closing||!videoFullscreen){HideFullscreenControls();return;}if(fullscreenControls==null)return;if(!fullscreenDragging&&DateTime.UtcNow-fullscreenActivity>=TimeSpan.FromSeconds(FullscreenIdleSeconds)){HideFullscreenControls();return;}long length=vlc.Length,now=vlc.Time;fullscreenUpdating=true;try{fullscreenTitle.Text=current>=0&&current<tracks.Count?tracks[current].Name:"Alroza Spilarinn";fullscreenDuration.Text=length>0?Clock(length):"Beint streymi";fullscreenProgress.IsEnabled=FullscreenCanSeek;if(!fullscreenDragging){fullscreenProgress.Value=length>0?Math.Max(0,Math.Min(1000,now*1000.0/length)):0;fullscreenElapsed.Text=Clock(now);}fullscreenPlay.Content=VLC.libvlc_media_player_get_state(vlc.Player)==VLC.libvlc_state_playing?"Ⅱ":"▶";}finally{fullscreenUpdating=false;}}
 /// <summary>
 /// The media generation is recorded at drag start. If the track changes before release, the finish
 /// skips the seek so the new media is not moved to the old position.
 /// </summary>
 void BeginFullscreenSeek(){if(!FullscreenCanSeek)return;fullscreenDragging=true;fullscreenDragGeneration=mediaGeneration;seeking=true;fullscreenActivity=DateTime.UtcNow;}void FinishFullscreenSeek(){if(!fullscreenDragging)return;fullscreenDragging=false;seeking=false;fullscreenActivity=DateTime.UtcNow;if(videoFullscreen&&fullscreenDragGeneration==mediaGeneration)SeekFullscreenPosition();}
 /// <summary>
 /// The target is clamped to length-1: value 1000 on 180000 ms gives 180000, which is clamped to
 /// 179999.
 /// </summary>
 void SeekFullscreenPosition(){long length=vlc.Length;if(FullscreenCanSeek&&videoFullscreen)vlc.Seek(Math.Max(0,Math.Min(length-1,(long)(length*fullscreenProgress.Value/1000))));}
 /// <summary>
 /// Clearing the field lets a later InitFullscreenControls build a new bar. The Closing handler
 /// cancels Close unless closing is already set.
 /// </summary>
 void CloseFullscreenControls(){if(fullscreenControlTimer!=null)fullscreenControlTimer.Stop();if(fullscreenControls!=null){fullscreenControls.Close();fullscreenControls=null;}}
 /// <summary>
 /// Runs a separate Application that shuts down when its main window closes. It returns 0 after Run
 /// ends, or shows the exception message and returns 1.
 /// </summary>
 internal static int RunSkinCreator(){try{var creator=new System.Windows.Application{ShutdownMode=System.Windows.ShutdownMode.OnMainWindowClose};var app=new App(true,false);
 app.creatorMode=true;
 app.window.Title="Alroza Skin Creator";app.window.WindowState=System.Windows.WindowState.Normal;app.window.Loaded+=(s,e)=>app.AddCreatorToolbar();creator.Run(app.window);return 0;
 }catch(Exception exception){System.Windows.MessageBox.Show(exception.Message,"Alroza Skin Creator");return 1;}}
 /// <summary>
 /// In creator mode the editor opens in this process; otherwise the separate creator executable in
 /// Home is started.
 /// </summary>
 void OpenSkinCreator(){if(creatorMode){ShowSkinEditor();return;}Process.Start(Path.Combine(Home,"Alroza Skin Creator.exe"));}
 void AppearanceMenu(){if(creatorMode){ShowSkinEditor();return;}var button=Get<Button>("TopAppearance");var menu=new ContextMenu{PlacementTarget=button,Placement=System.Windows.Controls.Primitives.PlacementMode.Top};
 AddAppearanceItem(menu,"Flytja inn útlit…",()=>{var dialog=new OpenFileDialog{Filter="Alroza útlit|*.skagaskin|Classic skin|*.wsz"};if(dialog.ShowDialog(window)==true)SaveSkin(SkinFiles.Read(dialog.FileName));});
 // Deleting the saved active skin file before applying a default SkinDefinition makes the reset
 // persist past a restart.
 AddAppearanceItem(menu,"Upprunalegt útlit",()=>{string file=Path.Combine(SkinFiles.Root,"active-look.skagaskin");if(File.Exists(file))File.Delete(file);ApplySkin(new SkinDefinition());});
 AddAppearanceItem(menu,"Opna Skin Creator ↗",OpenSkinCreator);menu.IsOpen=true;}
 /// <summary>
 /// Each item routes its action through Safe, as the creator buttons do.
 /// </summary>
 void AddAppearanceItem(ContextMenu menu,string title,Action action){var item=new MenuItem{Header=title};item.Click+=(s,e)=>Safe(action);menu.Items.Add(item);}
 void AddCreatorToolbar(){((TextBlock)Get<Grid>("TitleBar").Children[0]).Text="Alroza Skin Creator";var tools=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Center};tools.Children.Add(CreatorButton("Litir og letur",ShowSkinEditor));tools.Children.Add(CreatorButton("Raða svæðum",EditPanelLayout));tools.Children.Add(CreatorButton("Opna hönnun",()=>{var dialog=new OpenFileDialog{Filter="Alroza útlit|*.skagaskin"};if(dialog.ShowDialog(window)==true)ApplySkin(SkinFiles.Read(dialog.FileName));}));tools.Children.Add(CreatorButton("Flytja út útlit",()=>{var save=new SaveFileDialog{Filter="Alroza útlit|*.skagaskin",FileName="Mitt útlit.skagaskin"};if(save.ShowDialog(window)==true){SkinFiles.Write(save.FileName,activeSkin);Text("Status","Hönnun vistuð. Flyttu pakkann inn í Alroza Spilaranum.");}}));Get<Grid>("TitleBar").Children.Add(tools);}
 Button CreatorButton(string title,Action action){var button=new Button{Content=title,Margin=new Thickness(3),Padding=new Thickness(9,2,9,2)};button.Click+=(s,e)=>Safe(action);return button;}
 /// <summary>
 /// Runs once, because later calls return when layoutPanels is already set. Outside creator mode
 /// the appearance button is registered by name so that AppearanceMenu can find it with Get. For
 /// each panel it saves the parent, index and margin for restoring, plus a normalized [x,y,w,h]
 /// relative to the root below a 40 px strip. For a 1000x640 root and a panel at (0,140) sized
 /// 500x300, this gives [0, 0.1667, 0.5, 0.5]. Width and height are capped so x+w and y+h stay at
 /// most 1.
 /// </summary>
 void LoadPanelLayout(){if(layoutPanels!=null)return;if(!creatorMode){var button=CreatorButton("◈ Útlit",AppearanceMenu);button.Name="TopAppearance";button.HorizontalAlignment=System.Windows.HorizontalAlignment.Left;button.Margin=new Thickness(120,4,0,4);Get<Grid>("TitleBar").Children.Add(button);window.RegisterName(button.Name,button);}var playerBody=Get<Grid>("PlayerBody");var playerContent=Get<Grid>("PlayerContent");layoutPanels=new FrameworkElement[]{playerBody.Children[0] as FrameworkElement,playerContent.Children[0] as FrameworkElement,playerContent.Children[1] as FrameworkElement,Get<Grid>("LowerPanels").Children[0] as FrameworkElement,Get<Border>("EQCard"),Get<Border>("PlayerFooter")};layoutParents=layoutPanels.Select(item=>(Panel)item.Parent).ToArray();layoutIndices=layoutPanels.Select((item,i)=>layoutParents[i].Children.IndexOf(item)).ToArray();layoutMargins=layoutPanels.Select(item=>item.Margin).ToArray();var root=(Grid)((Border)window.Content).Child;double width=Math.Max(1,root.ActualWidth),height=Math.Max(1,root.ActualHeight-40);originalLayout=layoutPanels.Select(item=>{var point=item.TranslatePoint(new System.Windows.Point(0,0),root);double x=Math.Max(0,point.X/width),y=Math.Max(0,(point.Y-40)/height);return new[]{x,y,Math.Min(1-x,item.ActualWidth/width),Math.Min(1-y,item.ActualHeight/height)};}).ToArray();ApplyPanelLayout();}
 /// <summary>
 /// With no skin layout, the canvas is removed and cleared first so the panels lose their canvas
 /// parent before being reinserted. Size and canvas offsets are cleared, margins restored, and each
 /// saved index clamped to the current child count.
 /// </summary>
 void ApplyPanelLayout(){if(layoutPanels==null)return;if(activeSkin.layout==null){if(layoutCanvas==null)return;((Panel)layoutCanvas.Parent).Children.Remove(layoutCanvas);layoutCanvas.Children.Clear();for(int i=0;i<layoutPanels.Length;i++){var panel=layoutPanels[i];panel.ClearValue(FrameworkElement.WidthProperty);panel.ClearValue(FrameworkElement.HeightProperty);panel.ClearValue(Canvas.LeftProperty);panel.ClearValue(Canvas.TopProperty);panel.Margin=layoutMargins[i];var parent=layoutParents[i];parent.Children.Insert(Math.Min(layoutIndices[i],parent.Children.Count),panel);}layoutCanvas=null;return;}
 // The canvas is created only once and spans rows 1–2 above the normal content. Panels are
 // detached from their parents with zero margin, and any resize of the canvas repositions them.
 if(layoutCanvas==null){var root=(Grid)((Border)window.Content).Child;layoutCanvas=new Canvas{ClipToBounds=true};Grid.SetRow(layoutCanvas,1);Grid.SetRowSpan(layoutCanvas,2);Panel.SetZIndex(layoutCanvas,10);for(int i=0;i<layoutPanels.Length;i++){var panel=layoutPanels[i];layoutParents[i].Children.Remove(panel);panel.Margin=new Thickness(0);layoutCanvas.Children.Add(panel);}root.Children.Add(layoutCanvas);layoutCanvas.SizeChanged+=(s,e)=>PositionPanels();}
 PositionPanels();}
 /// <summary>
 /// activeSkin.layout is indexed in parallel with layoutPanels, one rectangle per panel.
 /// </summary>
 void PositionPanels(){if(layoutCanvas==null||activeSkin.layout==null)return;for(int i=0;i<layoutPanels.Length;i++)PositionPanel(layoutPanels[i],activeSkin.layout[i],layoutCanvas.ActualWidth,layoutCanvas.ActualHeight);}
 /// <summary>
 /// The fractions are scaled by the canvas size: [0.5,0.1,0.5,0.4] on a 1000x600 canvas gives left
 /// 500, top 60, and a size of 500x240.
 /// </summary>
 static void PositionPanel(FrameworkElement element,double[] rect,double width,double height){Canvas.SetLeft(element,rect[0]*width);Canvas.SetTop(element,rect[1]*height);element.Width=rect[2]*width;element.Height=rect[3]*height;}
}
