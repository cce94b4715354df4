/*
 * A code-built WPF dialog keeps committed frames in a PhotoHistory and shows a 1200-pixel
 * thumbnail of history.Current with the slider settings applied. Slider and checkbox changes go
 * through Changed, which restarts the timer; when it ticks, Refresh runs PhotoEditing.Apply on the
 * thumbnail only. Applying, upscaling, undo and redo all change history.Current and then call
 * CurrentChanged, which rebuilds the thumbnail so the preview follows the new frame. Accept first
 * commits any pending slider values, so Result always includes them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace TalmeLor;

/// <summary>
/// Dialog that edits a photo: one slider per PhotoAdjustments value, grayscale, 2× / 4× upscaling,
/// undo and redo. The frame passed in is never written; Result is the edited frame, set only by
/// "Use this photo".
/// </summary>
public sealed class PhotoEditorWindow : Window
{
    /// <summary>
    /// Holds every committed frame; Apply, Upscale and Accept all read its Current.
    /// </summary>
    readonly PhotoHistory history;
    /// <summary>
    /// The ranges match the ones PhotoEditing.Apply documents; exposure of ±2 stops means a gain
    /// between 0.25 and 4.
    /// </summary>
    readonly Slider exposure=new(){Minimum=-2,Maximum=2},contrast=new(){Minimum=-1,Maximum=1},shadows=new(){Minimum=-1,Maximum=1},highlights=new(){Minimum=-1,Maximum=1},
        saturation=new(){Minimum=-1,Maximum=1},warmth=new(){Minimum=-1,Maximum=1},sharpen=new(){Minimum=0,Maximum=1};
    readonly CheckBox grayscale=new(){Content="Grayscale",Foreground=Brushes.White,Margin=new Thickness(0,8,0,8)};
    readonly Image preview=new(){Stretch=Stretch.Uniform};
    readonly TextBlock size=new(){Foreground=Brushes.LightSteelBlue,Margin=new Thickness(0,0,0,8)},status=new(){Foreground=Brushes.LightSteelBlue,TextWrapping=TextWrapping.Wrap,VerticalAlignment=VerticalAlignment.Center};
    readonly Button undo,redo,commit,use;
    readonly DispatcherTimer timer=new(){Interval=TimeSpan.FromMilliseconds(100)};
    // The sliders preview on a reduced copy of the current frame; the full frame is edited only
    // when the adjustments are applied.
    PhotoFrame small;

    /// <summary>
    /// Stays null when the dialog is cancelled or closed.
    /// </summary>
    public PhotoFrame? Result{get;private set;}

    public PhotoEditorWindow(PhotoFrame frame)
    {
        // The preview source shrinks so its longer side is at most 1200; a 4000 × 3000 frame gives
        // 1200 × 900, and a smaller frame is only copied.
        history=new PhotoHistory(frame);small=PhotoEditing.Thumbnail(frame,1200);
        Title="Photo editor — Keepsakes3d";Width=1100;Height=780;MinWidth=800;MinHeight=560;
        WindowStartupLocation=WindowStartupLocation.CenterOwner;Background=new SolidColorBrush(Color.FromRgb(11,17,25));Foreground=Brushes.White;
        var body=new Grid{Margin=new Thickness(20)};Content=body;
        body.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});body.RowDefinitions.Add(new RowDefinition());body.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        body.Children.Add(new TextBlock{Text="Photo editor",FontSize=25,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,0,0,14)});
        var grid=new Grid();Grid.SetRow(grid,1);body.Children.Add(grid);
        grid.ColumnDefinitions.Add(new ColumnDefinition());grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(300)});
        grid.Children.Add(new Border{Background=Brushes.Black,Margin=new Thickness(0,0,16,0),Child=preview});
        var side=new StackPanel();var sideScroll=new ScrollViewer{Content=side,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};Grid.SetColumn(sideScroll,1);grid.Children.Add(sideScroll);
        side.Children.Add(size);
        side.Children.Add(new TextBlock{Text="ADJUSTMENTS",FontWeight=FontWeights.SemiBold});
        AddSlider(side,"Exposure (stops)",exposure);AddSlider(side,"Contrast",contrast);AddSlider(side,"Shadows",shadows);AddSlider(side,"Highlights",highlights);
        AddSlider(side,"Saturation",saturation);AddSlider(side,"Warmth",warmth);AddSlider(side,"Sharpen",sharpen);
        grayscale.Checked+=(_,_)=>Changed();grayscale.Unchecked+=(_,_)=>Changed();side.Children.Add(grayscale);
        commit=Button("Apply adjustments",CommitAdjustments);side.Children.Add(commit);
        side.Children.Add(new TextBlock{Text="UPSCALE",FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,14,0,6)});
        var scaleRow=new WrapPanel();side.Children.Add(scaleRow);scaleRow.Children.Add(Button("Upscale 2×",()=>Upscale(2)));scaleRow.Children.Add(Button("Upscale 4×",()=>Upscale(4)));
        var historyRow=new WrapPanel{Margin=new Thickness(0,14,0,0)};side.Children.Add(historyRow);
        undo=Button("Undo",Undo);redo=Button("Redo",Redo);historyRow.Children.Add(undo);historyRow.Children.Add(redo);
        side.Children.Add(new TextBlock{Text="Adjustments change the photo only; the cutout is kept. After using the photo, review the cutout and regenerate depth.",FontSize=11,TextWrapping=TextWrapping.Wrap,Foreground=Brushes.LightSteelBlue,Margin=new Thickness(0,10,0,0)});
        var actions=new DockPanel{Margin=new Thickness(0,16,0,0)};Grid.SetRow(actions,2);body.Children.Add(actions);
        var buttons=new StackPanel{Orientation=Orientation.Horizontal};DockPanel.SetDock(buttons,Dock.Right);actions.Children.Add(buttons);actions.Children.Add(status);
        var cancel=new Button{Content="Cancel",IsCancel=true,Padding=new Thickness(22,10,22,10),Margin=new Thickness(8,0,0,0)};buttons.Children.Add(cancel);
        use=new Button{Content="Use this photo",Padding=new Thickness(22,10,22,10),Margin=new Thickness(8,0,0,0),Background=Brushes.Turquoise,Foreground=Brushes.Black};use.Click+=(_,_)=>Accept();buttons.Children.Add(use);
        // Modifiers must be exactly Control, so Ctrl+Shift+Z does nothing; marking the tunnelling
        // preview event handled keeps the key from the focused control.
        PreviewKeyDown+=(_,e)=>{if(Keyboard.Modifiers!=ModifierKeys.Control||e.Key is not (Key.Z or Key.Y))return;if(e.Key==Key.Z)Undo();else Redo();e.Handled=true;};
        // Stopping on close keeps a queued tick from redrawing a closed window.
        timer.Tick+=(_,_)=>{timer.Stop();Refresh();};Closed+=(_,_)=>timer.Stop();
        status.Text="Move the sliders to preview, then Apply adjustments. Use this photo returns the edited photo to your project.";
        Refresh();
    }

    /// <summary>
    /// IsChecked is a nullable bool, so comparing with true turns null into false.
    /// </summary>
    PhotoAdjustments Adjustments()=>new(exposure.Value,contrast.Value,shadows.Value,highlights.Value,saturation.Value,warmth.Value,sharpen.Value,grayscale.IsChecked==true);
    // All-zero adjustments without grayscale are the record's defaults and change nothing.
    bool Pending=>Adjustments()!=new PhotoAdjustments();

    void CommitAdjustments()
    {
        if(!Pending)return;
        // Apply runs on the full frame, not the thumbnail. The sliders are reset afterwards so the
        // preview does not apply the same values twice.
        history.Commit(PhotoEditing.Apply(history.Current,Adjustments()));Neutral();CurrentChanged();
    }

    void Upscale(int factor)
    {
        // The size is checked first, so a refused upscale leaves the pending adjustments alone.
        try{PhotoUpscaling.Size(history.Current.Width,history.Current.Height,factor);}
        catch(ArgumentException e){status.Text=e.Message;return;}
        // Pending values are committed first, so the upscale works on the adjusted frame and adds
        // a separate history entry; one undo removes only the upscale.
        CommitAdjustments();history.Commit(PhotoUpscaling.Upscale(history.Current,factor));CurrentChanged();
    }

    /// <summary>
    /// Undo first drops slider changes that were not applied yet, then steps back through the
    /// history. Redo drops them too.
    /// </summary>
    void Undo(){if(Pending){Neutral();Refresh();}else{history.Undo();CurrentChanged();}}
    /// <summary>
    /// Pending slider changes are dropped even when there is nothing to redo; history.Redo then
    /// returns false and the thumbnail is still rebuilt.
    /// </summary>
    void Redo(){Neutral();history.Redo();CurrentChanged();}

    /// <summary>
    /// Pending slider changes are applied before the frame is returned.
    /// </summary>
    void Accept(){CommitAdjustments();Result=history.Current;DialogResult=true;}

    /// <summary>
    /// Each reset raises ValueChanged and restarts the timer; callers follow with a Refresh, which
    /// stops it again.
    /// </summary>
    void Neutral(){foreach(var s in new[]{exposure,contrast,shadows,highlights,saturation,warmth,sharpen})s.Value=0;grayscale.IsChecked=false;}

    /// <summary>
    /// The thumbnail must be rebuilt whenever history.Current changes, or the preview would show
    /// the old frame.
    /// </summary>
    void CurrentChanged(){small=PhotoEditing.Thumbnail(history.Current,1200);Refresh();}

    // Restarting the timer debounces slider drags, so only the last value within 100 ms redraws.
    void Changed(){UpdateButtons();timer.Stop();timer.Start();}

    void Refresh()
    {
        // Stopping here cancels a tick that is still queued, so a direct refresh is not followed
        // by a second one.
        timer.Stop();
        // Only the thumbnail is adjusted here; with neutral values the pixels come back unchanged.
        var shown=PhotoEditing.Apply(small,Adjustments());
        // Bgra32 matches the frame's B, G, R, A byte order, and each row is width × 4 bytes;
        // freezing makes the bitmap read-only.
        var image=BitmapSource.Create(shown.Width,shown.Height,96,96,PixelFormats.Bgra32,null,shown.Pixels,shown.Width*4);image.Freeze();preview.Source=image;
        // Shows the size of the full frame, not of the preview, so the effect of an upscale is
        // visible.
        size.Text=$"{history.Current.Width} × {history.Current.Height} px";
        UpdateButtons();
    }

    /// <summary>
    /// Undo and Use stay enabled while only slider changes are pending, because Undo drops them and
    /// Accept commits them.
    /// </summary>
    void UpdateButtons(){bool pending=Pending;undo.IsEnabled=pending||history.CanUndo;redo.IsEnabled=history.CanRedo;commit.IsEnabled=pending;use.IsEnabled=pending||history.CanUndo;}

    static Button Button(string name,Action click)
    {
        // Click is wired to the given action, so callers get a button they can place and enable or
        // disable.
        var b=new Button{Content=name,Padding=new Thickness(8,5,8,5),Margin=new Thickness(0,0,5,5)};b.Click+=(_,_)=>click();return b;
    }

    void AddSlider(Panel panel,string label,Slider slider)
    {
        // Snapping to 0.01 ticks rounds slider values to hundredths, matching the two decimals in
        // the label.
        var text=new TextBlock{Margin=new Thickness(0,8,0,4)};slider.TickFrequency=.01;slider.IsSnapToTickEnabled=true;
        void Show()=>text.Text=$"{label}   {slider.Value:0.00}";
        // Show runs once at once, so the label carries a value before the slider first moves.
        Show();slider.ValueChanged+=(_,_)=>{Show();Changed();};
        panel.Children.Add(text);panel.Children.Add(slider);
    }
}
