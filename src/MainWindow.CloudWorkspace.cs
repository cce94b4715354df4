/*
 * Replaces the window's content with a layout built in code. Controls from the earlier layout are
 * taken out with CloudDetach and reused. A three-row root holds a header, a body and a status
 * footer, and the body has three columns: source and cutout actions, the viewport, and export with
 * inspector tabs. Most new inputs are mirrors bound to existing sliders and checkboxes, so
 * existing settings code keeps reading the originals. Slider drags pause the auto-reprocess timer,
 * and releasing the thumb restarts it only when auto-reprocess is on and edits are pending.
 * _cloudWorkspaceReady is set only at the end, after every control the state methods use exists.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
namespace TalmeLor;
public partial class MainWindow
{
 void InitializeCloudWorkspace()
 {
  // Window size follows the work area, capped at 1480×900 and never below 1100×700. For example, a
  // work area 1366 wide gives 1366, one 1920 wide gives 1480, and one 1024 wide gives 1100.
  Title="Keepsakes3d • v"+AppVersion.Current;MinWidth=1100;MinHeight=700;Width=Math.Max(MinWidth,Math.Min(1480,SystemParameters.WorkArea.Width));Height=Math.Max(MinHeight,Math.Min(900,SystemParameters.WorkArea.Height));Background=CloudBack;
  // Reused controls are detached before the old content is dropped, so each can be added to a new
  // panel. The drop hint does not take hit tests, so drags and drops reach the viewport under it.
  var scroll=CloudDetach(PhotoScroll);var viewportHost=CloudDetach(ViewportHost);var quad=CloudDetach(QuadHost);var drop=CloudDetach(DropHint);drop.Text="Drop a photo here\nOr load a photo from the left panel";drop.Foreground=CloudMuted;drop.HorizontalAlignment=HorizontalAlignment.Center;drop.VerticalAlignment=VerticalAlignment.Center;drop.TextAlignment=TextAlignment.Center;drop.IsHitTestVisible=false;var tabs=CloudDetach(InspectorTabs);var status=CloudDetach(StatusText);var license=CloudDetach(_licenseStatus);var undoPhoto=CloudDetach(_undoPhotoButton);
  // The root rows are: header at automatic height, body filling the rest, footer at automatic
  // height.
  Content=null;MainRoot=new Grid{Background=CloudBack};LoadStudioTheme();MainRoot.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});MainRoot.RowDefinitions.Add(new RowDefinition());MainRoot.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});Content=MainRoot;
  // Sets how long the refresh timer waits before it fires for automatic reprocessing.
  _refreshTimer.Interval=TimeSpan.FromMilliseconds(700);
  // handledEventsToo is needed because Slider handles its thumb's drag events itself. Only slider
  // drags set the flag and stop the timer, so no reprocess starts in the middle of a drag.
  MainRoot.AddHandler(Thumb.DragStartedEvent,new DragStartedEventHandler((_,e)=>{if(!CloudIsSliderThumb(e.OriginalSource as
System.Windows.DependencyObject))return;_cloudSliderDragging=true;_refreshTimer.Stop();}),handledEventsToo:true);
  // On release, it restarts the timer only when a slider drag was tracked, auto-reprocess is on
  // and edits are pending.
  MainRoot.AddHandler(Thumb.DragCompletedEvent,new DragCompletedEventHandler((_,_)=>{if(!_cloudSliderDragging)return;_cloudSliderDragging=false;if(_cloudAutoReprocess!=null&&_cloudAutoReprocess.IsChecked==true&&_cloudPending)_refreshTimer.Start();}),handledEventsToo:true);
  // Swallows every key while busy; SetWorkspaceBusy blocks the mouse.
  PreviewKeyDown += (_,e)=>{if(_busy)e.Handled=true;};
  var top=new DockPanel{Background=CloudPanel,Margin=new Thickness(0,0,0,1),LastChildFill=true};MainRoot.Children.Add(top);
  // The action buttons are docked right and added before the title, so the title fills the space
  // that is left.
  var topActions=new StackPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(8)};DockPanel.SetDock(topActions,Dock.Right);top.Children.Add(topActions);topActions.Children.Add(CloudButton("AI Models",OpenTrialModels));topActions.Children.Add(CloudButton("Open project",OpenProject_Click));topActions.Children.Add(CloudButton("Save project",SaveProject_Click));topActions.Children.Add(CloudButton("Version & License",(_,_)=>{new LicenseWindow{Owner=this}.ShowDialog();RefreshLicenseLabel();}));
  var title=new StackPanel{Margin=new Thickness(20,12,12,12)};title.Children.Add(CloudText("Keepsakes3d  /  PHOTO & PORTRAIT STUDIO",21,true));license.Foreground=CloudMuted;license.Margin=new Thickness(0,4,0,0);title.Children.Add(license);top.Children.Add(title);
  // Body columns: a fixed 174 left panel, a flexible centre, and a fixed 366 right panel.
  var body=new Grid();Grid.SetRow(body,1);MainRoot.Children.Add(body);body.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(174)});body.ColumnDefinitions.Add(new ColumnDefinition());body.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(366)});
  var left=new StackPanel{Margin=new Thickness(12)};var leftScroller=new ScrollViewer{Content=left,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Background=CloudPanel};body.Children.Add(leftScroller);
  // The thumbnail is bound to PhotoPreview.Source, so it shows whatever image the photo preview
  // shows.
  left.Children.Add(CloudText("SOURCE PHOTO",11,true));var source=new System.Windows.Controls.Image{Height=138,Margin=new Thickness(0,12,0,12),Stretch=System.Windows.Media.Stretch.Uniform};source.SetBinding(System.Windows.Controls.Image.SourceProperty,new System.Windows.Data.Binding("Source"){Source=PhotoPreview});left.Children.Add(source);
  // RefreshCloudAiStatus runs after _cloudAiStatus is created, because it returns early while the
  // label is null. The reused undo button takes the cloud style.
  left.Children.Add(CloudButton("Load photo",LoadPhoto_Click,true));_cloudAiButton=CloudButton("AI Remove Background",AutoRemoveBackground_Click,true);_cloudAiButton.FontSize=11;_cloudAiButton.ToolTip="Run the existing offline U2Net background remover, including GPU / CPU fallback.";left.Children.Add(_cloudAiButton);_cloudAiStatus=CloudText("",10,false);left.Children.Add(_cloudAiStatus);left.Children.Add(CloudButton("AI Models / trial…",OpenTrialModels));RefreshCloudAiStatus();left.Children.Add(CloudButton("Photo editor",PhotoEditor_Click));left.Children.Add(CloudButton("AI Photo Studio…",OpenOnlinePhotoStudio));left.Children.Add(CloudText("Optional online • paid API",10,false));undoPhoto.Style=CloudButtonStyle(false);undoPhoto.Margin=new Thickness(0,4,0,4);undoPhoto.FontSize=11;left.Children.Add(undoPhoto);
  left.Children.Add(CloudButton("Sample portrait",Demo_Click));
  // The erase and restore buttons switch to photo mode before calling the brush handlers.
  CloudHeading(left,"CUTOUT");left.Children.Add(CloudButton("Show photo",ShowPhoto_Click));left.Children.Add(CloudButton("Plain background",PlainRemoveBackground_Click));left.Children.Add(CloudButton("Erase brush",(_,e)=>{ShowPhotoMode();Erase_Click(this,e);}));left.Children.Add(CloudButton("Restore brush",(_,e)=>{ShowPhotoMode();Restore_Click(this,e);}));CloudSlider(left,"Brush size",BrushSizeSlider,"0");left.Children.Add(CloudButton("Undo cutout",Undo_Click));left.Children.Add(CloudButton("Redo cutout",Redo_Click));left.Children.Add(CloudButton("Approve cutout",ApproveCutout_Click));left.Children.Add(CloudButton("Generate depth",Generate3D_Click,true));left.Children.Add(CloudText("1  Load and edit\n2  Review cutout\n3  Approve + generate\n4  Tune + export",11,false));
  var center=new Grid{Margin=new Thickness(10,0,10,0)};Grid.SetColumn(center,1);body.Children.Add(center);center.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});center.RowDefinitions.Add(new RowDefinition());center.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
  // _crystalTonePreview is set before CloudShowModel because CreateCloudBitmap reads it. The
  // presets set yaw and pitch: Front is 0,0, Side is 90,0 and 3/4 is 28,12. Fit changes focus and
  // zoom but keeps the angles.
  var buttons=new WrapPanel{Margin=new Thickness(0,8,0,8)};center.Children.Add(buttons);buttons.Children.Add(CloudButton("Point cloud",(_,_)=>{_crystalTonePreview=false;CloudShowModel(true);}));buttons.Children.Add(CloudButton("Crystal tones",(_,_)=>{_crystalTonePreview=true;CloudShowModel(true);StatusText.Text="Crystal tone preview uses soft brightness accumulation. Illustration only; it is not a calibrated engraving prediction.";}));buttons.Children.Add(CloudButton("Photo surface",(_,_)=>CloudShowModel(false)));buttons.Children.Add(CloudButton("Depth map",ShowDepth_Click));buttons.Children.Add(CloudButton("Front",(_,_)=>CloudSetView(0,0)));buttons.Children.Add(CloudButton("Side",(_,_)=>CloudSetView(90,0)));buttons.Children.Add(CloudButton("3/4",(_,_)=>CloudSetView(28,12)));buttons.Children.Add(CloudButton("Fit",(_,_)=>{_portraitFocus=true;_zoom=1.0;CloudShowModel(PointsCheck.IsChecked==true);}));
  // The photo scroller, the 3D host, the quad host and the drop hint share one cell, and later
  // children draw on top. The point-count badge does not take hit tests, so orbit drags pass
  // through it.
  var viewport=new Grid{Background=CloudBack,ClipToBounds=true,AllowDrop=true};_cloudViewport=viewport;viewport.DragOver+=Preview_DragOver;viewport.Drop+=Preview_Drop;Grid.SetRow(viewport,1);center.Children.Add(viewport);foreach(var e in new FrameworkElement[]{scroll,viewportHost,quad,drop}){viewport.Children.Add(e);}_cloudCount=CloudText("No point cloud yet",12,true);var count=new Border{Child=_cloudCount,Background=CloudPanel,BorderBrush=CloudMuted,BorderThickness=new Thickness(.5),CornerRadius=new CornerRadius(5),Padding=new Thickness(10,6,10,6),HorizontalAlignment=HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Top,Margin=new Thickness(12),IsHitTestVisible=false};viewport.Children.Add(count);
  scroll.Background=CloudBack;viewportHost.Background=CloudBack;viewportHost.BorderThickness=new Thickness(0);
  var help=new StackPanel{Margin=new Thickness(8)};Grid.SetRow(help,2);center.Children.Add(help);help.Children.Add(CloudText("Drag to orbit  •  Wheel to zoom  •  Right-drag to position",11,false));help.Children.Add(CloudText("Keepsakes3d points are for PLY / XYZ / DXF and the experimental point-STL export. ComMarker generates its own points from Photo OBJ. Preview is an illustration.",11,false));
  var right=new Grid{Background=CloudPanel};Grid.SetColumn(right,2);body.Children.Add(right);right.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});right.RowDefinitions.Add(new RowDefinition());
  var exportBox=new StackPanel{Margin=new Thickness(14,10,14,6)};right.Children.Add(exportBox);
  // Reprocess and Export Photo OBJ share two equal columns.
  var primaryButtons=new Grid{};primaryButtons.ColumnDefinitions.Add(new ColumnDefinition());primaryButtons.ColumnDefinitions.Add(new ColumnDefinition());primaryButtons.Children.Add(CloudButton("Reprocess",async(_,_)=>await ReprocessCloudAsync(),true));var exportObj=CloudButton("Export Photo OBJ",CloudExportPhotoObj,true);Grid.SetColumn(exportObj,1);primaryButtons.Children.Add(exportObj);exportBox.Children.Add(primaryButtons);exportBox.Children.Add(CloudButton("Inspect Photo OBJ texture…",OpenExportInspection));
  // Turning auto-reprocess on while edits are pending restarts the countdown, and turning it off
  // cancels it.
  _cloudState=CloudText("Load a photo to begin.",12,false);exportBox.Children.Add(_cloudState);_cloudAutoReprocess=CloudCheck("Automatically reprocess edits");exportBox.Children.Add(_cloudAutoReprocess);_cloudAutoReprocess.Checked+=(_,_)=>{if(_cloudPending){_refreshTimer.Stop();_refreshTimer.Start();}};_cloudAutoReprocess.Unchecked+=(_,_)=>_refreshTimer.Stop();
  var inspectorTabs=new TabControl{Background=CloudPanel,BorderThickness=new Thickness(0),Margin=new Thickness(8,0,8,8)};
  _studioTabs=inspectorTabs;
  Grid.SetRow(inspectorTabs,1);right.Children.Add(inspectorTabs);
  var photoDepth=new StackPanel{Margin=new Thickness(12)};
  // The horizontal scroll bar is disabled so the wrapping text fits the panel width.
  inspectorTabs.Items.Add(new TabItem{Header="Photo & depth",Content=new ScrollViewer{Content=photoDepth,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled}});
  tabs.Margin=new Thickness(0);tabs.Background=CloudPanel;tabs.Foreground=CloudInk;
  // The previous inspector tabs are nested whole under "All tools".
  inspectorTabs.Items.Add(new TabItem{Header="All tools",Content=tabs});
  AddPhotoMode(photoDepth);
  // The reset clears the face toggle and brush, then refreshes the label and the settings.
  CloudHeading(photoDepth,"FACE DETAIL");photoDepth.Children.Add(CloudButton("Face tones & brushes",FaceTone_Click,true));_faceStatus=CloudText("Face adjustment off. Hair stays unchanged outside the selection.",11,false);photoDepth.Children.Add(_faceStatus);photoDepth.Children.Add(CloudButton("Reset face adjustment",(_,_)=>{_faceSettings.FaceToneEnabled=false;_faceSettings.ToneBrush=null;UpdateFaceStatus();SettingsChanged();}));
  // The tone curve is redrawn whenever the canvas is resized.
  CloudHeading(photoDepth,"PHOTO TONE");photoDepth.Children.Add(CloudText("These controls change the exported photo texture and the generated points.",11,false));var curve=new Canvas{Height=95,Background=CloudBack,Margin=new Thickness(0,12,0,6),ClipToBounds=true};_cloudCurve=curve;_cloudCurve.SizeChanged+=(_,_)=>DrawCloudCurve();photoDepth.Children.Add(_cloudCurve);photoDepth.Children.Add(CloudText("Global tone curve  •  dark → light",10,false));
  CloudSlider(photoDepth,"Photo brightness",PhotoBrightnessSlider,"0'%'");CloudSlider(photoDepth,"Photo contrast",PhotoContrastSlider,"0'%'");CloudSlider(photoDepth,"Photo gamma / midtones",GammaSlider,"0.00");CloudSlider(photoDepth,"Black level",BlackSlider,"0.00");CloudSlider(photoDepth,"White level",WhiteSlider,"0.00");CloudSlider(photoDepth,"Highlight protection",HighlightSlider,"0.00");CloudSlider(photoDepth,"Fine detail",SharpSlider,"0.00");CloudSlider(photoDepth,"Local contrast",LocalContrastSlider,"0.00");
  photoDepth.Children.Add(CloudButton("Reset photo tone",(_,_)=>ResetPhotoTuning()));AddOutputToneControls(photoDepth);
  CloudHeading(photoDepth,"DEPTH SHAPE");AddDepthQualityControl(photoDepth);
  // Synthesise perceived photo detail into the depth the machine carves.
  CloudSlider(photoDepth,"Photo detail relief (mm)",_photoReliefSlider,"0.00");
  // A change to the relief slider calls SettingsChanged directly.
  _photoReliefSlider.ValueChanged+=(_,_)=>SettingsChanged();
  photoDepth.Children.Add(CloudText("Adds shallow photo details to the depth and exports. Artistic relief, not measured facial geometry. Zero turns it off.",11,false));
  // Sets 0.30 mm of relief and reprocesses at once. Without depth, this falls through to full
  // generation.
  photoDepth.Children.Add(CloudButton("Add photo detail",async(_,_)=>{_photoReliefSlider.Value=.30;await ReprocessCloudAsync();}));
  photoDepth.Children.Add(CloudButton("Edit depth • brushes",DepthEditor_Click,true));CloudSlider(photoDepth,"Portrait depth (mm)",FineDepthSlider,"0.0");CloudSlider(photoDepth,"Depth gamma",DepthGammaSlider,"0.00");CloudSlider(photoDepth,"Depth curve",DepthCurveSlider,"0.00");CloudSlider(photoDepth,"Depth smoothing",SmoothSlider,"0");CloudMirrorCheck(photoDepth,"Repair depth spikes",RepairSpikesCheck);CloudMirrorCheck(photoDepth,"Soften depth ridges",SoftenRidgesCheck);CloudMirrorCheck(photoDepth,"Invert depth",InvertDepthCheck);
  var exportTools=new StackPanel{Margin=new Thickness(12)};
  // Inserting at index 1 puts this tab between "Photo & depth" and "All tools", so both must
  // already have been added.
  inspectorTabs.Items.Insert(1,new TabItem{Header="Points & export",Content=new ScrollViewer{Content=exportTools,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled}});
  AddTextControls(inspectorTabs);
  AddExportFacing(exportTools);
  CloudHeading(exportTools,"GRAYSCALE TEST");exportTools.Children.Add(CloudText("Export 11 known gray patches to compare on your crystal. This is a test design, not automatic machine calibration.",11,false));exportTools.Children.Add(CloudButton("Export calibration test…",ExportCalibration,true));
  CloudHeading(exportTools,"COMMARKER HANDOFF");exportTools.Children.Add(CloudText("Photo OBJ includes face tones and surface shape. Flat photos use a 0.30 mm depth span for ComMarker Preview compatibility. Extract the bundle before importing the OBJ.",11,false));
  exportTools.Children.Add(CloudButton("Export ComMarker bundle…",ExportComMarkerBundle,true));
  exportTools.Children.Add(CloudButton("Export banding comparison…",ExportBandingComparison));
  exportTools.Children.Add(CloudButton("Point-cloud STL — ComMarker test…",ExportPointCloudStlTest));
  exportTools.Children.Add(CloudText("Exports generated dots as a separate STL test plus a DXF reference. Verify the imported count and size before engraving. This is different from surface STL and Photo OBJ.",11,false));
  exportTools.Children.Add(CloudText("Compare the current relief with a flat reference using identical photo tones. Helps separate depth-related bands from texture or machine conversion.",11,false));
  // Layer count, spacing, tone and stagger all call SettingsChanged when they change.
  CloudHeading(exportTools,"PORTRAIT LAYERS");exportTools.Children.Add(CloudText("Experimental point conversion. One layer keeps the original method. Extra layers can increase brightness and obscure fine detail.",11,false));CloudSlider(exportTools,"Layers",_layersSlider,"0");CloudSlider(exportTools,"Layer spacing (mm)",_layerSpacingSlider,"0.00");CloudSlider(exportTools,"Layer tone / deeper shadows",_layerToneSlider,"0.00");_staggerLayers.Content="Stagger layers for finer sampling";_staggerLayers.Foreground=CloudInk;_staggerLayers.Margin=new Thickness(0,8,0,8);exportTools.Children.Add(_staggerLayers);foreach(var s in new[]{_layersSlider,_layerSpacingSlider,_layerToneSlider})s.ValueChanged+=(_,_)=>SettingsChanged();_staggerLayers.Checked+=(_,_)=>SettingsChanged();_staggerLayers.Unchecked+=(_,_)=>SettingsChanged();exportTools.Children.Add(CloudText("Layers follow the portrait's front-to-back direction. PLY / XYZ / DXF preserve the generated dots. Photo OBJ carries face tones but not these layers.",11,false));exportTools.Children.Add(CloudButton("Export generated points…",ExportPortraitPoints));
  // The spacing slider and the crystal dimension sliders are enabled only while their checkbox is
  // ticked, through IsEnabled bindings.
  CloudHeading(exportTools,"POINTS & CRYSTAL");CloudMirrorCheck(exportTools,"Use custom point spacing",ManualSpacingCheck);CloudSlider(exportTools,"Point spacing (mm)",SpacingSlider,"0.00").SetBinding(IsEnabledProperty,new System.Windows.Data.Binding("IsChecked"){Source=ManualSpacingCheck});CloudSlider(exportTools,"Dark tone cutoff",ToneCutoffSlider,"0.00");exportTools.Children.Add(CloudText("Point count applies to Keepsakes3d's cloud. Photo OBJ import may be resampled by your engraving software.",11,false));CloudMirrorCheck(exportTools,"Custom crystal dimensions",CustomCrystalCheck);foreach(var (t2,s2)in new[]{("Width (mm)",CrystalWidthSlider),("Height (mm)",CrystalHeightSlider),("Thickness (mm)",CrystalDepthSlider)}){CloudSlider(exportTools,t2,s2,"0").SetBinding(IsEnabledProperty,new System.Windows.Data.Binding("IsChecked"){Source=CustomCrystalCheck});}
  // The exposure, yaw and pitch sliders are new and mirror no existing control. A brightness
  // change only redraws the camera and the four views, and only when a scene exists. The pitch
  // slider is limited to ±85°.
  CloudHeading(exportTools,"VIEW ONLY");exportTools.Children.Add(CloudText("Brightness and rotation here affect only this preview.",11,false));_cloudCrisp=new CheckBox{IsChecked=true};_cloudExposure=new Slider{Minimum=.4,Maximum=3.0,Value=1.4,TickFrequency=.05};CloudSlider(exportTools,"Preview brightness",_cloudExposure,"0.00");_cloudExposure.ValueChanged+=(_,_)=>{if(_scene!=null){UpdateCamera();DrawFourViews();}};_cloudYaw=new Slider{Minimum=-180,Maximum=180};_cloudPitch=new Slider{Minimum=-85,Maximum=85};CloudSlider(exportTools,"Rotate view X",_cloudPitch,"0'°'");CloudSlider(exportTools,"Rotate view Y",_cloudYaw,"0'°'");
  // The sync flag stops the writes from SyncCloudViewControls from feeding back into _yaw, _pitch
  // and the camera.
  _cloudYaw.ValueChanged+=(_,_)=>{if(!_cloudSyncingView){_yaw=_cloudYaw.Value;UpdateCamera();}};_cloudPitch.ValueChanged+=(_,_)=>{if(!_cloudSyncingView){_pitch=_cloudPitch.Value;UpdateCamera();}};CloudMirrorCheck(exportTools,"Four views",FourViewsCheck);exportTools.Children.Add(CloudText("Export orientation is set at the top of Points & export.",11,false));
  var footer=new Border{Background=CloudPanel,Padding=new Thickness(16,8,16,8)};Grid.SetRow(footer,2);MainRoot.Children.Add(footer);status.Foreground=CloudMuted;status.Margin=new Thickness(0);status.TextWrapping=TextWrapping.Wrap;footer.Child=status;
  // Stops any countdown started during setup. The ready flag is set before CloudInvalidate so that
  // call fills in the empty-state texts. The point view becomes the default.
  _refreshTimer.Stop();_cloudWorkspaceReady=true;PointsCheck.IsChecked=true;ApplyLegacyDarkPanels();DrawCloudCurve();CloudInvalidate();
 }
}
