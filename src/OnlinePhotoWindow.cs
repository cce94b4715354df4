/*
 * A WPF dialog lets the user edit the loaded cutout or generate a new image through an injected
 * image-creation delegate, with a separate key-check delegate, and holds the returned PNG for
 * review before handing it back. The constructor builds the whole layout in code and wires the
 * handlers. CheckConnectionAsync and SendAsync share the `running` cancellation source as a lock,
 * so only one online operation runs at a time; each locks the settings and Send while it runs and
 * restores them in its finally block. Returned bytes pass through Decode into a candidate frame,
 * which Accept copies into Result. Closing sets `closed`, cancels, and clears the key, so late
 * completions change nothing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TalmeLor;

// Optional BYOK image workflow. Source photos are sent only to OpenAI and only when the user clicks Send.
internal sealed class OnlinePhotoWindow:Window
{
    /// <summary>
    /// Set only by Accept, from a copy of the candidate; it stays null when the window closes
    /// without applying.
    /// </summary>
    public PhotoFrame? Result{get;private set;}
    /// <summary>
    /// Taken through Copy at construction. Null makes edit mode unavailable, and the mode box is
    /// then forced to generation.
    /// </summary>
    readonly PhotoFrame? original;
    /// <summary>
    /// Receives the request, the key and a token, and returns PNG bytes. The constructor falls back
    /// to the client's method when none is injected.
    /// </summary>
    readonly Func<OnlinePhotoRequest,string,CancellationToken,Task<byte[]>> create;
    /// <summary>
    /// On success, the returned string is shown as the status text exactly as given.
    /// </summary>
    readonly Func<string,CancellationToken,Task<string>> checkConnection;
    /// <summary>
    /// Index 0 means edit and 1 means generate. SendAsync, UpdateDisclosure and the preset handler
    /// all branch on these two indexes.
    /// </summary>
    readonly ComboBox mode=new(){ItemsSource=new[]{"Edit current photo","Generate a new image"}};
    /// <summary>
    /// The selected strings go straight into the request. Setting SelectedIndex up front keeps the
    /// casts in SendAsync from reading null.
    /// </summary>
    readonly ComboBox size=new(){ItemsSource=new[]{"auto","1024x1024","1024x1536","1536x1024"},SelectedIndex=0};
    readonly ComboBox quality=new(){ItemsSource=new[]{"medium","high","max"},SelectedIndex=1};
    readonly CheckBox transparent=new(){Content="Transparent background",IsChecked=true,Margin=new Thickness(0,8,0,8)};
    /// <summary>
    /// The key lives only in this control. The Closed handler clears it.
    /// </summary>
    readonly PasswordBox key=new(){Padding=new Thickness(7),MaxLength=2048};
    readonly TextBox prompt=new(){AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,MinHeight=135,MaxHeight=210,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,MaxLength=32000,Padding=new Thickness(8)};
    readonly TextBlock disclosure=Text("",12),status=Text("Check your API connection without sending a photo, or review your prompt and choose Send to OpenAI (paid). Nothing is sent automatically.",13),resultLabel=Text("RESULT • no image yet",12);
    readonly Image after=new(){Stretch=Stretch.Uniform,Margin=new Thickness(12)};
    readonly Button send,cancelRequest,apply,save,connection;
    readonly StackPanel settings=new();
    /// <summary>
    /// Non-null while a check or a request is in flight. Both async methods return early when it is
    /// set, Accept refuses to apply, and the cancel button cancels it.
    /// </summary>
    CancellationTokenSource? running;
    /// <summary>
    /// `closed` is set by the Closed handler, and every UI update after an await checks it.
    /// `checkedKey` becomes true only after a successful check.
    /// </summary>
    bool closed,checkedKey;
    /// <summary>
    /// The decoded result and the exact bytes received. Apply and Save are enabled only while these
    /// are held.
    /// </summary>
    PhotoFrame? candidate;
    byte[]? candidatePng;

    /// <summary>
    /// Null delegates default to an OnlinePhotoClient instance, so the smoke test can inject local
    /// ones.
    /// </summary>
    internal OnlinePhotoWindow(PhotoFrame? source,Func<OnlinePhotoRequest,string,CancellationToken,Task<byte[]>>? create=null,Func<string,CancellationToken,Task<string>>? checkConnection=null)
    {
        original=source?.Copy();
        var client=new OnlinePhotoClient(null);
        this.create=create??client.CreateAsync;
        this.checkConnection=checkConnection??client.CheckConnectionAsync;
        // The size is clamped to the work area minus 32. For example, a 736-pixel-high work area
        // gives Height min(850, 704) = 704, still above MinHeight 560.
        Title="Landalor — AI Photo Studio (optional online)";Width=Math.Min(1240,SystemParameters.WorkArea.Width-32);Height=Math.Min(850,SystemParameters.WorkArea.Height-32);MinWidth=850;MinHeight=560;WindowStartupLocation=WindowStartupLocation.CenterOwner;
        Background=new SolidColorBrush(Color.FromRgb(243,246,250));Foreground=Brushes.MidnightBlue;FontFamily=new FontFamily("Segoe UI");FontSize=13;
        // The root DockPanel docks its header top, bottom and left, and the last child added (the
        // compare grid) fills what is left, so the order of adding matters.
        var root=new DockPanel{Margin=new Thickness(18)};Content=root;
        var header=new StackPanel{Margin=new Thickness(0,0,0,14)};DockPanel.SetDock(header,Dock.Top);root.Children.Add(header);
        header.Children.Add(Text("AI PHOTO STUDIO",23,true));header.Children.Add(Text("Optional online editing & generation • OpenAI • Beta",13));
        var bottom=new StackPanel{Margin=new Thickness(0,12,0,0)};DockPanel.SetDock(bottom,Dock.Bottom);root.Children.Add(bottom);bottom.Children.Add(status);
        var footer=new DockPanel{Margin=new Thickness(0,10,0,0)};bottom.Children.Add(footer);
        var actions=new StackPanel{Orientation=Orientation.Horizontal};DockPanel.SetDock(actions,Dock.Right);footer.Children.Add(actions);
        // Save and Apply start disabled and are enabled only once a decoded result exists.
        save=Button("Save result PNG…",SaveResult);save.IsEnabled=false;actions.Children.Add(save);
        actions.Children.Add(Button("Close",Close));
        apply=Button("Use this photo",Accept);apply.IsEnabled=false;apply.Background=Brushes.Teal;apply.Foreground=Brushes.White;actions.Children.Add(apply);
        footer.Children.Add(Text("Review facial likeness and fine details before applying.\nAI can change features. After applying, review the cutout and regenerate depth.",12));
        var left=new DockPanel{Width=335,Margin=new Thickness(0,0,16,0)};DockPanel.SetDock(left,Dock.Left);root.Children.Add(left);
        // Docking the controls at the bottom of the left column keeps Send and Cancel visible
        // while the settings above them scroll.
        var controls=new StackPanel{Margin=new Thickness(0,8,0,0)};DockPanel.SetDock(controls,Dock.Bottom);left.Children.Add(controls);
        var scroll=new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,Content=settings};
        left.Children.Add(scroll);
        // Without a source, choosing edit bounces the box back to generate. That nested change
        // re-enters this handler with index 1, which then refreshes the disclosure.
        Label("TASK",mode);mode.SelectedIndex=source==null?1:0;mode.SelectionChanged+=(_,_)=>{if(original==null&&mode.SelectedIndex==0)mode.SelectedIndex=1;UpdateDisclosure();};
        Label("YOUR OPENAI API KEY",key);settings.Children.Add(Text("Use your own OpenAI API key. OpenAI bills your account directly for image requests; Landalor adds no AI subscription or usage charge. API billing is separate from ChatGPT.",12));
        settings.Children.Add(Text("Your key stays in this window, is never saved in a project, and is cleared on close.",12));
        // The helper takes a synchronous Action, so it gets an empty one. The real work is
        // attached as an async Click handler so the returned task is awaited.
        connection=Button("Check connection (no image)",() => {});connection.Click+=async(_,_)=>await CheckConnectionAsync();settings.Children.Add(connection);
        settings.Children.Add(Text("This checks model lookup only. It sends no photo or prompt, generates no image, and cannot confirm image permissions or available API credits.",11));
        // Only a previously successful check is invalidated, and only while the window is open and
        // idle. Typing during a check does not overwrite its status.
        key.PasswordChanged+=(_,_)=>{if(checkedKey&&!closed&&running==null){checkedKey=false;status.Text="API key changed. Check the connection again before relying on the previous result.";}};
        // Each button hands a fixed address to OpenLink. Nothing here sends the key or a photo.
        var links=new WrapPanel();links.Children.Add(Button("API keys",()=>OpenLink("https://platform.openai.com/api-keys")));
        links.Children.Add(Button("API billing",()=>OpenLink("https://platform.openai.com/settings/organization/billing/overview")));
        links.Children.Add(Button("Pricing",()=>OpenLink("https://developers.openai.com/api/docs/pricing")));
        links.Children.Add(Button("Verification",()=>OpenLink("https://platform.openai.com/settings/organization/general")));settings.Children.Add(links);
        Label("PROMPT",prompt);var presets=new ComboBox{ItemsSource=new[]{"Choose a starting prompt…","Portrait for grayscale engraving","Even portrait lighting","Gentle photo restoration","New grayscale test bust"},SelectedIndex=0,Margin=new Thickness(0,6,0,8)};
        // Index 0 is a placeholder and is ignored. Preset 4 is a generation prompt, so it switches
        // to generate mode; the others switch to edit only when a source exists. The initial
        // prompt uses 4 without a source and 1 otherwise.
        presets.SelectionChanged+=(_,_)=>{if(presets.SelectedIndex>0){prompt.Text=Preset(presets.SelectedIndex);if(presets.SelectedIndex==4)mode.SelectedIndex=1;else if(original!=null)mode.SelectedIndex=0;}};settings.Children.Add(presets);prompt.Text=Preset(source==null?4:1);
        Label("OUTPUT SIZE",size);Label("QUALITY",quality);settings.Children.Add(Text("Model: "+OnlinePhotoClient.Model+"\nHigher quality and larger output can cost more and take longer. One image per request.",12));
        settings.Children.Add(transparent);
        controls.Children.Add(disclosure);
        send=Button("Send to OpenAI (paid)",()=>{});
        send.Background=Brushes.MidnightBlue;send.Foreground=Brushes.White;send.Margin=new Thickness(0,6,0,4);
        send.Click+=async(_,_)=>await SendAsync();controls.Children.Add(send);
        // Cancel sits in `controls`, not `settings`, so it stays clickable while the settings
        // panel is disabled during a request.
        cancelRequest=Button("Cancel request",()=>running?.Cancel());cancelRequest.IsEnabled=false;controls.Children.Add(cancelRequest);
        controls.Children.Add(Text("Cancel stops waiting; a sent request may still be billed. Offline tools work without this service.",11));
        var compare=new Grid();compare.ColumnDefinitions.Add(new ColumnDefinition());compare.ColumnDefinitions.Add(new ColumnDefinition());root.Children.Add(compare);
        // The source preview is built once, through the same Bitmap conversion used for uploads,
        // so it shows the masked cutout.
        var before=new Image{Stretch=Stretch.Uniform,Margin=new Thickness(12),Source=source==null?null:Bitmap(source)};
        compare.Children.Add(ImagePanel(Text(source==null?"SOURCE • none (generation available)":"SOURCE • current cutout",12),before));
        var panel=ImagePanel(resultLabel,after);Grid.SetColumn(panel,1);compare.Children.Add(panel);
        // `closed` is set before cancelling, so the awaiting method's catch and finally skip their
        // UI updates. The key is then wiped.
        UpdateDisclosure();Closed+=(_,_)=>{closed=true;running?.Cancel();key.Clear();};
    }
    static TextBlock Text(string value,double size,bool bold=false)=>new(){Text=value,FontSize=size,FontWeight=bold?FontWeights.SemiBold:FontWeights.Normal,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,4,0,5)};
    static Button Button(string text,Action action)
    {
        var b=new Button{Content=text,Padding=new Thickness(10,7,10,7),Margin=new Thickness(3),Background=Brushes.White,Foreground=Brushes.MidnightBlue,BorderBrush=Brushes.SlateGray};
        b.Click+=(_,_)=>action();return b;
    }
    /// <summary>
    /// Appends a caption and then the control to the settings panel, so the call order sets the
    /// visual order.
    /// </summary>
    void Label(string name,FrameworkElement control){settings.Children.Add(Text(name,11,true));control.Margin=new Thickness(0,0,0,8);settings.Children.Add(control);}
    static UIElement ImagePanel(TextBlock label,Image image)
    {
        var p=new DockPanel{Margin=new Thickness(4)};DockPanel.SetDock(label,Dock.Top);p.Children.Add(label);
        p.Children.Add(new Border{Background=new SolidColorBrush(Color.FromRgb(30,39,49)),CornerRadius=new CornerRadius(6),Child=image});
        return p;
    }
    /// <summary>
    /// Shell execution hands the address to the default handler. Any failure falls back to showing
    /// the address in a message box.
    /// </summary>
    static void OpenLink(string url)
    {
        try{Process.Start(new ProcessStartInfo(url){UseShellExecute=true});}
        catch{MessageBox.Show("Open this address in your browser:\n"+url,"AI Photo Studio");}
    }
    /// <summary>
    /// The text depends only on the mode index, so it must be refreshed whenever the mode changes.
    /// </summary>
    void UpdateDisclosure()=>disclosure.Text=mode.SelectedIndex==0
        ?"Sending uploads the current cutout and your prompt to OpenAI for editing. Review its data policy before sending private photos."
        :"Sending uploads your prompt to OpenAI to generate a new image. Your current photo is not included.";
    /// <summary>
    /// Index 1 and any index not listed fall to the default engraving prompt.
    /// </summary>
    static string Preset(int index)=>index switch
    {
        2=>"Edit this portrait with soft, even studio lighting. Preserve the person's identity, facial proportions, expression, age, hair and clothing. Recover gentle highlight and shadow separation without smoothing away natural skin texture. Keep clear eyes, nose and lips. Avoid harsh halos, flattened white skin, exaggerated pores or added features.",
        3=>"Gently restore this photograph. Preserve the person's identity, age, facial proportions and expression. Reduce compression artifacts and noise without inventing facial detail or changing clothing and hair. Keep natural skin texture and balanced highlights. Avoid oversharpening and waxy skin.",
        4=>"Create a realistic, detailed grayscale studio portrait of a fictional adult woman, head and shoulders, facing forward. Soft directional light with clear tonal separation in eyes, nose, cheeks and lips. Natural skin texture, detailed hair, simple clothing. No text, no jewelry, no props, no background. Keep the entire hair and shoulders inside the image with a small margin. Avoid blown highlights, harsh halos and exaggerated pores. This will be used to test grayscale crystal engraving.",
        _=>"Prepare this portrait as a realistic grayscale head-and-shoulders image for a crystal engraving test. Preserve the person's identity, facial proportions, age, expression, hair and clothing. Use soft studio lighting and clear tonal separation in the eyes, nose, mouth and cheeks. Retain natural detail without exaggerated pores, harsh sharpening or flat white skin. Remove the background, chair and unrelated objects. Do not add text or decorative elements. Keep the subject fully within the image."
    };
    /// <summary>
    /// Checks the key with the connection delegate only; the image delegate is never called here.
    /// </summary>
    async Task CheckConnectionAsync()
    {
        // Returns at once while another operation runs, or when the key is blank.
        if(running!=null)return;if(string.IsNullOrWhiteSpace(key.Password)){status.Text="Enter your OpenAI API key in this window. Do not paste it into a chat.";return;}
        // `checkedKey` is cleared before the call, so any failure or cancellation leaves it false.
        // Apply and Save are locked for the duration.
        running=new();cancelRequest.IsEnabled=true;send.IsEnabled=false;settings.IsEnabled=false;apply.IsEnabled=false;save.IsEnabled=false;checkedKey=false;
        status.Text="Checking the OpenAI connection… No photo or prompt is being sent and no image will be generated.";
        // Cancellation and timeout get fixed messages. Only InvalidOperationException,
        // ArgumentException and InvalidDataException show their own message; any other exception
        // shows generic text.
        try
        {
            var result=await checkConnection(key.Password,running.Token);
            // A result arriving after a close or a cancel is dropped and does not mark the key as
            // checked.
            if(!closed&&!running.IsCancellationRequested){status.Text=result;checkedKey=true;}
        }
        catch(OperationCanceledException)
        {if(!closed)status.Text="Connection check canceled. No image request was sent.";}
        catch(TimeoutException)
        {if(!closed)status.Text="Connection check timed out. No image request was sent and no automatic retry was made.";}
        catch(Exception exception)
        {if(!closed)status.Text=exception is InvalidOperationException||exception is ArgumentException||exception is InvalidDataException?exception.Message:"The connection check could not finish. No image request was sent.";}
        finally
        {
            // The source is always disposed and cleared, even after a close. Apply and Save are
            // restored from the held candidate, so an earlier reviewed result survives a check.
            running.Dispose();running=null;
            if(!closed){settings.IsEnabled=true;send.IsEnabled=true;cancelRequest.IsEnabled=false;apply.IsEnabled=candidate!=null;save.IsEnabled=candidatePng!=null;}
        }
    }
    /// <summary>
    /// Runs one paid request after validating the key, the prompt and the mode, then decodes and
    /// holds the result.
    /// </summary>
    async Task SendAsync()
    {
        if(running!=null)return;
        if(string.IsNullOrWhiteSpace(key.Password)){status.Text="Enter your OpenAI API key in this window. Do not paste it into a chat.";return;}
        if(string.IsNullOrWhiteSpace(prompt.Text)){status.Text="Write a prompt before sending.";return;}
        // Edit mode needs a source; generate mode does not.
        if(mode.SelectedIndex==0&&original==null){status.Text="Load a photo first, or choose Generate a new image.";return;}
        byte[]? input;
        // Only edit mode encodes the source, and generation sends null input. An encoding failure
        // stops before any request is made.
        try{input=mode.SelectedIndex==0?Encode(original!):null;}
        catch{status.Text="The current photo could not be prepared. Try a smaller image in the offline editor.";return;}
        // The prompt is trimmed, and the checkbox maps to a plain bool with null treated as false.
        var request=new OnlinePhotoRequest(prompt.Text.Trim(),input,(string)size.SelectedItem,(string)quality.SelectedItem,transparent.IsChecked==true);
        // Any previous candidate is discarded before sending, so a failed request leaves nothing
        // to apply or save.
        candidate=null;candidatePng=null;after.Source=null;apply.IsEnabled=false;save.IsEnabled=false;
        running=new();cancelRequest.IsEnabled=true;send.IsEnabled=false;settings.IsEnabled=false;status.Text="Waiting for OpenAI… This can take several minutes. Your project is unchanged.";resultLabel.Text="RESULT • waiting";
        // Unlike the connection check, InvalidDataException is not among the types whose message
        // is shown here.
        try
        {
            var png=await create(request,key.Password,running.Token);
            // Returning inside the try still runs the finally block, which releases `running`.
            if(closed||running.IsCancellationRequested)return;
            // Decode can throw InvalidOperationException on size limits, and that message is shown
            // by the catch below.
            var frame=Decode(png);candidate=frame;candidatePng=png;after.Source=Bitmap(frame);resultLabel.Text=$"RESULT • {frame.Width} × {frame.Height}";apply.IsEnabled=true;save.IsEnabled=true;
            status.Text="Result ready. Compare the face and cutout with the source. Use this photo to apply, or close to keep your current project.";
        }
        catch(OperationCanceledException)
        {if(!closed){status.Text="Request canceled or timed out. Your project is unchanged. A sent request may still be billed.";resultLabel.Text="RESULT • no image";}}
        catch(TimeoutException)
        {if(!closed){status.Text="The request timed out and was not retried. A sent request may still be billed. Your project is unchanged.";resultLabel.Text="RESULT • no image";}}
        catch(Exception exception)
        {if(!closed){status.Text=exception is InvalidOperationException||exception is ArgumentException?exception.Message:"The image request could not finish. Check your connection and account, then try again. Your project is unchanged.";resultLabel.Text="RESULT • no image";}}
        finally
        {
            // Apply and Save are not re-enabled here; only the success path turns them on.
            running.Dispose();running=null;
            if(!closed){settings.IsEnabled=true;send.IsEnabled=true;cancelRequest.IsEnabled=false;}
        }
    }
    /// <summary>
    /// Ignored while an operation runs. Setting DialogResult closes the window and makes ShowDialog
    /// return true.
    /// </summary>
    void Accept(){if(candidate==null||running!=null)return;Result=candidate.Copy();DialogResult=true;}
    /// <summary>
    /// Writes the bytes exactly as received, not re-encoded from the decoded frame.
    /// </summary>
    void SaveResult()
    {
        if(candidatePng==null)return;
        var dialog=new Microsoft.Win32.SaveFileDialog{Filter="PNG image|*.png",FileName="TalmeLor-AI-Photo.png"};
        if(dialog.ShowDialog(this)==true)
        {
            try{File.WriteAllBytes(dialog.FileName,candidatePng);status.Text="PNG saved. Your project is unchanged until you choose Use this photo.";}
            catch{status.Text="Could not save the PNG. Choose a writable folder.";}
        }
    }
    // Shared conversions keep the reviewed image and exact transparency together.
    internal static BitmapSource Bitmap(PhotoFrame frame)
    {
        // Clones the pixels so the caller's frame is left untouched.
        var bytes=(byte[])frame.Pixels.Clone();
        // Alpha becomes min(pixel alpha, mask), and fully transparent pixels lose their RGB. For
        // example, alpha 128 with mask 0 gives 0 and zeroed colour, while alpha 255 with mask 100
        // gives 100. Pixels must hold at least four bytes per mask entry.
        for(int i=0;i<frame.Mask.Length;i++){bytes[i*4+3]=Math.Min(bytes[i*4+3],frame.Mask[i]);if(bytes[i*4+3]==0)bytes[i*4]=bytes[i*4+1]=bytes[i*4+2]=0;}
        // The stride is width × 4 for BGRA at 96 DPI.
        var bitmap=BitmapSource.Create(frame.Width,frame.Height,96,96,PixelFormats.Bgra32,null,bytes,frame.Width*4);
        // Freezing makes the bitmap immutable and usable from other threads.
        bitmap.Freeze();return bitmap;
    }
    /// <summary>
    /// Encodes the masked BGRA bitmap, not the raw pixels, so erased areas upload as transparent
    /// black.
    /// </summary>
    internal static byte[] Encode(PhotoFrame frame)
    {
        var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(Bitmap(frame)));
        using var stream=new MemoryStream();encoder.Save(stream);return stream.ToArray();
    }
    /// <summary>
    /// Turns returned PNG bytes into a PhotoFrame, rejecting oversized, malformed or out-of-range
    /// images with exceptions.
    /// </summary>
    internal static PhotoFrame Decode(byte[] png)
    {
        // Inputs over 64 MiB are refused before any decoding.
        if(png.Length>64*1024*1024)throw new InvalidOperationException("The result is too large. Choose a smaller output size.");
        // OnLoad reads the data before the stream is disposed. Only the first frame is used.
        using var stream=new MemoryStream(png,false);var frame=new PngBitmapDecoder(stream,BitmapCreateOptions.PreservePixelFormat,BitmapCacheOption.OnLoad).Frames[0];
        // Each side must lie in 2..4096. For example, 1024×1536 passes and 4097×10 throws.
        if(frame.PixelWidth<2||frame.PixelHeight<2||frame.PixelWidth>4096||frame.PixelHeight>4096)throw new InvalidOperationException("The result must be between 2 and 4096 pixels on each side. Choose a smaller output size.");
        // Converting to Bgra32 makes any PNG format yield four bytes per pixel.
        var converted=new FormatConvertedBitmap(frame,PixelFormats.Bgra32,null,0);var pixels=new byte[frame.PixelWidth*frame.PixelHeight*4];converted.CopyPixels(pixels,frame.PixelWidth*4,0);
        // The mask is copied from alpha, and the pixel alpha is kept too. Mask 100 from Encode
        // therefore comes back as mask 100 and alpha 100.
        var mask=new byte[frame.PixelWidth*frame.PixelHeight];for(int i=0;i<mask.Length;i++)mask[i]=pixels[i*4+3];
        return new(pixels,mask,frame.PixelWidth,frame.PixelHeight);
    }
    /// <summary>
    /// Drives real windows with local delegates and reports each outcome through `check` (pass flag
    /// and description). It also saves a screenshot into `output`.
    /// </summary>
    internal static async Task SmokeTest(string output,PhotoFrame source,Action<bool,string> check)
    {
        var sample=PhotoEditing.Thumbnail(source,600);int calls=0,connectionCalls=0;OnlinePhotoRequest? received=null;
        // Both delegates only count calls; the image delegate returns the encoded sample and
        // records the request.
        var win=new OnlinePhotoWindow(sample,(request,secret,token)=>{calls++;received=request;return Task.FromResult(Encode(sample));},(secret,token)=>{connectionCalls++;return Task.FromResult("Connection checked: OpenAI accepted this key for the model lookup. No photo or prompt was sent and no image was generated. Image permissions, verification, billing and available credits are not confirmed by this check.");});
        win.Show();check(calls==0&&connectionCalls==0&&win.Result==null&&!win.apply.IsEnabled,"AI studio opens without contacting an online service or changing the photo");
        // No key is set yet, so both calls below return before reaching any delegate.
        await win.SendAsync();check(calls==0,"AI studio requires an explicit API key before any request");
        await win.CheckConnectionAsync();check(connectionCalls==0,"AI connection check requires a key before sending");
        win.key.Password="local-test-only";await win.CheckConnectionAsync();
        check(connectionCalls==1&&calls==0&&win.status.Text=="Connection checked: OpenAI accepted this key for the model lookup. No photo or prompt was sent and no image was generated. Image permissions, verification, billing and available credits are not confirmed by this check."&&win.candidate==null&&!win.apply.IsEnabled,"AI connection button checks account metadata without generating an image or modifying the candidate");
        // Setting Password raises PasswordChanged, which invalidates the successful check.
        win.key.Password="changed-local-test-only";check(!win.checkedKey&&win.status.Text.Contains("key changed",StringComparison.OrdinalIgnoreCase),"Changing an API key invalidates the prior connection message");
        await win.SendAsync();
        check(calls==1&&received!.InputPng!=null&&win.candidate!=null&&win.Result==null,"AI edit sends the selected source only on Send and holds the result for review");
        check(win.apply.IsEnabled&&win.save.IsEnabled,"AI result enables explicit apply and PNG save");
        // A check run after a result must keep the same candidate and re-enable its actions.
        var heldCandidate=win.candidate;await win.CheckConnectionAsync();
        check(connectionCalls==2&&calls==1&&ReferenceEquals(heldCandidate,win.candidate)&&win.apply.IsEnabled&&win.save.IsEnabled,"Connection check preserves an existing reviewed image and restores its actions");
        win.status.Text="Interface test using a local image. No live API request was sent.";
        // Waits for a render pass and layout so RenderTargetBitmap captures the finished window.
        await win.Dispatcher.InvokeAsync(()=>{},System.Windows.Threading.DispatcherPriority.Render);win.UpdateLayout();
        var bitmap=new RenderTargetBitmap((int)win.ActualWidth,(int)win.ActualHeight,96,96,PixelFormats.Pbgra32);bitmap.Render(win);PortraitStudio.SavePng(Path.Combine(output,"ai-photo-studio.png"),bitmap);
        // In generate mode the recorded request must carry no input PNG.
        win.mode.SelectedIndex=1;await win.SendAsync();check(received!.InputPng==null,"Generate mode never uploads the current photo");
        win.Close();check(win.key.Password.Length==0&&win.Result==null,"Closing AI review clears its key and discards unapplied result");
        // Pixel 0 has alpha 255 and mask 100, so it decodes with alpha 100. Pixel 2 has mask 0, so
        // its RGB 7,8,9 at bytes 8–10 decode as zero.
        var roundTrip=new PhotoFrame(new byte[]{1,2,3,255,4,5,6,128,7,8,9,0,10,11,12,255},new byte[]{100,128,0,255},2,2);var decoded=Decode(Encode(roundTrip));
        check(decoded.Mask.SequenceEqual(roundTrip.Mask)&&decoded.Pixels[3]==100,"AI PNG handoff preserves the current cutout and returned transparency");
        check(decoded.Pixels[8]==0&&decoded.Pixels[9]==0&&decoded.Pixels[10]==0&&roundTrip.Pixels[8]==7,"AI upload removes hidden RGB from fully erased background without modifying source");
        // Three bytes are not a PNG, so the decoder must throw.
        bool rejected=false;try{Decode(new byte[]{0,1,2});}catch{rejected=true;}check(rejected,"AI image decoder rejects malformed image data");
        // With no source, selecting edit mode must bounce back to generate.
        int generationCalls=0;var generate=new OnlinePhotoWindow(null,(_,_,_)=>{generationCalls++;return Task.FromResult(Encode(sample));});generate.Show();generate.mode.SelectedIndex=0;
        check(generate.mode.SelectedIndex==1&&generationCalls==0,"AI studio supports generation without a source and disallows empty edit mode");generate.Close();
        var completion=new TaskCompletionSource<byte[]>();var closing=new OnlinePhotoWindow(sample,(_,_,_)=>completion.Task);closing.Show();closing.key.Password="local-test-only";
        // Closing before the result arrives means the late completion finds `closed` set and keeps
        // no candidate.
        var pending=closing.SendAsync();closing.Close();completion.SetResult(Encode(sample));await pending;
        check(closing.Result==null&&closing.candidate==null&&closing.key.Password.Length==0,"Closing during AI request discards late results and clears credentials");
        // The delay only ends when the token is cancelled, so the request waits until Cancel is
        // used.
        var canceling=new OnlinePhotoWindow(sample,async(_,_,token)=>{await Task.Delay(Timeout.Infinite,token);return Encode(sample);});
        canceling.Show();canceling.key.Password="local-test-only";var waiting=canceling.SendAsync();
        // Raising ClickEvent runs the same handler a user click would, cancelling `running`.
        canceling.cancelRequest.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));await waiting;
        check(canceling.candidate==null&&!canceling.apply.IsEnabled&&canceling.send.IsEnabled&&canceling.running==null,"Cancel request is usable while settings are locked and restores editor state");
        canceling.Close();
        int attemptedImage=0;var cancelCheck=new OnlinePhotoWindow(sample,(_,_,_)=>{attemptedImage++;return Task.FromResult(Encode(sample));},async(_,token)=>{await Task.Delay(Timeout.Infinite,token);return "Connection checked: OpenAI accepted this key for the model lookup. No photo or prompt was sent and no image was generated. Image permissions, verification, billing and available credits are not confirmed by this check.";});
        cancelCheck.Show();cancelCheck.key.Password="local-test-only";var checkWaiting=cancelCheck.CheckConnectionAsync();
        // While a check waits, Send and the settings are locked but Cancel stays enabled.
        check(!cancelCheck.send.IsEnabled&&!cancelCheck.settings.IsEnabled&&cancelCheck.cancelRequest.IsEnabled,"Connection check locks paid sending while leaving cancellation usable");
        cancelCheck.cancelRequest.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));await checkWaiting;
        // After cancellation, the image delegate must not have been called.
        check(attemptedImage==0&&cancelCheck.running==null&&cancelCheck.send.IsEnabled&&cancelCheck.status.Text.Contains("No image request",StringComparison.Ordinal),"Canceling a connection check restores the editor without a paid fallback");
        cancelCheck.Close();
        var connectionCompletion=new TaskCompletionSource<string>();
        var closingCheck=new OnlinePhotoWindow(sample,(_,_,_)=>Task.FromResult(Encode(sample)),(_,_)=>connectionCompletion.Task);
        // Closing while the check is pending must leave `checkedKey` false once the late result
        // arrives.
        closingCheck.Show();closingCheck.key.Password="local-test-only";var connectionPending=closingCheck.CheckConnectionAsync();closingCheck.Close();
        connectionCompletion.SetResult("Connection checked: OpenAI accepted this key for the model lookup. No photo or prompt was sent and no image was generated. Image permissions, verification, billing and available credits are not confirmed by this check.");await connectionPending;
        check(closingCheck.key.Password.Length==0&&!closingCheck.checkedKey&&closingCheck.Result==null,"Closing during connection check clears its key and ignores late success");
        // A failing check surfaces the InvalidOperationException message and leaves the window
        // usable.
        var failedCheck=new OnlinePhotoWindow(sample,(_,_,_)=>Task.FromResult(Encode(sample)),(_,_)=>Task.FromException<string>(new InvalidOperationException("HTTP 429 — API quota or billing limit reached.")));
        failedCheck.Show();failedCheck.key.Password="local-test-only";await failedCheck.CheckConnectionAsync();
        check(failedCheck.status.Text.StartsWith("HTTP 429",StringComparison.Ordinal)&&failedCheck.send.IsEnabled&&failedCheck.running==null&&!failedCheck.checkedKey,"AI studio presents the safe account diagnosis and remains usable after a failed check");
        failedCheck.Close();
        var accepted=new OnlinePhotoWindow(sample,(_,_,_)=>Task.FromResult(Encode(sample)));
        // Loaded runs once the dialog is shown. Accept then sets DialogResult, ShowDialog returns
        // true, and the Closed handler clears the key.
        accepted.Loaded+=async(_,_)=>{accepted.key.Password="local-test-only";await accepted.SendAsync();accepted.Accept();};
        bool result=accepted.ShowDialog()==true;
        check(result&&accepted.Result!=null&&accepted.Result.Width==sample.Width&&accepted.key.Password.Length==0,"Use this photo returns only the reviewed result and clears credentials on close");
    }
}
