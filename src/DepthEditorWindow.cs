using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace TalmeLor;

/// <summary>
/// Dialog that paints raise, lower and smooth corrections into a DepthBrushSession over a copy of
/// the model. The model and settings passed in are never written; Result holds the edits only
/// after Apply.
/// </summary>
public sealed class DepthEditorWindow : Window
{
    const int CloudWidth=560,CloudHeight=640;
    readonly DepthMeshResult model;readonly ProjectSettings previewSettings;readonly int vw,vh;
    readonly Canvas canvas;readonly Image depthImage,photoImage,cloudImage=new(){Stretch=Stretch.Uniform};
    readonly Ellipse cursor=new(){Stroke=Brushes.White,StrokeThickness=1,IsHitTestVisible=false,Visibility=Visibility.Collapsed};
    readonly ComboBox brush=new(){ItemsSource=new[]{"Raise","Lower","Smooth"},SelectedIndex=0,Foreground=Brushes.Black,Margin=new Thickness(0,4,0,8)};
    readonly Slider radius=new(){Minimum=2,Maximum=80,Value=15},strength=new(){Minimum=.05,Maximum=1,Value=.5},overlay=new(){Minimum=0,Maximum=1,Value=0};
    readonly Button undo,redo;
    readonly TextBlock status=new(){Foreground=Brushes.LightSteelBlue,TextWrapping=TextWrapping.Wrap,VerticalAlignment=VerticalAlignment.Center};
    readonly DispatcherTimer cloudTimer=new(){Interval=TimeSpan.FromMilliseconds(150)};
    double yaw=28,pitch=12;bool painting;Point last;
    // The last built cloud, kept so that changing the view angle only re-renders it.
    CloudPoint[] points=[];CloudPoint center;double viewWidth=1;int textPoints;byte[]? cloudPixels;

    public DepthBrushSession Session{get;}
    public float[]? Result{get;private set;}

    public DepthEditorWindow(DepthMeshResult model,ProjectSettings settings,BitmapSource photo)
    {
        // The settings are cloned; the preview shows only the portrait points, so text layout
        // cannot hide the edits.
        this.model=model;previewSettings=PortraitEnhancements.Clone(settings);previewSettings.Layout=LayoutMode.Portrait;
        Session=new DepthBrushSession(model,model.BrushEdits);
        // The depth view fits 520×640 and keeps the model's aspect.
        double scale=Math.Min(520.0/model.Width,640.0/model.Height);vw=Math.Max(1,(int)(model.Width*scale));vh=Math.Max(1,(int)(model.Height*scale));
        Title="Edit depth • brushes — Keepsakes3d";Width=1180;Height=780;MinWidth=900;MinHeight=600;
        WindowStartupLocation=WindowStartupLocation.CenterOwner;Background=new SolidColorBrush(Color.FromRgb(11,17,25));Foreground=Brushes.White;
        var body=new Grid{Margin=new Thickness(20)};Content=body;
        body.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});body.RowDefinitions.Add(new RowDefinition());body.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        body.Children.Add(new TextBlock{Text="Edit depth • brushes",FontSize=25,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,0,0,14)});
        var grid=new Grid();Grid.SetRow(grid,1);body.Children.Add(grid);
        grid.ColumnDefinitions.Add(new ColumnDefinition());grid.ColumnDefinitions.Add(new ColumnDefinition());grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(280)});

        canvas=new Canvas{Width=vw,Height=vh,Background=Brushes.Black,ClipToBounds=true,Cursor=Cursors.Cross};
        depthImage=new Image{Width=vw,Height=vh,Stretch=Stretch.Fill,IsHitTestVisible=false};
        photoImage=new Image{Width=vw,Height=vh,Stretch=Stretch.Fill,IsHitTestVisible=false,Source=photo,Opacity=0};
        canvas.Children.Add(depthImage);canvas.Children.Add(photoImage);canvas.Children.Add(cursor);
        var left=new DockPanel{Margin=new Thickness(0,0,12,0)};grid.Children.Add(left);
        var depthLabel=Label("DEPTH • paint here");DockPanel.SetDock(depthLabel,Dock.Top);left.Children.Add(depthLabel);
        left.Children.Add(new Viewbox{Child=canvas,Stretch=Stretch.Uniform});

        var middle=new DockPanel{Margin=new Thickness(0,0,12,0)};Grid.SetColumn(middle,1);grid.Children.Add(middle);
        var views=new StackPanel{Orientation=Orientation.Horizontal};DockPanel.SetDock(views,Dock.Top);middle.Children.Add(views);
        views.Children.Add(Label("CORRECTED POINT CLOUD  "));
        foreach(var (name,viewYaw,viewPitch) in new[]{("Front",0.0,0.0),("Side",90.0,0.0),("3/4",28.0,12.0)})
            views.Children.Add(Button(name,()=>{yaw=viewYaw;pitch=viewPitch;RenderCloud();}));
        middle.Children.Add(new Border{Background=Brushes.Black,Child=cloudImage});

        var side=new StackPanel();var sideScroll=new ScrollViewer{Content=side,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};Grid.SetColumn(sideScroll,2);grid.Children.Add(sideScroll);
        side.Children.Add(Label("BRUSH"));side.Children.Add(brush);
        AddSlider(side,"Radius (depth pixels)",radius,"0");AddSlider(side,"Strength",strength,"0.00");AddSlider(side,"Photo overlay",overlay,"0.00");
        overlay.ValueChanged+=(_,_)=>photoImage.Opacity=overlay.Value;
        var row=new WrapPanel{Margin=new Thickness(0,10,0,12)};side.Children.Add(row);
        undo=Button("Undo",()=>{Session.Undo();EditsChanged();});redo=Button("Redo",()=>{Session.Redo();EditsChanged();});
        row.Children.Add(undo);row.Children.Add(redo);row.Children.Add(Button("Reset",()=>{Session.Reset();EditsChanged();}));
        side.Children.Add(new TextBlock{Text="Applies to preview and exports; regenerating AI depth replaces these edits.",FontSize=11,TextWrapping=TextWrapping.Wrap,Foreground=Brushes.LightSteelBlue,Margin=new Thickness(0,0,0,8)});
        // SceneBuilder flattens the model in flat-photo mode, so the edits have no effect there.
        if(settings.FlatPhoto)side.Children.Add(new TextBlock{Text="Flat-photo mode ignores depth edits.",FontSize=11,TextWrapping=TextWrapping.Wrap,Foreground=Brushes.Orange});

        var actions=new DockPanel{Margin=new Thickness(0,16,0,0)};Grid.SetRow(actions,2);body.Children.Add(actions);
        var buttons=new StackPanel{Orientation=Orientation.Horizontal};DockPanel.SetDock(buttons,Dock.Right);actions.Children.Add(buttons);actions.Children.Add(status);
        var cancel=new Button{Content="Cancel",Padding=new Thickness(22,10,22,10),Margin=new Thickness(8,0,0,0)};cancel.Click+=(_,_)=>Close();buttons.Children.Add(cancel);
        var ok=new Button{Content="Apply depth edits",IsDefault=true,Padding=new Thickness(22,10,22,10),Margin=new Thickness(8,0,0,0),Background=Brushes.Turquoise,Foreground=Brushes.Black};ok.Click+=(_,_)=>Apply();buttons.Children.Add(ok);

        canvas.MouseLeftButtonDown+=(_,e)=>{canvas.CaptureMouse();painting=true;Session.BeginStroke();last=ToGrid(e.GetPosition(canvas));Stamp(last);RedrawDepth();e.Handled=true;};
        canvas.MouseMove+=(_,e)=>PointerMove(e.GetPosition(canvas));
        canvas.MouseLeftButtonUp+=(_,_)=>{canvas.ReleaseMouseCapture();FinishStroke();};
        canvas.LostMouseCapture+=(_,_)=>FinishStroke();
        canvas.MouseLeave+=(_,_)=>cursor.Visibility=Visibility.Collapsed;
        // Ctrl+Z and Ctrl+Y work only when Control is the sole modifier, as in FaceToneWindow.
        PreviewKeyDown+=(_,e)=>
        {
            if(e.Key==Key.Escape){Close();e.Handled=true;return;}
            if(Keyboard.Modifiers!=ModifierKeys.Control||e.Key is not (Key.Z or Key.Y))return;
            if(e.Key==Key.Z)Session.Undo();else Session.Redo();
            EditsChanged();e.Handled=true;
        };
        cloudTimer.Tick+=(_,_)=>{cloudTimer.Stop();RefreshCloud();};Closed+=(_,_)=>cloudTimer.Stop();
        RefreshAll();
    }

    /// <summary>
    /// Redraws the depth view and rebuilds the corrected cloud right away (no background work), so
    /// callers can check the window after one render pass.
    /// </summary>
    public void RefreshAll(){cloudTimer.Stop();RedrawDepth();RefreshCloud();UpdateButtons();}

    public bool HasVisibleCloud()=>points.Length>textPoints&&cloudPixels!=null&&Enumerable.Range(0,cloudPixels.Length/4).Any(i=>cloudPixels[i*4+3]>0);

    public void SaveScreenshot(string path)
    {
        UpdateLayout();
        var image=new RenderTargetBitmap(Math.Max(1,(int)ActualWidth),Math.Max(1,(int)ActualHeight),96,96,PixelFormats.Pbgra32);image.Render(this);
        PortraitStudio.SavePng(path,image);
    }

    /// <summary>
    /// The edits are returned even when all are zero, so clearing earlier edits can be applied.
    /// </summary>
    void Apply()
    {
        Session.EndStroke();Result=(float[])Session.Edits.Clone();
        DialogResult=true;
    }

    Point ToGrid(Point p)=>new(p.X*model.Width/canvas.ActualWidth,p.Y*model.Height/canvas.ActualHeight);
    void Stamp(Point g)=>Session.Stamp(g.X,g.Y,radius.Value,strength.Value,(DepthBrush)brush.SelectedIndex);

    void PointerMove(Point p)
    {
        double d=2*radius.Value*canvas.ActualWidth/model.Width;cursor.Width=cursor.Height=d;
        Canvas.SetLeft(cursor,p.X-d/2);Canvas.SetTop(cursor,p.Y-d/2);cursor.Visibility=Visibility.Visible;
        if(!painting)return;
        // Stamps are spaced at most a quarter of the radius apart along the drag, so fast moves
        // leave no gaps.
        var g=ToGrid(p);int n=Math.Max(1,(int)Math.Ceiling((g-last).Length/(radius.Value/4)));
        for(int i=1;i<=n;i++)Stamp(last+(g-last)*(i/(double)n));
        last=g;RedrawDepth();ScheduleCloud();
    }

    void FinishStroke(){if(!painting)return;painting=false;Session.EndStroke();UpdateButtons();ScheduleCloud();}
    void EditsChanged(){painting=false;RedrawDepth();UpdateButtons();ScheduleCloud();}
    // Restarting the timer debounces the cloud rebuild to one run 150 ms after the last change.
    void ScheduleCloud(){cloudTimer.Stop();cloudTimer.Start();}
    void UpdateButtons(){undo.IsEnabled=Session.CanUndo;redo.IsEnabled=Session.CanRedo;}

    void RedrawDepth(){var preview=Session.Preview();depthImage.Source=Bitmap(preview.PreviewBgra,preview.Width,preview.Height);}

    /// <summary>
    /// Builds the corrected scene the way exports do, so the edits are applied after fine tuning,
    /// ridges and detail. Build errors (an empty cutout, the safe margin) go to the status line.
    /// </summary>
    void RefreshCloud()
    {
        try
        {
            var scene=SceneBuilder.Build(DepthEditing.Copy(model,(float[])Session.Edits.Clone()),previewSettings);
            points=scene.Points.Select(p=>new CloudPoint(p.X,p.Y,p.Z)).ToArray();textPoints=scene.TextPointCount;
            center=new CloudPoint(scene.PortraitCenter.X,scene.PortraitCenter.Y,scene.PortraitCenter.Z);viewWidth=Math.Max(scene.PortraitWidth,scene.PortraitHeight)+6;
            status.Text=$"{points.Length-textPoints:N0} portrait points in the corrected preview.";
        }
        catch(Exception e){points=[];textPoints=0;status.Text=e.Message;}
        RenderCloud();
    }

    void RenderCloud()
    {
        if(points.Length==0){cloudPixels=null;cloudImage.Source=null;return;}
        cloudPixels=CloudRaster.Render(points,CloudWidth,CloudHeight,viewWidth,yaw,pitch,PortraitPoints.Spacing(previewSettings),1.4,center,textPoints,false);
        cloudImage.Source=Bitmap(cloudPixels,CloudWidth,CloudHeight);
    }

    static BitmapSource Bitmap(byte[] bgra,int width,int height)
    {
        var image=BitmapSource.Create(width,height,96,96,PixelFormats.Bgra32,null,bgra,width*4);image.Freeze();return image;
    }

    static TextBlock Label(string text)=>new(){Text=text,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,0,0,8),VerticalAlignment=VerticalAlignment.Center};

    static Button Button(string name,Action click)
    {
        var b=new Button{Content=name,Padding=new Thickness(8,5,8,5),Margin=new Thickness(0,0,5,5)};b.Click+=(_,_)=>click();return b;
    }

    static void AddSlider(Panel panel,string label,Slider slider,string format)
    {
        var text=new TextBlock{Margin=new Thickness(0,8,0,4)};
        void Show()=>text.Text=$"{label}   {slider.Value.ToString(format)}";
        Show();slider.ValueChanged+=(_,_)=>Show();slider.Margin=new Thickness(0,0,0,8);
        panel.Children.Add(text);panel.Children.Add(slider);
    }
}
