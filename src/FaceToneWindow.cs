/*
 * Modal WPF dialog where the user places a rotatable, resizable oval over a grayscale preview of a
 * photo, tunes face tone sliders and paints local lighten or darken brush edits, all written into
 * a cloned ProjectSettings exposed as Result. The tool combo routes canvas mouse input. Index 0
 * drives the oval through BeginOval and DragOval, and the other indexes feed interpolated dabs
 * into a ToneBrushSession whose map is placed in Result.ToneBrush. Edits start or restart a 100 ms
 * timer whose tick calls Refresh, which redraws the preview and optional mask overlay from cached
 * luminance, the photo mask and a clone of Result. Apply drops an all-zero brush map, validates
 * and closes with a true DialogResult, and two internal smoke tests drive the same methods and
 * save PNG captures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace TalmeLor
{
    public sealed class FaceToneWindow : Window
    {
        /// <summary>
        /// brushes is created in AddBrushControls, so code that dereferences it with ! relies on
        /// the constructor having run that far. Tool index 0 is the oval, 1 lighten, 2 darken and 3
        /// erase.
        /// </summary>
        ToneBrushSession? brushes; readonly ComboBox tool;readonly Slider brushSize,hardness,strength;
        readonly Ellipse cursor; Button? undoBrush,redoBrush; Point lastBrush;
        /// <summary>
        /// tones holds photo luminance in 0..1 and mask has one byte per photo pixel. pw/ph are
        /// photo pixels; vw/vh are the unscaled canvas size that every oval and brush coordinate is
        /// measured against.
        /// </summary>
        readonly float[] tones; readonly byte[] mask; readonly int pw,ph,vw,vh;
        readonly Canvas canvas; readonly Image preview; readonly Ellipse selection;
        readonly CheckBox before=new CheckBox{Content="Compare without face adjustment",Foreground=Brushes.White,Margin=new Thickness(0,15,0,10)};
        /// <summary>
        /// One timer is shared by sliders, oval drags and painting to batch preview redraws; its
        /// tick stops it before refreshing, so each start gives one refresh.
        /// </summary>
        readonly DispatcherTimer timer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(100)};
        /// <summary>
        /// start is the oval drag origin in canvas pixels; null means no oval drag is in progress.
        /// </summary>
        Point? start; bool dragging; TabControl toolsTabs;
        /// <summary>
        /// Sliders keyed by their label text, so the smoke test can set them by name.
        /// </summary>
        readonly Dictionary<string,Slider> sliders=new Dictionary<string,Slider>();
        /// <summary>
        /// Zoom scales the canvas from 1x (fit) to 4x in quarter steps, but Refresh raises the
        /// rendering resolution only up to 2x.
        /// </summary>
        readonly Slider zoom=new Slider{Minimum=1,Maximum=4,Value=1,TickFrequency=.25,IsSnapToTickEnabled=true};
        readonly CheckBox showMask=new CheckBox{Content="Show adjustment mask",Foreground=Brushes.White,Margin=new Thickness(0,8,0,4)};
        readonly Image maskPreview=new Image{IsHitTestVisible=false};
        ScrollViewer photoScroll=null!;
        readonly List<Shape> handles=new List<Shape>();
        /// <summary>
        /// Offsets of the eight resize handles in the oval's own frame, clockwise from top-left;
        /// entry i matches handles[i], and handles[8] is the rotation knob.
        /// </summary>
        readonly (int,int)[] handleDirections={(-1,-1),(0,-1),(1,-1),(1,0),(1,1),(0,1),(-1,1),(-1,0)};
        readonly Line rotationStem=new Line{Stroke=Brushes.Turquoise,StrokeThickness=1,IsHitTestVisible=false};
        /// <summary>
        /// ovalBaseline is a snapshot of Result taken when an oval drag begins. ovalAction is -1 to
        /// draw a new oval, 0..7 for a resize handle, 8 to rotate and 9 to move.
        /// </summary>
        TextBlock selectionInfo=null!; ProjectSettings? ovalBaseline; int ovalAction=-1;

        /// <summary>
        /// Creates the brush session from any existing brush map and sets Result.ToneBrush to the
        /// session's map, so Refresh and Apply read brush edits through Result. It must run after
        /// canvas and tool exist, because it adds the cursor to the canvas and hooks the combo.
        /// </summary>
        void AddBrushControls(Panel panel)
        {
            brushes=new ToneBrushSession(Result.ToneBrush); Result.ToneBrush=brushes.Map;
            panel.Children.Add(new TextBlock{Text="FACE TOOLS",FontWeight=FontWeights.SemiBold});
            panel.Children.Add(tool);
            panel.Children.Add(new TextBlock{Text="Brush diameter (% of photo width)",Margin=new Thickness(0,4,0,4)});
            panel.Children.Add(brushSize);
            panel.Children.Add(new TextBlock{Text="Strength per stroke (%)",Margin=new Thickness(0,8,0,4)});
            panel.Children.Add(strength);
            panel.Children.Add(new TextBlock{Text="Brush hardness (0 = soft, 100 = hard)",Margin=new Thickness(0,8,0,4)});
            panel.Children.Add(hardness);
            foreach(var s in new[]{brushSize,strength,hardness}){s.AutoToolTipPlacement=System.Windows.Controls.Primitives.AutoToolTipPlacement.TopLeft;s.AutoToolTipPrecision=0;}
            var row=new WrapPanel{Margin=new Thickness(0,10,0,12)}; panel.Children.Add(row);
            // Each button runs its session action, then re-syncs the Undo and Redo enabled state
            // and redraws at once instead of waiting for the timer.
            Button Act(string name,Action action)
            {
                var b=new Button{Content=name,Padding=new Thickness(8,5,8,5),Margin=new Thickness(0,0,5,5)};
                b.Click+=(_,_)=>{action();UpdateBrushState();Refresh();};
                row.Children.Add(b);
                return b;
            }
            undoBrush=Act("Undo stroke",brushes.Undo); redoBrush=Act("Redo",brushes.Redo);
            Act("Clear brushes",brushes.Reset);
            panel.Children.Add(new TextBlock{Text="Brushes follow your strokes, independent of the oval. Paint only the features you want to adjust. Compare hides both the oval adjustment and brush edits.",FontSize=11,TextWrapping=TextWrapping.Wrap,Foreground=Brushes.LightSteelBlue,Margin=new Thickness(0,0,0,12)});
            canvas.Children.Add(cursor);
            // Switching tools ends any stroke in progress and redraws the selection, which shows
            // the oval handles only for tool 0.
            tool.SelectionChanged+=(_,_)=>{FinishBrush();cursor.Visibility=Visibility.Collapsed;DrawSelection();};
            // Shortcuts fire only when Control is the sole modifier, so Ctrl+Shift+Z does nothing
            // here; Z undoes a stroke and Y redoes one.
            canvas.MouseLeave+=(_,_)=>{cursor.Visibility=Visibility.Collapsed;}; PreviewKeyDown+=(_,e)=>{if(Keyboard.Modifiers!=ModifierKeys.Control)return; if(e.Key==Key.Z||e.Key==Key.Y){if(e.Key==Key.Z)brushes!.Undo();else brushes!.Redo();UpdateBrushState();Refresh();e.Handled=true;}};
            UpdateBrushState();
        }

        /// <summary>
        /// The buttons stay null until AddBrushControls creates them, so an earlier call has no
        /// effect.
        /// </summary>
        void UpdateBrushState()
        {
            if(undoBrush!=null)undoBrush.IsEnabled=brushes!.CanUndo;
            if(redoBrush!=null)redoBrush.IsEnabled=brushes!.CanRedo;
        }

        /// <summary>
        /// Ignored while the before comparison is on. Capturing the mouse keeps moves and the
        /// release arriving after the pointer leaves the canvas. For brushes, lastBrush is set to
        /// the press point, so the first PaintSegment places exactly one dab there.
        /// </summary>
        void PointerDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            if(before.IsChecked==true)return;
            Point p=e.GetPosition(canvas); dragging=true; canvas.CaptureMouse(); e.Handled=true;
            if(tool.SelectedIndex==0)BeginOval(p); else {start=null;brushes!.Begin();lastBrush=p;PaintSegment(p);}
        }

        void PointerMove(System.Windows.Input.MouseEventArgs e)
        {
            Point p=e.GetPosition(canvas);
            // The brush outline follows the pointer whenever a brush tool is chosen, even when not
            // dragging. Its diameter is the slider percent of view width, so 8 on a 560 px view
            // gives 44.8 px.
            if(tool.SelectedIndex>0){double d=brushSize.Value/100*vw;cursor.Width=cursor.Height=d;Canvas.SetLeft(cursor,p.X-d/2);Canvas.SetTop(cursor,p.Y-d/2);cursor.Visibility=Visibility.Visible;}
            if(!dragging)return;
            if(tool.SelectedIndex==0)DragOval(p);else PaintSegment(p);
        }

        void PointerUp(System.Windows.Input.MouseButtonEventArgs e)
        {
            // The release point is applied as a final drag step before the stroke or oval drag is
            // closed.
            if(dragging){Point p=e.GetPosition(canvas);if(tool.SelectedIndex==0)DragOval(p);else PaintSegment(p);}
            FinishBrush(); canvas.ReleaseMouseCapture();
        }

        /// <summary>
        /// Interpolates dabs from lastBrush to p so fast moves leave no gaps, spaced a quarter
        /// radius apart and at least 1 px. Slider 8 on a 560 px view gives radius 22.4 and spacing
        /// 5.6, so a 20 px move gives ceil(3.57)=4 dabs at 1/4 through 4/4 of the way.
        /// </summary>
        void PaintSegment(Point p)
        {
            // The brush radius in view pixels: slider percent of view width divided by 200.
            double radius=brushSize.Value/200*vw;
            double d=(p-lastBrush).Length;int n=Math.Max(1,(int)Math.Ceiling(d/Math.Max(1,radius*.25)));
            // Positions and radii are passed as fractions of the view, separately for x and y.
            // Tool 2 makes strength negative to darken, tool 3 sets the erase flag, and strength
            // and hardness are converted from percent to 0..1.
            for(int i=1;i<=n;i++){Point dab=lastBrush+(p-lastBrush)*(i/(double)n);brushes!.Dab(dab.X/vw,dab.Y/vh,radius/vw,radius/vh,(tool.SelectedIndex==2?-1:1)*strength.Value/100,mask,pw,ph,tool.SelectedIndex==3,hardness.Value/100);}
            lastBrush=p;
            // The timer is only started, not restarted, so a continuous stroke still refreshes
            // about every 100 ms instead of waiting for the pointer to stop.
            if(!timer.IsEnabled)timer.Start();
        }

        /// <summary>
        /// Shared end point for strokes and oval drags, reached on release, lost capture and tool
        /// change. It closes the session stroke, clears drag state and the oval snapshot, and
        /// updates Undo and Redo.
        /// </summary>
        void FinishBrush(){brushes!.End();dragging=false;start=null;ovalBaseline=null;UpdateBrushState();}

        /// <summary>
        /// Runs before Apply: it closes any open stroke and sets Result's brush map to null when
        /// every value is zero.
        /// </summary>
        void PrepareBrushResult()
        {
            FinishBrush();
            if(!brushes!.Map.Any(v=>v!=0))Result.ToneBrush=null;
        }

        /// <summary>
        /// Paints a darkening stroke straight through PaintSegment, then checks that the map
        /// changed, that Undo restores the exact prior map and that Redo reproduces it in
        /// Result.ToneBrush. It saves a window capture and undoes once more, so the map ends as it
        /// started.
        /// </summary>
        internal void BrushSmokeTest(string output, Action<bool,string> check)
        {
            toolsTabs.SelectedIndex=1;var mapBefore=(float[])brushes!.Map.Clone();tool.SelectedIndex=2;
            lastBrush=new Point(vw*.51,vh*.47);brushes.Begin();PaintSegment(new Point(vw*.56,vh*.47));FinishBrush();Refresh();
            check(!mapBefore.SequenceEqual(brushes.Map)&&undoBrush!.IsEnabled,"Face brush tool paints a darkening stroke and enables Undo");
            var mapAfter=(float[])brushes.Map.Clone();brushes.Undo();UpdateBrushState();
            check(mapBefore.SequenceEqual(brushes.Map)&&redoBrush!.IsEnabled,"Face brush Undo restores prior map in editor");
            brushes.Redo();UpdateBrushState();Refresh();
            check(mapAfter.SequenceEqual(Result.ToneBrush!),"Face brush Redo updates the settings returned by Apply");
            // Renders the whole window at 96 dpi after a layout pass, so the capture shows the
            // painted state.
            UpdateLayout();var image=new RenderTargetBitmap((int)ActualWidth,(int)ActualHeight,96,96,System.Windows.Media.PixelFormats.Pbgra32);image.Render(this);PortraitStudio.SavePng(System.IO.Path.Combine(output,"face-tone-brushes.png"),image);
            brushes.Undo();UpdateBrushState();Refresh();
        }
        /// <summary>
        /// Working copy of the caller's settings, edited live; Apply closes the dialog with
        /// DialogResult true.
        /// </summary>
        public ProjectSettings Result { get; }

        /// <summary>
        /// pixels is read as four bytes per pixel and mask as one byte per pixel, each covering
        /// width*height. Controls used by the helper methods are created first, because those
        /// helpers attach children to canvas and tool, and the final Refresh needs all of them.
        /// </summary>
        public FaceToneWindow(byte[] pixels, byte[] mask, int width, int height, ProjectSettings settings)
        {
            tool=new ComboBox{ItemsSource=new[]{"Select face oval","Lighten brush (dodge)","Darken brush (burn)","Erase brush edits"},SelectedIndex=0,Foreground=Brushes.Black,Margin=new Thickness(0,8,0,8)};
            brushSize=new Slider{Minimum=2,Maximum=30,Value=8,TickFrequency=1,IsSnapToTickEnabled=true};hardness=new Slider{Minimum=0,Maximum=100,Value=0,TickFrequency=1,IsSnapToTickEnabled=true};strength=new Slider{Minimum=1,Maximum=25,Value=8,TickFrequency=1,IsSnapToTickEnabled=true};
            cursor=new Ellipse{Stroke=Brushes.White,StrokeThickness=1,IsHitTestVisible=false,Visibility=Visibility.Collapsed};
            Result=PortraitEnhancements.Clone(settings); pw=width;ph=height;this.mask=mask;
            // When the oval adjustment was off, starting tone values are seeded so that enabling
            // it shows an effect. The enabled flag is then restored from the caller, and
            // bright-detail preservation is switched on.
            if(!Result.FaceToneEnabled){Result.FaceContrast=1.2;Result.FaceShadows=.08;Result.FaceHighlights=.35;}
            Result.FaceToneEnabled=settings.FaceToneEnabled;Result.FaceSoftContrast=true;
            // Rec. 709 luminance weights, applied to bytes read in B, G, R order and scaled to
            // 0..1.
            tones=new float[pw*ph];for(int i=0;i<tones.Length;i++)tones[i]=(float)((.0722*pixels[i*4]+.7152*pixels[i*4+1]+.2126*pixels[i*4+2])/255);
            // Fits the photo into a 560×640 box, keeping its aspect ratio. For example, 1120×960
            // gives scale min(0.5, 0.667)=0.5 and a 560×480 view; each side is at least 1 px.
            double scale=Math.Min(560.0/pw,640.0/ph);vw=Math.Max(1,(int)(pw*scale));vh=Math.Max(1,(int)(ph*scale));
            Title="Face tones — Keepsakes3d";Width=1060;Height=850;MinWidth=800;MinHeight=600;
            WindowStartupLocation=WindowStartupLocation.CenterOwner;Background=new SolidColorBrush(Color.FromRgb(11,17,25));Foreground=Brushes.White;
            var body=new Grid{Margin=new Thickness(20)};Content=body;body.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});body.RowDefinitions.Add(new RowDefinition());body.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
            var header=new TextBlock{Text="Select the face. Preserve the hair.",FontSize=25,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,0,0,18)};body.Children.Add(header);
            var grid=new Grid();Grid.SetRow(grid,1);body.Children.Add(grid);grid.ColumnDefinitions.Add(new ColumnDefinition());grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(320)});
            canvas=new Canvas{Width=vw,Height=vh,Background=Brushes.Black,ClipToBounds=true,Cursor=System.Windows.Input.Cursors.Cross};
            preview=new Image{Width=vw,Height=vh};canvas.Children.Add(preview);
            selection=new Ellipse{Stroke=Brushes.Turquoise,StrokeThickness=2,IsHitTestVisible=false,StrokeDashArray=new DoubleCollection{4,3}};
            canvas.Children.Add(selection);
            // AddZoomView wraps the canvas in the scroll viewer, so the canvas must already hold
            // the preview and the selection outline.
            AddZoomView(grid);
            var side=new StackPanel();var sideScroll=new ScrollViewer{Content=side,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};Grid.SetColumn(sideScroll,1);grid.Children.Add(sideScroll);
            side.Children.Add(new TextBlock{Text="Drag inside the oval to move it. Drag square handles to resize, or the round handle to rotate. Drag outside to draw a new oval. Zoom and scroll to work on small features.",TextWrapping=TextWrapping.Wrap,Foreground=Brushes.LightSteelBlue,Margin=new Thickness(0,0,0,20)});
            AddSelectionControls(side);
            var on=new CheckBox{Content="Enable oval tone adjustment",IsChecked=Result.FaceToneEnabled,Foreground=Brushes.White,Margin=new Thickness(0,4,0,8)};on.Checked+=(_,_)=>{Result.FaceToneEnabled=true;Refresh();};on.Unchecked+=(_,_)=>{Result.FaceToneEnabled=false;Refresh();};side.Children.Add(on);
            var tonePanel=new StackPanel{Margin=new Thickness(8)};
            var brushPanel=new StackPanel{Margin=new Thickness(8)};
            tonePanel.SetValue(TextBlock.ForegroundProperty,Brushes.White);brushPanel.SetValue(TextBlock.ForegroundProperty,Brushes.White);
            toolsTabs=new TabControl{Margin=new Thickness(0,8,0,0),Background=Background,Foreground=Brushes.White};
            toolsTabs.Items.Add(new TabItem{Header="Face tones",Content=tonePanel});
            toolsTabs.Items.Add(new TabItem{Header="Local brushes",Content=brushPanel});
            side.Children.Add(toolsTabs);
            AddBrushControls(brushPanel);
            // SelectionChanged also bubbles up from the tool combo inside the tab, so the source
            // check limits this to real tab switches. Returning to the tones tab resets the tool
            // to the oval.
            toolsTabs.SelectionChanged+=(_,e)=>{if(ReferenceEquals(e.Source,toolsTabs)&&toolsTabs.SelectedIndex==0)tool.SelectedIndex=0;};
            var soft=new CheckBox{Content="Preserve bright detail",IsChecked=Result.FaceSoftContrast,Foreground=Brushes.White,Margin=new Thickness(0,8,0,4)};soft.Checked+=(_,_)=>{Result.FaceSoftContrast=true;Refresh();};soft.Unchecked+=(_,_)=>{Result.FaceSoftContrast=false;Refresh();};tonePanel.Children.Add(soft);
            AddSlider(tonePanel,"Reduce skin whiteness",0,1,Result.FaceWhiteness,v=>Result.FaceWhiteness=v);
            AddSlider(tonePanel,"Face contrast",1,2,Result.FaceContrast,v=>Result.FaceContrast=v);
            AddSlider(tonePanel,"Deepen facial shadows",0,.5,Result.FaceShadows,v=>Result.FaceShadows=v);
            AddSlider(tonePanel,"Protect skin highlights",0,1,Result.FaceHighlights,v=>Result.FaceHighlights=v);
            before.Checked+=(_,_)=>Refresh();before.Unchecked+=(_,_)=>Refresh();
            tonePanel.Children.Add(new TextBlock{Text="Applies to the exported photograph and generated points. Does not change the AI depth.\n\nThe oval is selected manually; it does not detect facial anatomy. Review the result before engraving.",TextWrapping=TextWrapping.Wrap,Foreground=Brushes.LightSteelBlue,Margin=new Thickness(0,10,0,0)});
            var actions=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right,Margin=new Thickness(0,16,0,0)};Grid.SetRow(actions,2);body.Children.Add(actions);
            actions.Children.Add(before);
            var cancel=new Button{Content="Cancel",IsCancel=true,Padding=new Thickness(22,10,22,10),Margin=new Thickness(8,0,0,0)};actions.Children.Add(cancel);
            var ok=new Button{Content="Apply face tones",Padding=new Thickness(22,10,22,10),Margin=new Thickness(8,0,0,0),Background=Brushes.Turquoise,Foreground=Brushes.Black};actions.Children.Add(ok);
            // Apply trims an unused brush map and validates Result before closing with a true
            // DialogResult; Cancel closes without it.
            ok.Click+=(_,_)=>{PrepareBrushResult();PortraitEnhancements.Validate(Result);DialogResult=true;};
            canvas.MouseLeftButtonDown+=(_,e)=>PointerDown(e);
            canvas.MouseMove+=(_,e)=>PointerMove(e);
            canvas.MouseLeftButtonUp+=(_,e)=>PointerUp(e);
            // Losing capture for any other reason still ends the stroke.
            canvas.LostMouseCapture+=(_,_)=>FinishBrush();
            // Closing the window stops the timer, so no refresh runs afterwards; the last call
            // draws the first preview.
            timer.Tick+=(_,_)=>{timer.Stop();Refresh();};Closed+=(_,_)=>timer.Stop();Refresh();
        }

        /// <summary>
        /// Adds a labelled slider in 0.01 steps that writes through set and shows two decimals.
        /// Each change restarts the timer, so a slider drag refreshes once it pauses for 100 ms.
        /// </summary>
        void AddSlider(Panel parent,string label,double min,double max,double value,Action<double> set)
        {
            var text=new TextBlock{Foreground=Brushes.White,Margin=new Thickness(0,8,0,6)};var slider=new Slider{Minimum=min,Maximum=max,Value=value,TickFrequency=.01,IsSnapToTickEnabled=true,Margin=new Thickness(0,0,0,16)}; sliders[label]=slider;
            text.Text=$"{label}   {value:0.00}";parent.Children.Add(text);parent.Children.Add(slider);
            slider.ValueChanged+=(_,_)=>{set(slider.Value);text.Text=$"{label}   {slider.Value:0.00}";timer.Stop();timer.Start();};
        }

        /// <summary>
        /// Turns two canvas corners into an axis-aligned oval in 0..1 fractions, clamped to the
        /// view. Boxes under 2% of the view in either direction are ignored, so a click does not
        /// collapse the oval. Corners at (25%,20%) and (70%,75%) give centre (0.475,0.475), width
        /// 0.45 and height 0.55.
        /// </summary>
        internal void SetSelection(Point a, Point b)
        {
            double left=Math.Clamp(Math.Min(a.X,b.X)/vw,0,1);
            double right=Math.Clamp(Math.Max(a.X,b.X)/vw,0,1);
            double top=Math.Clamp(Math.Min(a.Y,b.Y)/vh,0,1);
            double bottom=Math.Clamp(Math.Max(a.Y,b.Y)/vh,0,1);
            if(right-left<.02||bottom-top<.02)return;
            // Aspect is recorded as view width over height, because the width and height fractions
            // refer to different pixel lengths.
            Result.FaceRotation=0;Result.FaceAspect=(double)vw/vh;
            Result.FaceX=(left+right)/2;
            Result.FaceY=(top+bottom)/2;
            Result.FaceWidth=right-left;
            Result.FaceHeight=bottom-top;
            DrawSelection();timer.Stop();timer.Start();
        }

        /// <summary>
        /// Positions the ellipse by its unrotated bounding box, rotates it about its own centre,
        /// then moves the handles to match.
        /// </summary>
        void DrawSelection()
        {
            selection.RenderTransformOrigin=new Point(.5,.5);
            selection.RenderTransform=new RotateTransform(Result.FaceRotation);
            selection.Width=Result.FaceWidth*vw;selection.Height=Result.FaceHeight*vh;
            Canvas.SetLeft(selection,(Result.FaceX-Result.FaceWidth/2)*vw);
            Canvas.SetTop(selection,(Result.FaceY-Result.FaceHeight/2)*vh);
            DrawHandles();
        }
        /// <summary>
        /// Rebuilds the preview from a clone of Result, with the oval and brush effects removed
        /// while comparing. Resolution is the view size times the zoom, capped at 2x and at the
        /// photo size; a 560 px view at 1.5x renders 840 px wide when the photo has that many
        /// pixels.
        /// </summary>
        internal void Refresh()
        {
            var s=PortraitEnhancements.Clone(Result);if(before.IsChecked==true){s.FaceToneEnabled=false;s.ToneBrush=null;}
            int w=Math.Max(1,Math.Min(pw,(int)(vw*Math.Min(zoom.Value,2)))),h=Math.Max(1,Math.Min(ph,(int)(vh*Math.Min(zoom.Value,2))));
            var gray=new byte[w*h];var mapBytes=new byte[w*h*4];
            for(int y=0;y<h;y++)for(int x=0;x<w;x++)
            {
                // Maps each output pixel centre back to photo coordinates. The nearest photo pixel
                // index m is used to read the mask, while PhotoTone receives the fractional
                // position.
                double sx=(x+.5)*pw/w-.5,sy=(y+.5)*ph/h-.5;int m=Math.Clamp((int)Math.Round(sy),0,ph-1)*pw+Math.Clamp((int)Math.Round(sx),0,pw-1);
                // Adjusted tone times the mask byte gives 8-bit gray, so a mask byte of 0 yields
                // black.
                gray[y*w+x]=(byte)Math.Round(255*PortraitPoints.PhotoTone(tones,pw,ph,sx,sy,s)*mask[m]/255);
                if(showMask.IsChecked==true && before.IsChecked!=true){
                    double nx=(x+.5)/w,ny=(y+.5)/h;
                    double ovalAmount=PortraitEnhancements.FaceWeight(nx,ny,s);
                    // Brush effect here is measured by applying the map to mid-gray 0.5; any
                    // change, up or down, is doubled into the 0..1 range.
                    double amount=Math.Abs(ToneBrushes.Apply(.5,nx,ny,s.ToneBrush)-.5)*2;
                    int i=(y*w+x)*4;
                    // Bytes are B, G, R, A: brushed pixels are orange and others cyan. Opacity up
                    // to 150 follows the larger of the oval weight and five times the brush
                    // amount, capped at 1, scaled by the photo mask.
                    mapBytes[i]=(byte)(amount>0?20:220);mapBytes[i+1]=(byte)(amount>0?140:220);
                    mapBytes[i+2]=(byte)(amount>0?255:0);mapBytes[i+3]=(byte)(150*Math.Max(ovalAmount,Math.Min(1,amount*5))*mask[m]/255);
                }
            }
            preview.Source=BitmapSource.Create(w,h,96,96,System.Windows.Media.PixelFormats.Gray8,null,gray,w);
            // The overlay bitmap is rebuilt on every call; with the overlay off its bytes stay
            // zero and it is also hidden.
            maskPreview.Source=BitmapSource.Create(w,h,96,96,System.Windows.Media.PixelFormats.Bgra32,null,mapBytes,w*4);
            maskPreview.Visibility=showMask.IsChecked==true&&before.IsChecked!=true?Visibility.Visible:Visibility.Collapsed;
            DrawSelection();
        }

        /// <summary>
        /// Stacks the mask overlay above the photo and moves the oval outline back above it, then
        /// wraps the canvas in a scroll viewer that rescales on resize and on zoom.
        /// </summary>
        void AddZoomView(Grid body)
        {
            maskPreview.Width=vw;maskPreview.Height=vh;canvas.Children.Add(maskPreview);
            canvas.Children.Remove(selection);canvas.Children.Add(selection);
            photoScroll=new ScrollViewer{Content=canvas,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Margin=new Thickness(0,0,20,0),HorizontalContentAlignment=System.Windows.HorizontalAlignment.Center,VerticalContentAlignment=System.Windows.VerticalAlignment.Center};
            body.Children.Add(photoScroll);
            photoScroll.SizeChanged+=(_,_)=>ScaleView();
            zoom.ValueChanged+=(_,_)=>{ScaleView();timer.Stop();timer.Start();};
        }

        /// <summary>
        /// Fits the canvas into the viewer minus a 20 px margin, then multiplies by zoom. A
        /// LayoutTransform lets the scroll viewer see the enlarged size and scroll it, while canvas
        /// coordinates stay in view pixels. Viewers of 20 px or less are skipped to avoid a zero or
        /// negative scale.
        /// </summary>
        void ScaleView()
        {
            if(photoScroll.ActualWidth<=20||photoScroll.ActualHeight<=20)return;
            double scale=Math.Min((photoScroll.ActualWidth-20)/vw,(photoScroll.ActualHeight-20)/vh);
            canvas.LayoutTransform=new ScaleTransform(scale*zoom.Value,scale*zoom.Value);
        }

        /// <summary>
        /// Builds the zoom, mask and softness controls, the oval summary text and nine handle
        /// shapes: eight square resize handles, then the round rotation handle. Handles are not
        /// hit-testable; BeginOval picks them by distance.
        /// </summary>
        void AddSelectionControls(Panel panel)
        {
            panel.Children.Add(new TextBlock{Text="VIEW & FACE SELECTION",FontWeight=FontWeights.SemiBold});
            var zoomText=new TextBlock{Text="Zoom 1x (fit) — scroll to pan",Margin=new Thickness(0,8,0,4)};
            panel.Children.Add(zoomText);panel.Children.Add(zoom);zoom.ValueChanged+=(_,_)=>zoomText.Text=$"Zoom {zoom.Value:0.##}x — scroll to pan";
            showMask.Checked+=(_,_)=>Refresh();showMask.Unchecked+=(_,_)=>Refresh();panel.Children.Add(showMask);
            panel.Children.Add(new TextBlock{Text="Cyan: enabled oval. Orange: brush edits. Mask is only a guide; it is never exported.",FontSize=11,TextWrapping=TextWrapping.Wrap,Foreground=Brushes.LightSteelBlue});
            AddSlider(panel,"Oval edge softness",.01,1,Result.FaceFeather,v=>Result.FaceFeather=v);
            selectionInfo=new TextBlock{FontSize=11,TextWrapping=TextWrapping.Wrap,Foreground=Brushes.LightSteelBlue,Margin=new Thickness(0,0,0,8)};panel.Children.Add(selectionInfo);
            canvas.Children.Add(rotationStem);
            var shapes=new[]{(Shape)new Rectangle(),new Rectangle(),new Rectangle(),new Rectangle(),new Rectangle(),new Rectangle(),new Rectangle(),new Rectangle(),new Ellipse()};
            foreach(var shape in shapes){shape.Width=shape.Height=10;shape.Fill=Brushes.Turquoise;shape.Stroke=Brushes.Black;shape.StrokeThickness=1;shape.IsHitTestVisible=false;handles.Add(shape);canvas.Children.Add(shape);}
        }

        /// <summary>
        /// Converts a point in the oval's rotated frame, in view pixels from its centre, into
        /// canvas coordinates; LocalPoint is the inverse.
        /// </summary>
        Point OvalPoint(double u,double v,ProjectSettings s)
        {
            double r=s.FaceRotation*Math.PI/180,c=Math.Cos(r),si=Math.Sin(r);
            return new Point(s.FaceX*vw+c*u-si*v,s.FaceY*vh+si*u+c*v);
        }
        Point LocalPoint(Point p,ProjectSettings s)
        {
            double r=s.FaceRotation*Math.PI/180,c=Math.Cos(r),si=Math.Sin(r);
            double dx=p.X-s.FaceX*vw,dy=p.Y-s.FaceY*vh;
            return new Point(c*dx+si*dy,-si*dx+c*dy);
        }
        Point HandlePoint(int i,ProjectSettings s)
        {
            // The rotation knob sits 28 px beyond the top edge, along the oval's rotated vertical
            // axis.
            if(i==8)return OvalPoint(0,-s.FaceHeight*vh/2-28,s);
            return OvalPoint(handleDirections[i].Item1*s.FaceWidth*vw/2,handleDirections[i].Item2*s.FaceHeight*vh/2,s);
        }
        /// <summary>
        /// Handles and the rotation stem show only for the oval tool outside comparison; the
        /// outline is hidden only while comparing.
        /// </summary>
        void DrawHandles()
        {
            if(handles.Count==0)return;
            var visible=tool.SelectedIndex==0&&before.IsChecked!=true?Visibility.Visible:Visibility.Collapsed;
            selection.Visibility=before.IsChecked==true?Visibility.Collapsed:Visibility.Visible;
            for(int i=0;i<handles.Count;i++){var p=HandlePoint(i,Result);Canvas.SetLeft(handles[i],p.X-5);Canvas.SetTop(handles[i],p.Y-5);handles[i].Visibility=visible;}
            Point top=OvalPoint(0,-Result.FaceHeight*vh/2,Result),stem=HandlePoint(8,Result);
            rotationStem.X1=top.X;rotationStem.Y1=top.Y;rotationStem.X2=stem.X;rotationStem.Y2=stem.Y;rotationStem.Visibility=visible;
            selectionInfo.Text=$"Oval: {Result.FaceWidth*100:0}% wide × {Result.FaceHeight*100:0}% high • rotation {Result.FaceRotation:0}°";
        }
        /// <summary>
        /// Snapshots Result and picks the action from the press point. Handles within 12 canvas px
        /// win, tested from the knob down so it takes overlaps. Otherwise a point inside the
        /// ellipse moves the oval, and any other point draws a new one.
        /// </summary>
        void BeginOval(Point p)
        {
            start=p;ovalBaseline=PortraitEnhancements.Clone(Result);ovalAction=-1;
            for(int i=8;i>=0;i--)if((p-HandlePoint(i,Result)).Length<=12){ovalAction=i;break;}
            if(ovalAction<0){var local=LocalPoint(p,Result);double rx=Result.FaceWidth*vw/2,ry=Result.FaceHeight*vh/2;if(local.X*local.X/(rx*rx)+local.Y*local.Y/(ry*ry)<=1)ovalAction=9;}
        }
        /// <summary>
        /// Each step is computed from the baseline and the press point, not the previous step, so
        /// drag errors do not accumulate.
        /// </summary>
        void DragOval(Point p)
        {
            if(ovalBaseline==null||start==null)return;
            var b=ovalBaseline;Result.FaceAspect=(double)vw/vh;
            if(ovalAction==-1){SetSelection(start.Value,p);return;}
            // Moving adds the pointer offset, as a view fraction, to the baseline centre and
            // clamps the centre to the view.
            if(ovalAction==9){Result.FaceX=Math.Clamp(b.FaceX+(p.X-start.Value.X)/vw,0,1);Result.FaceY=Math.Clamp(b.FaceY+(p.Y-start.Value.Y)/vh,0,1);}
            else if(ovalAction==8){double a0=Math.Atan2(start.Value.Y-b.FaceY*vh,start.Value.X-b.FaceX*vw),a1=Math.Atan2(p.Y-b.FaceY*vh,p.X-b.FaceX*vw),deg=b.FaceRotation+(a1-a0)*180/Math.PI;Result.FaceRotation=((deg+180)%360+360)%360-180;}
            else
            {
                // Resizing works in the baseline's rotated frame: the edge opposite the handle
                // stays put, and the new extent is the pointer's distance from it, clamped to
                // 2%..100% of the view. A right handle with half-width 50 and pointer at local x
                // 80 gives width 130 and centre 15, keeping the left edge at -50.
                var d=handleDirections[ovalAction];Point local=LocalPoint(p,b);double hx=b.FaceWidth*vw/2,hy=b.FaceHeight*vh/2;double cx=0,cy=0;
                if(d.Item1!=0){double opposite=-d.Item1*hx;double width=Math.Clamp(d.Item1*(local.X-opposite),.02*vw,vw);Result.FaceWidth=width/vw;cx=opposite+d.Item1*width/2;}
                if(d.Item2!=0){double opposite=-d.Item2*hy;double height=Math.Clamp(d.Item2*(local.Y-opposite),.02*vh,vh);Result.FaceHeight=height/vh;cy=opposite+d.Item2*height/2;}
                // The shifted local centre is turned back into canvas coordinates with the
                // baseline rotation and stored as view fractions.
                var center=OvalPoint(cx,cy,b);Result.FaceX=Math.Clamp(center.X/vw,0,1);Result.FaceY=Math.Clamp(center.Y/vh,0,1);
            }
            DrawSelection();timer.Stop();timer.Start();
        }

        /// <summary>
        /// Exercises drawing, moving, side and corner resizing, and rotation through the mouse
        /// entry points, then the mask overlay, zoom and comparison, and saves a capture. The
        /// expected 0.515 and 0.505 are the drawn centre 0.475 plus the 4% and 3% drag.
        /// </summary>
        internal void RefinementSmokeTest(string output, Action<bool,string> check)
        {
            var baselineSettings=PortraitEnhancements.Clone(Result);
            toolsTabs.SelectedIndex=0;tool.SelectedIndex=0;
            SetSelection(new Point(vw*.25,vh*.2),new Point(vw*.7,vh*.75));
            var inside=new Point(Result.FaceX*vw,Result.FaceY*vh);BeginOval(inside);DragOval(inside+new Vector(vw*.04,vh*.03));FinishBrush();
            check(Math.Abs(Result.FaceX-.515)<1e-9&&Math.Abs(Result.FaceY-.505)<1e-9,"Oval drag moves selection without redrawing");
            var width=Result.FaceWidth;var side=HandlePoint(3,Result);BeginOval(side);DragOval(side+new Vector(vw*.06,0));FinishBrush();
            check(Math.Abs(Result.FaceWidth-width-.06)<1e-9,"Oval side handle changes width independently");
            var height=Result.FaceHeight;var corner=HandlePoint(4,Result);BeginOval(corner);DragOval(corner+new Vector(vw*.03,vh*.04));FinishBrush();
            check(Result.FaceWidth>width+.06&&Result.FaceHeight>height,"Oval corner handle changes both dimensions");
            corner=HandlePoint(8,Result);
            double distance=(corner-new Point(Result.FaceX*vw,Result.FaceY*vh)).Length;
            // Dragging the knob from above the centre to the same distance on its right should
            // turn the oval by exactly 90 degrees.
            BeginOval(corner);DragOval(new Point(Result.FaceX*vw+distance,Result.FaceY*vh));FinishBrush();
            check(Math.Abs(Result.FaceRotation-90)<1e-8,"Rotation handle turns oval by 90 degrees");
            Result.FaceRotation=15;Result.FaceToneEnabled=true;sliders["Reduce skin whiteness"].Value=.35;sliders["Oval edge softness"].Value=.5;showMask.IsChecked=true;zoom.Value=1.5;
            Refresh();UpdateLayout();
            check(maskPreview.Visibility==Visibility.Visible&&((BitmapSource)preview.Source!).PixelWidth>vw,"Zoom renders additional photo pixels and displays adjustment mask");
            before.IsChecked=true;check(maskPreview.Visibility==Visibility.Collapsed&&selection.Visibility==Visibility.Collapsed,"Before comparison hides adjustment overlays");
            before.IsChecked=false;zoom.Value=1;Refresh();UpdateLayout();
            var image=new RenderTargetBitmap((int)ActualWidth,(int)ActualHeight,96,96,System.Windows.Media.PixelFormats.Pbgra32);image.Render(this);PortraitStudio.SavePng(System.IO.Path.Combine(output,"face-refinement-controls.png"),image);
            check(!baselineSettings.FaceSoftContrast||Result.FaceSoftContrast,"Face editor keeps detail-preserving contrast enabled");
        }
    }
}
