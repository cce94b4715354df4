// Stands in for the three OpenAI Images API calls OnlinePhotoClient makes:
// GET models/{model}, POST images/generations (JSON) and POST images/edits (multipart). No image model
// runs here: edits returns the uploaded PNG unchanged, generations a plain grey PNG of the asked size.
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace OpenAiImages;

public static class ImagesStub
{
    public const string Model="gpt-image-1.5";

    /// <summary>Serves http://127.0.0.1:{port}/v1/ until the returned listener is stopped.</summary>
    public static HttpListener Start(int port)
    {
        var listener=new HttpListener();listener.Prefixes.Add($"http://127.0.0.1:{port}/v1/");listener.Start();
        _=Task.Run(async()=>{
            while(listener.IsListening)
            {
                HttpListenerContext context;
                try{context=await listener.GetContextAsync();}catch(Exception)when(!listener.IsListening){return;}
                _=Task.Run(()=>Answer(context));
            }
        });
        return listener;
    }

    static void Answer(HttpListenerContext context)
    {
        var request=context.Request;var path=request.Url!.AbsolutePath;
        var (status,body)=Route(request,path);
        var bytes=Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode=status;context.Response.ContentType="application/json";context.Response.ContentLength64=bytes.Length;
        context.Response.OutputStream.Write(bytes);context.Response.Close();
    }

    static (int,string) Route(HttpListenerRequest request,string path)
    {
        var auth=request.Headers["Authorization"];
        if(auth==null||!auth.StartsWith("Bearer ",StringComparison.Ordinal)||auth[7..].Trim().Length==0)return Error(401,"Missing or invalid API key.");
        if(request.HttpMethod=="GET"&&path.StartsWith("/v1/models/",StringComparison.Ordinal))
        {
            var id=Uri.UnescapeDataString(path["/v1/models/".Length..]);
            return id==Model?(200,JsonSerializer.Serialize(new{id,@object="model",created=0,owned_by="openai"})):Error(404,$"The model '{id}' does not exist.");
        }
        if(request.HttpMethod=="POST"&&path=="/v1/images/generations")
        {
            using var json=JsonDocument.Parse(request.InputStream);
            var size=json.RootElement.TryGetProperty("size",out var s)?s.GetString():null;
            var parts=size is null or "auto"?["1024","1024"]:size.Split('x');
            if(parts.Length!=2||!int.TryParse(parts[0],out var w)||!int.TryParse(parts[1],out var h)||w<1||h<1||w>4096||h>4096)return Error(400,$"Invalid size '{size}'.");
            return Image(GreyPng(w,h));
        }
        if(request.HttpMethod=="POST"&&path=="/v1/images/edits")
        {
            var image=FilePart(request,"image");
            return image==null?Error(400,"No image was uploaded."):Image(image);
        }
        return Error(404,"Unknown request.");
    }

    static (int,string) Error(int status,string message)=>(status,JsonSerializer.Serialize(new{error=new{message}}));
    static (int,string) Image(byte[] png)=>(200,JsonSerializer.Serialize(new{created=DateTimeOffset.UtcNow.ToUnixTimeSeconds(),data=new[]{new{b64_json=Convert.ToBase64String(png)}}}));

    // The bytes of one named part of a multipart/form-data body, or null.
    static byte[]? FilePart(HttpListenerRequest request,string name)
    {
        var type=MediaTypeHeaderValue.Parse(request.ContentType!);
        var boundary=type.Parameters.FirstOrDefault(p=>p.Name=="boundary")?.Value?.Trim('"');
        if(boundary==null)return null;
        using var copy=new MemoryStream();request.InputStream.CopyTo(copy);var body=copy.ToArray();
        var delimiter=Encoding.ASCII.GetBytes("\r\n--"+boundary);var headEnd=Encoding.ASCII.GetBytes("\r\n\r\n");
        // Prefixing CRLF lets the first delimiter match the same way as the later ones.
        body=[..Encoding.ASCII.GetBytes("\r\n"),..body];
        int at=body.AsSpan().IndexOf(delimiter);
        while(at>=0)
        {
            int start=at+delimiter.Length;
            int next=body.AsSpan(start).IndexOf(delimiter);if(next<0)return null;next+=start;
            int head=body.AsSpan(start,next-start).IndexOf(headEnd);
            if(head>=0)
            {
                var headers=Encoding.UTF8.GetString(body,start,head).Split("\r\n");
                var disposition=headers.FirstOrDefault(l=>l.StartsWith("Content-Disposition:",StringComparison.OrdinalIgnoreCase));
                if(disposition!=null&&ContentDispositionHeaderValue.Parse(disposition[20..].Trim()).Name?.Trim('"')==name)
                    return body[(start+head+headEnd.Length)..next];
            }
            at=next;
        }
        return null;
    }

    // A plain 8-bit greyscale PNG: signature, IHDR, one zlib IDAT of rows (filter byte 0, then grey 128), IEND.
    static byte[] GreyPng(int width,int height)
    {
        var raw=new byte[(width+1)*height];
        for(int y=0;y<height;y++)Array.Fill(raw,(byte)128,y*(width+1)+1,width);
        using var packed=new MemoryStream();
        using(var z=new ZLibStream(packed,CompressionLevel.Optimal,true))z.Write(raw);
        var header=new byte[13];WriteBig(header,0,width);WriteBig(header,4,height);header[8]=8;// bit depth 8, colour type 0 (grey), deflate, no filter, no interlace
        using var png=new MemoryStream();png.Write([137,80,78,71,13,10,26,10]);
        Chunk(png,"IHDR",header);Chunk(png,"IDAT",packed.ToArray());Chunk(png,"IEND",[]);
        return png.ToArray();
    }

    static void Chunk(Stream png,string type,byte[] data)
    {
        var length=new byte[4];WriteBig(length,0,data.Length);png.Write(length);
        byte[] typed=[..Encoding.ASCII.GetBytes(type),..data];png.Write(typed);
        var crc=new byte[4];WriteBig(crc,0,(int)Crc32(typed));png.Write(crc);
    }

    static void WriteBig(byte[] buffer,int offset,int value){buffer[offset]=(byte)(value>>24);buffer[offset+1]=(byte)(value>>16);buffer[offset+2]=(byte)(value>>8);buffer[offset+3]=(byte)value;}

    static uint Crc32(byte[] data)
    {
        uint crc=0xFFFFFFFF;
        foreach(var b in data){crc^=b;for(int k=0;k<8;k++)crc=(crc&1)!=0?0xEDB88320^(crc>>1):crc>>1;}
        return ~crc;
    }
}
