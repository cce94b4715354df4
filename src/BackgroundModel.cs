using System;
using System.IO;
using System.Linq;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace TalmeLor;

public static class BackgroundModel
{
    static string ModelPreferencePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalmeLor", "background-model-path.txt");
    public static string? FindModelPath() => BackgroundModelFiles.Resolve(AppContext.BaseDirectory, ModelPreferencePath);
    public static void SelectModel(string path) => BackgroundModelFiles.Select(path, ModelPreferencePath);
    /// <summary>
    /// Returns an alpha matte with one byte per pixel. The trial model from the loaded options runs
    /// first unless its name is "existing". Any exception from that path is turned into a message
    /// prefix, and the U2Net path in Remove runs instead. The backend string names what produced
    /// the result. If the fallback also fails, the InvalidOperationException carries both failure
    /// messages.
    /// </summary>
    public static byte[] RemoveSelected(byte[] pixels,int width,int height,out string backend)
    {
        var options=TrialModels.Load(); string prefix="";
        if(options.Background!="existing") try{var model=TrialModels.Get(options.Background);var o=QualityInference.Run(TrialModels.VerifiedPath(model),model,pixels,width,height,options.DepthSize,options.ForceCpu);backend=o.Backend;return ModelPixels.Matte(o.Values,o.Width,o.Height,pixels,width,height);}catch(Exception ex){prefix="Trial background removal failed: "+ex.Message+" Fallback: ";}
        try{var result=Remove(pixels,width,height,options.ForceCpu);backend=prefix+"Existing U2Net background model";return result;}catch(Exception ex){throw new InvalidOperationException(prefix+"Existing background model failed: "+ex.Message,ex);}
    }
    /// <summary>
    /// The input is expected to be 4 bytes per pixel, width*height*4 long. The channel at offset 3
    /// is used as alpha.
    /// </summary>
    public static byte[] Remove(byte[] pixels,int width,int height,bool cpu=false)
    {
        // On the DirectML path, any exception reruns the whole method with cpu=true, including a
        // missing model file. On the CPU path, exceptions propagate to the caller.
        try
        {
            using var options=new SessionOptions{EnableMemoryPattern=false,ExecutionMode=ExecutionMode.ORT_SEQUENTIAL,GraphOptimizationLevel=GraphOptimizationLevel.ORT_ENABLE_ALL};
            if(!cpu) options.AppendExecutionProvider_DML();
            using var session=new InferenceSession(FindModelPath()??throw new FileNotFoundException("AI model not found. Open AI Models to locate your existing u2net.onnx or u2netp.onnx file"),options);
            var input=new DenseTensor<float>(new[]{1,3,320,320});float[] mean={.485f,.456f,.406f},std={.229f,.224f,.225f};float maxPixel=1;
            // The divisor is the brightest colour byte in the image, floored at 1, so input is
            // scaled to that maximum rather than to 255. For example, if the maximum is 128, a
            // byte of 64 becomes 0.5, and red gives (0.5-.485)/.229 ≈ 0.066.
            for(int p=0;p<pixels.Length;p+=4)maxPixel=Math.Max(maxPixel,Math.Max(pixels[p],Math.Max(pixels[p+1],pixels[p+2])));
            for(int y=0;y<320;y++)for(int x=0;x<320;x++)
            {
                // Match OpenCV's linear (half-pixel) resize sampling.
                double sx=Math.Clamp((x+0.5)*width/320.0-0.5,0,width-1),sy=Math.Clamp((y+0.5)*height/320.0-0.5,0,height-1);
                // For example, with width 640 and x=0: sx=0.5*2-0.5=0.5, so x0=0, x1=1 and wx=0.5,
                // an even blend of the first two source columns.
                int x0=(int)sx,y0=(int)sy,x1=Math.Min(width-1,x0+1),y1=Math.Min(height-1,y0+1);double wx=sx-x0,wy=sy-y0;
                for(int c=0;c<3;c++)
                {
                    // OpenCV BGR input, converted to U2Net's RGB tensor order.
                    double a=pixels[(y0*width+x0)*4+2-c],b=pixels[(y0*width+x1)*4+2-c],d=pixels[(y1*width+x0)*4+2-c],e=pixels[(y1*width+x1)*4+2-c];
                    input[0,c,y,x]=((float)((a*(1-wx)+b*wx)*(1-wy)+(d*(1-wx)+e*wx)*wy)/maxPixel-mean[c])/std[c];
                }
            }
            // Only the model's first input name is fed, so a single-input network is assumed.
            using var outputs=session.Run(new[]{NamedOnnxValue.CreateFromTensor(session.InputMetadata.Keys.First(),input)});
            // The first output is flattened. Indexing below treats it as a row-major 320x320 map.
            var values=outputs.First().AsTensor<float>().ToArray();
            // The floor on range prevents division by zero when the output is constant.
            float min=values.Min(),max=values.Max(),range=Math.Max(.00001f,max-min);
            if(values.Any(v=>!float.IsFinite(v)))throw new InvalidDataException("Background model returned invalid values.");
            var r=new byte[width*height];
            for(int y=0;y<height;y++)for(int x=0;x<width;x++)
                {
                    // Smooth the coarse U2Net matte instead of stretching pixelated 320x320 blocks.
                    double srcX=Math.Clamp((x+.5)*320/width-.5,0,319),srcY=Math.Clamp((y+.5)*320/height-.5,0,319);
                    int ax=(int)srcX,ay=(int)srcY,bx=Math.Min(319,ax+1),by=Math.Min(319,ay+1);double dx=srcX-ax,dy=srcY-ay;
                    double value=(values[ay*320+ax]*(1-dx)+values[ay*320+bx]*dx)*(1-dy)+(values[by*320+ax]*(1-dx)+values[by*320+bx]*dx)*dy;
                    // The min-max normalized matte is multiplied by the source alpha, so
                    // transparent pixels stay transparent. A value halfway between min and max
                    // with alpha 255 gives 127, because the cast truncates 127.5.
                    r[y*width+x]=(byte)(Math.Clamp((value-min)/range,0,1)*pixels[(y*width+x)*4+3]);
                }
            return r;
        }
        catch when (!cpu){return Remove(pixels,width,height,true);}
    }
}

public static class BackgroundModelFiles
{
    /// <summary>
    /// The preference file wins if it names a file that exists. Read errors there fall through
    /// silently to the bundled Models folder, where u2net.onnx is checked before u2netp.onnx. The
    /// result is null when nothing is found.
    /// </summary>
    public static string? Resolve(string appFolder, string preferenceFile)
    {
        try
        {
            if (File.Exists(preferenceFile))
            {
                string selected = File.ReadAllText(preferenceFile).Trim();
                if (File.Exists(selected)) return selected;
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        foreach (string name in new[] { "u2net.onnx", "u2netp.onnx" })
        {
            string candidate = Path.Combine(appFolder, "Models", name);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    public static void Select(string path, string preferenceFile)
    {
        if (!File.Exists(path) || !Path.GetExtension(path).Equals(".onnx", StringComparison.OrdinalIgnoreCase)) throw new FileNotFoundException("Choose an existing U2Net or U2NetP .onnx model.", path);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(preferenceFile))!);
        // The full path is stored so Resolve finds the model regardless of the current directory.
        File.WriteAllText(preferenceFile, Path.GetFullPath(path));
    }
}
