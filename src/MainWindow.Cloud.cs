/*
 * Builds the point-cloud workspace and tracks the state of the cloud. Helpers take controls out of
 * their old parents and create styled text, buttons, checkboxes and slider rows that are two-way
 * bound to existing controls, so the existing controls keep their values. ReprocessCloudAsync runs
 * SceneBuilder.Build on a background STA thread and awaits it back on the caller. On success,
 * CloudSceneReady stores the settings used in _cloudBuiltSettings, so PreviewSettings draws with
 * what was built rather than with later edits. MarkCloudPending, CloudSceneReady and
 * CloudInvalidate share _cloudPending, _cloudPoints and _cloudBuiltSettings, and they only touch
 * the UI once _cloudWorkspaceReady is set.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace TalmeLor
{
    public partial class MainWindow
    {
        /// <summary>
        /// Removes the element from a Panel, Decorator or ContentControl parent and clears its old
        /// layout values so it can be placed in a new container. A parent of any other type is left
        /// attached, so callers must pass elements hosted by one of these three.
        /// </summary>
        static T CloudDetach<T>(T element) where T:FrameworkElement
        {
            if(element.Parent is Panel panel)panel.Children.Remove(element);
            else if(element.Parent is Decorator border)border.Child=null;
            else if(element.Parent is ContentControl content)content.Content=null;
            // Resets the attached grid placement so an old row or column index does not put the
            // element in the wrong cell of the new grid.
            Grid.SetRow(element,0);Grid.SetColumn(element,0);Grid.SetRowSpan(element,1);Grid.SetColumnSpan(element,1);
            // NaN width and height mean automatic size, so the element fills the cell it is given.
            element.Width=double.NaN;element.Height=double.NaN;element.Margin=new Thickness(0);
            element.HorizontalAlignment=HorizontalAlignment.Stretch;element.VerticalAlignment=VerticalAlignment.Stretch;
            return element;
        }
        /// <summary>
        /// Bold text uses CloudInk and SemiBold; normal text uses CloudMuted. All text wraps.
        /// </summary>
        static TextBlock CloudText(string text,double size=12,bool bold=false)=>new(){Text=text,FontSize=size,Foreground=bold?CloudInk:CloudMuted,FontWeight=bold?FontWeights.SemiBold:FontWeights.Normal,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,3,0,3)};
        /// <summary>
        /// Builds a new Style on every call. Its template replaces the default button chrome with a
        /// rounded Border named ButtonSurface. When triggers set the same property, the later one
        /// wins, so the focus brush overrides the hover brush and the disabled opacity overrides
        /// the pressed opacity.
        /// </summary>
        static Style CloudButtonStyle(bool accent)
        {
            var style=new Style(typeof(Button));
            style.Setters.Add(new Setter(Control.BackgroundProperty,accent?CloudAccent:new SolidColorBrush(Color.FromRgb(35,46,63))));
            style.Setters.Add(new Setter(Control.ForegroundProperty,Brushes.White));
            style.Setters.Add(new Setter(Control.BorderBrushProperty,new SolidColorBrush(Color.FromRgb(70,84,106))));
            style.Setters.Add(new Setter(Control.PaddingProperty,new Thickness(10,7,10,7)));
            style.Setters.Add(new Setter(Control.FontSizeProperty,12.0));
            style.Setters.Add(new Setter(Control.BorderThicknessProperty,new Thickness(1)));

            // The name lets the trigger setters below target this border through TargetName.
            var surface=new FrameworkElementFactory(typeof(Border),"ButtonSurface");
            surface.SetValue(Border.CornerRadiusProperty,new CornerRadius(4));
            surface.SetValue(Border.BackgroundProperty,new TemplateBindingExtension(Control.BackgroundProperty));
            surface.SetValue(Border.BorderBrushProperty,new TemplateBindingExtension(Control.BorderBrushProperty));
            surface.SetValue(Border.BorderThicknessProperty,new TemplateBindingExtension(Control.BorderThicknessProperty));
            var content=new FrameworkElementFactory(typeof(ContentPresenter));
            // Shows the button's Content. RecognizesAccessKey turns an underscore in the label
            // into an access key.
            content.SetValue(ContentPresenter.ContentSourceProperty,"Content");
            content.SetValue(ContentPresenter.RecognizesAccessKeyProperty,true);
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty,HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty,VerticalAlignment.Center);
            // The button's Padding becomes the content margin, so the 10,7 padding above sets the
            // space around the label.
            content.SetValue(FrameworkElement.MarginProperty,new TemplateBindingExtension(Control.PaddingProperty));
            surface.AppendChild(content);

            var template=new ControlTemplate(typeof(Button));
            template.VisualTree=surface;
            var hover=new Trigger{Property=UIElement.IsMouseOverProperty,Value=true};
            hover.Setters.Add(new Setter(Border.BorderBrushProperty,Brushes.LightSteelBlue,"ButtonSurface"));
            template.Triggers.Add(hover);
            var focus=new Trigger{Property=UIElement.IsKeyboardFocusedProperty,Value=true};
            focus.Setters.Add(new Setter(Border.BorderBrushProperty,Brushes.DeepSkyBlue,"ButtonSurface"));
            template.Triggers.Add(focus);
            var press=new Trigger{Property=ButtonBase.IsPressedProperty,Value=true};
            press.Setters.Add(new Setter(UIElement.OpacityProperty,0.75,"ButtonSurface"));
            template.Triggers.Add(press);
            var disabled=new Trigger{Property=UIElement.IsEnabledProperty,Value=false};
            disabled.Setters.Add(new Setter(UIElement.OpacityProperty,0.40,"ButtonSurface"));
            template.Triggers.Add(disabled);
            style.Setters.Add(new Setter(Control.TemplateProperty,template));
            return style;
        }
        static Button CloudButton(string label,RoutedEventHandler click,bool accent=false)
        {
            // Each button gets its own style instance. An accent button takes the CloudAccent
            // background, and any other button takes the dark slate colour.
            var button=new Button{Content=label,Style=CloudButtonStyle(accent),Margin=new Thickness(2,4,2,4)};
            button.Click+=click;
            return button;
        }
        static CheckBox CloudCheck(string label)=>new(){Content=label,Foreground=CloudInk,Margin=new Thickness(0,7,0,7),FontSize=12};
        static void CloudHeading(Panel p,string label)=>p.Children.Add(new TextBlock{Text=label,Foreground=CloudInk,FontSize=11,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,20,0,8)});
        static void CloudMirrorCheck(Panel p,string label,CheckBox source)
        {
            // The two-way binding keeps this checkbox and the source checkbox in step, so code
            // that reads the source checkbox sees clicks made here.
            var c=CloudCheck(label);c.SetBinding(ToggleButton.IsCheckedProperty,new Binding("IsChecked"){Source=source,Mode=BindingMode.TwoWay});
            p.Children.Add(c);
        }
        /// <summary>
        /// Adds a labelled row with a text box and a new slider, both bound two-way to the source
        /// slider's Value, so the source holds the real value. Returns the new slider so callers
        /// can bind its IsEnabled.
        /// </summary>
        static Slider CloudSlider(Panel p,string label,Slider source,string format="0.00")
        {
            var row=new DockPanel{Margin=new Thickness(0,12,0,2)};
            // Keeps only the numeric part before the first apostrophe. For example, "0'%'" becomes
            // "0", so the box shows a plain number that converts back without the symbol.
            var numericFormat=format.Split('\'')[0];
            var value=new TextBox
            {
                Width=62,FontSize=11,Foreground=CloudInk,Background=CloudBack,BorderBrush=CloudMuted,
                Padding=new Thickness(4,2,4,2),TextAlignment=TextAlignment.Right,
                ToolTip="Type a value and press Enter. Range: "+source.Minimum+" to "+source.Maximum
            };
            // LostFocus means typing does not move the value until focus leaves or Enter is
            // pressed. ValidatesOnExceptions reports text that fails to convert as a validation
            // error.
            value.SetBinding(TextBox.TextProperty,new Binding("Value")
            {
                Source=source,
                Mode=BindingMode.TwoWay,
                StringFormat="{0:"+numericFormat+"}",
                UpdateSourceTrigger=UpdateSourceTrigger.LostFocus,
                ValidatesOnExceptions=true
            });
            // Enter pushes the text to the source and then reads it back, so the box shows the
            // value as the slider stored and formatted it. Escape reloads the source value and
            // drops the typed text. Both set Handled so the key goes no further.
            value.PreviewKeyDown+=(_,e)=>
            {
                if(e.Key==Key.Enter)
                {
                    value.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                    value.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                    e.Handled=true;
                }
                else if(e.Key==Key.Escape)
                {
                    value.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                    e.Handled=true;
                }
            };
            // Gives the text box the row label as its automation name.
            AutomationProperties.SetName(value,label);
            // The docked box must be added before the label, because the DockPanel's last child
            // fills the space that is left.
            DockPanel.SetDock(value,Dock.Right);
            row.Children.Add(value);
            // The unit comes from the format's literal part. For example, "0'%'" gives "Photo
            // brightness (%)" and "0'°'" adds " (°)".
            row.Children.Add(CloudText(label+(format.Contains('%')?" (%)":format.Contains('°')?" (°)":""),12,true));
            p.Children.Add(row);
            // A snapping source keeps its own step. Otherwise the step is the smaller of its
            // TickFrequency (0.01 if that is zero) and a twentieth of the range. For example, a
            // range of 0 to 10 with TickFrequency 1 gives min(1, 0.5) = 0.5.
            var tick=source.IsSnapToTickEnabled?source.TickFrequency:Math.Min(source.TickFrequency>0?source.TickFrequency:0.01,(source.Maximum-source.Minimum)/20);
            // The new slider always snaps. With IsMoveToPointEnabled off, a click on the track
            // moves the value by LargeChange, which is five steps.
            var slider=new Slider{Minimum=source.Minimum,Maximum=source.Maximum,TickFrequency=tick,SmallChange=tick,LargeChange=tick*5,IsSnapToTickEnabled=true,IsMoveToPointEnabled=false,Margin=new Thickness(0,4,0,4),AutoToolTipPlacement=AutoToolTipPlacement.TopLeft,AutoToolTipPrecision=2};
            // PropertyChanged pushes every step of a drag into the source slider while the thumb
            // is still moving.
            slider.SetBinding(RangeBase.ValueProperty,new Binding("Value"){Source=source,Mode=BindingMode.TwoWay,UpdateSourceTrigger=UpdateSourceTrigger.PropertyChanged});
            p.Children.Add(slider);
            return slider;
        }

        /// <summary>
        /// Uses the settings of the last successful build. It falls back to the live Settings()
        /// only when nothing has been built or the cloud was invalidated.
        /// </summary>
        ProjectSettings PreviewSettings()=>_cloudBuiltSettings??Settings();

        void MarkCloudPending()
        {
            // Edits made before the workspace is built are ignored.
            if(!_cloudWorkspaceReady)return;
            _cloudPending=true;DrawCloudCurve();
            _cloudState.Foreground=Brushes.Gold;
            // The message depends on the step the user is at: with no depth model there is nothing
            // to reprocess yet.
            _cloudState.Text=_depthModel==null?"Approve the cutout and generate depth.":"Edits pending — Reprocess to update the cloud.";
        }

        void CloudSceneReady(ProjectSettings settings)
        {
            if(!_cloudWorkspaceReady||_scene==null)return;
            // Clearing _cloudPending here is what stops a pending automatic reprocess from firing
            // again for the same edits.
            _cloudBuiltSettings=settings;_cloudPending=false;
            if(_depthQualityStatus!=null)_depthQualityStatus.Text=_scene.DepthQualitySummary;
            // Copies the scene points into CloudPoint values for CloudRaster, so rendering does
            // not read the scene's list.
            _cloudPoints=_scene.Points.Select(p=>new CloudPoint(p.X,p.Y,p.Z)).ToArray();
            // N0 adds group separators for the current culture; for example, 12345 points shows as
            // "12,345 points".
            _cloudCount.Text=$"{_scene.Points.Count:N0} points";_cloudCount.ToolTip=_scene.Summary;
            _cloudState.Text="Cloud up to date • ready to export";_cloudState.Foreground=CloudMuted;
            DrawCloudCurve();
        }

        void CloudSceneFailed(string message)
        {
            // Resets all cloud state first, then replaces the neutral status text with the error.
            CloudInvalidate();
            // Guards against _cloudState not having been created yet.
            if(_cloudState!=null)
            {
                _cloudState.Text="Reprocess failed: "+message;
                _cloudState.Foreground=Brushes.Gold;
            }
        }

        void CloudInvalidate()
        {
            // Clears the points and the built-settings snapshot even before the workspace exists,
            // so later previews fall back to live settings.
            _cloudPoints=Array.Empty<CloudPoint>();
            _cloudBuiltSettings=null;_cloudPending=false;
            if(!_cloudWorkspaceReady)return;
            if(_depthQualityStatus!=null)_depthQualityStatus.Text="Generate depth to see its actual resolution.";
            _cloudCount.Text="No point cloud yet";
            _cloudState.Text="Review cutout → Approve → Generate depth";
            _cloudState.Foreground=CloudMuted;
            PointPreview.Source=null;
            DrawCloudCurve();
        }

        BitmapSource RenderCloudDots(double viewWidth,Point3D target)
        {
            // Renders from the viewport host's size, scaled down so the longer side is at most
            // 1600 pixels. For example, a 2000×1000 host gives a scale of 0.8 and an image of
            // 1600×800. An unmeasured host still yields at least 1×1.
            var renderScale=Math.Min(1,1600.0/Math.Max(1,Math.Max(ViewportHost.ActualWidth,ViewportHost.ActualHeight)));
            return CreateCloudBitmap(Math.Max(1,(int)(ViewportHost.ActualWidth*renderScale)),Math.Max(1,(int)(ViewportHost.ActualHeight*renderScale)),viewWidth,_yaw,_pitch,target);
        }

        BitmapSource CreateCloudBitmap(int width,int height,double viewWidth,double yaw,double pitch,Point3D target)
        {
            // Applies the same 1600-pixel cap again, so callers that pass their own size are also
            // limited. The second cap changes nothing when the size is already within the limit.
            var renderScale=Math.Min(1,1600.0/Math.Max(1,Math.Max(width,height)));
            var renderWidth=Math.Max(1,(int)(width*renderScale));
            var renderHeight=Math.Max(1,(int)(height*renderScale));
            // Point spacing comes from PreviewSettings, so the dots match the built cloud.
            // Exposure falls back to 1.4 before the brightness slider exists.
            var pixels=CloudRaster.Render(_cloudPoints,renderWidth,renderHeight,viewWidth,yaw,pitch,PortraitPoints.Spacing(PreviewSettings()),_cloudExposure?.Value??1.4,new CloudPoint(target.X,target.Y,target.Z),_scene?.TextPointCount??0,_crystalTonePreview);
            // Bgra32 uses four bytes per pixel, so the stride is renderWidth*4.
            var image=BitmapSource.Create(renderWidth,renderHeight,96,96,PixelFormats.Bgra32,null,pixels,renderWidth*4);
            // Freezing makes the bitmap immutable and usable from any thread.
            image.Freeze();
            return image;
        }
        void SyncCloudViewControls()
        {
            if(_cloudYaw==null||_cloudPitch==null)return;
            // Wraps yaw into the range -180 to 180. The double modulo handles negative angles,
            // because C# % keeps the sign of the dividend: 270 gives -90 and -190 gives 170. The
            // _cloudSyncingView flag makes the sliders' ValueChanged handlers skip writing back
            // and moving the camera.
            _cloudSyncingView=true;_cloudYaw.Value=((_yaw+180)%360+360)%360-180;_cloudPitch.Value=_pitch;
            _cloudSyncingView=false;
        }
        void CloudShowModel(bool points)
        {
            // Every view here needs depth, so it stops with a status message until depth exists.
            if(_depthModel==null){StatusText.Text="Approve the cutout and generate depth first.";return;}
            PointsCheck.IsChecked=points;_view="3d";
            PhotoScroll.Visibility=Visibility.Collapsed;DropHint.Visibility=Visibility.Collapsed;
            // The Four views option decides whether the single 3D host or the quad host is shown.
            ViewportHost.Visibility=FourViewsCheck.IsChecked==true?Visibility.Collapsed:Visibility.Visible;
            QuadHost.Visibility=FourViewsCheck.IsChecked==true?Visibility.Visible:Visibility.Collapsed;
            // With no scene yet, it builds one instead of drawing. RebuildScene is expected to
            // show the result itself.
            if(_scene==null){RebuildScene();return;}
            DrawScene();
        }
        void CloudSetView(double yaw,double pitch)
        {
            // Preset angles always return to a single view at zoom 1 with portrait focus off.
            FourViewsCheck.IsChecked=false;_yaw=yaw;_pitch=pitch;_portraitFocus=false;_zoom=1;
            CloudShowModel(PointsCheck.IsChecked==true);
        }
        async Task ReprocessCloudAsync()
        {
            // _busy blocks re-entry. Without a depth model, it runs the full generation instead.
            if(_busy)return;
            if(_depthModel==null){await GenerateAsync();return;}
            // Stops the auto-reprocess timer so it cannot start a second run while this one works.
            _refreshTimer.Stop();
            _busy=true;
            SetWorkspaceBusy(true);
            _cloudState.Text="Reprocessing…";
            // Takes the depth model and settings before starting the thread, so edits made during
            // the build do not change its input.
            var depth=_depthModel;var settings=Settings();
            try
            {
                // RunContinuationsAsynchronously stops the awaiting code from running inline on
                // the worker thread inside SetResult. The await resumes on the calling context.
                var completion=new TaskCompletionSource<SceneData>(TaskCreationOptions.RunContinuationsAsynchronously);
                // A dedicated background STA thread runs the build. Background means it does not
                // keep the process alive on exit.
                var thread=new Thread(()=>
                {
                    try{completion.SetResult(SceneBuilder.Build(depth,settings));}
                    catch(Exception ex){completion.SetException(ex);}
                }){IsBackground=true};
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                _scene=await completion.Task;
                CloudSceneReady(settings);
                CloudShowModel(PointsCheck.IsChecked==true);
                SceneInfo.Text=_scene.Summary;
                StatusText.Text="Reprocessed. Export Photo OBJ includes the latest tone and depth settings.";
            }
            catch(Exception ex)
            {
                // After a failure, the scene and the 3D viewport contents are cleared so nothing
                // stale stays on show.
                _scene=null;Viewport.Children.Clear();
                CloudSceneFailed(ex.Message);
                StatusText.Text=ex.Message;
            }
            finally{_busy=false;SetWorkspaceBusy(false);}
        }
        /// <summary>
        /// Walks up the visual tree from the drag source. It returns true only inside a Slider, so
        /// scroll bar thumbs do not count. A null start returns false.
        /// </summary>
        static bool CloudIsSliderThumb(DependencyObject element)
        {
            while(element!=null)
            {
                if(element is Slider)return true;
                element=VisualTreeHelper.GetParent(element);
            }
            return false;
        }
        void SetWorkspaceBusy(bool busy)
        {
            // Blocks mouse input to the whole window content. Keys are blocked separately while
            // _busy is set. A null cursor restores the default.
            MainRoot.IsHitTestVisible=!busy;
            Cursor=busy?System.Windows.Input.Cursors.Wait:null;
        }

        void RefreshCloudAiStatus()
        {
            // Does nothing before the workspace creates the label.
            if(_cloudAiStatus==null)return;
            var options=TrialModels.Load();
            // When a trial model is chosen, it shows that model and whether it is installed.
            // Otherwise it looks for an existing model file.
            if(options.Background!="existing")
            {
                var model=TrialModels.Get(options.Background);
                _cloudAiStatus.Text=model.Name+(TrialModels.Installed(model)?" selected":" — download required");
                _cloudAiStatus.ToolTip="Open AI Models to change the selection.";
                return;
            }
            var path=BackgroundModel.FindModelPath();
            _cloudAiStatus.Text=path==null?"AI model missing — choose your existing model below.":"AI model found: "+System.IO.Path.GetFileName(path);
            _cloudAiStatus.ToolTip=path??"Expected Models\\u2net.onnx or Models\\u2netp.onnx in your installed app folder.";
        }

        void OpenTrialModels(object sender,RoutedEventArgs e)
        {
            // Ignored while busy. The timer is stopped so no reprocess runs behind the modal
            // dialog.
            if(_busy)return;
            _refreshTimer.Stop();
            var dialog=new TrialModelsWindow{Owner=this};
            var changed=dialog.ShowDialog()==true;
            // Refreshes the status whatever the dialog returned, since the install state can
            // change even when the selection did not.
            RefreshCloudAiStatus();
            if(changed)StatusText.Text="AI selection updated. Run AI Remove Background and Generate depth to apply it; save a project copy to compare results.";
        }

        void CloudExportPhotoObj(object sender,RoutedEventArgs e)
        {
            // The license check comes first, so no work is done when export is refused.
            if(!LicenseService.RequireExport(this))return;
            if(_depthModel==null){StatusText.Text="Approve and generate depth before exporting.";return;}
            // Rebuilds the scene with the current settings so the export cannot use a stale cloud.
            // If the rebuild leaves no scene, the method stops.
            _refreshTimer.Stop();RebuildScene();
            if(_scene==null)return;
            var dialog=new Microsoft.Win32.SaveFileDialog{Filter="Photo OBJ with texture|*.obj",DefaultExt=".obj",FileName="TalmeLor.obj"};
            if(dialog.ShowDialog(this)!=true)return;
            // TryAction wraps the write. On success, it records OBJ as the export format and marks
            // the project dirty.
            TryAction(()=>{ExportProfiles.Write(dialog.FileName,_scene!,Settings());_exportFormat=".obj";_dirty=true;StatusText.Text="Photo OBJ exported. Keep the OBJ, MTL and PNG together when importing into your engraving software.";});
        }
    }
}
