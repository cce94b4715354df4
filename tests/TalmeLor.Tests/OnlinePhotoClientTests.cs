/*
 * Tests OnlinePhotoClient against the local ImagesStub server started by ImagesStubFixture, with
 * Recorder capturing the method, path, content type and body of each request before forwarding it.
 * Generate mode must post JSON without an image and get a PNG of the requested size. Edit mode
 * must upload multipart data and receive the input bytes back. The connection check must only GET
 * the model. A blank key must end in the window's HTTP 401 message, and an already cancelled token
 * must stay a cancellation.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using OpenAiImages;
using TalmeLor;
using Xunit;

namespace TalmeLor.Tests;

/// <summary>Starts the OpenAI Images stand-in on a free loopback port and points OPENAI_BASE_URL at it.</summary>
public sealed class ImagesStubFixture:IDisposable
{
    readonly HttpListener listener;
    public ImagesStubFixture()
    {
        // Binding port 0 lets the OS pick a free loopback port, and the probe is stopped so the
        // stub can listen on that port.
        var probe=new TcpListener(IPAddress.Loopback,0);probe.Start();int port=((IPEndPoint)probe.LocalEndpoint).Port;probe.Stop();
        listener=ImagesStub.Start(port);
        // The variable is set for the whole process, so every test in the class sees it once the
        // fixture is built.
        Environment.SetEnvironmentVariable("OPENAI_BASE_URL",$"http://127.0.0.1:{port}/v1");
    }
    public void Dispose()=>listener.Close();
}

public class OnlinePhotoClientTests:IClassFixture<ImagesStubFixture>
{
    // The window's own smoke-test text for a passed check (OnlinePhotoWindow.cs).
    const string WindowConnectionText="Connection checked: OpenAI accepted this key for the model lookup. No photo or prompt was sent and no image was generated. Image permissions, verification, billing and available credits are not confirmed by this check.";

    /// <summary>Records what the client puts on the wire, then passes it on to the stand-in.</summary>
    sealed class Recorder():DelegatingHandler(new SocketsHttpHandler())
    {
        public HttpMethod? Method;public string? Path,MediaType;public byte[] Body=[];
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,CancellationToken token)
        {
            Method=request.Method;Path=request.RequestUri!.AbsolutePath;MediaType=request.Content?.Headers.ContentType?.MediaType;
            // ReadAsByteArrayAsync buffers the content, so it can still be sent after being read
            // here.
            if(request.Content!=null)Body=await request.Content.ReadAsByteArrayAsync(token);
            return await base.SendAsync(request,token);
        }
    }

    /// <summary>
    /// Each call gets its own 30-second token, so a stuck request fails the test instead of hanging
    /// it.
    /// </summary>
    static CancellationToken Bounded()=>new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token;

    [Fact]
    public async Task GenerateModePostsJsonWithoutAnImageAndGetsAPngOfTheRequestedSize()
    {
        var wire=new Recorder();
        var png=await new OnlinePhotoClient(wire).CreateAsync(new("A grey bust",null,"1024x1536","high",true),"local-test-key",Bounded());

        Assert.Equal("/v1/images/generations",wire.Path);Assert.Equal("application/json",wire.MediaType);
        using var json=JsonDocument.Parse(wire.Body);var root=json.RootElement;
        Assert.False(root.TryGetProperty("image",out _));
        Assert.Equal(OnlinePhotoClient.Model,root.GetProperty("model").GetString());
        Assert.Equal("A grey bust",root.GetProperty("prompt").GetString());
        Assert.Equal("transparent",root.GetProperty("background").GetString());
        // PNG signature, then IHDR's big-endian width and height.
        Assert.Equal(new byte[]{137,80,78,71,13,10,26,10},png[..8]);
        Assert.Equal(1024,BigEndian(png,16));Assert.Equal(1536,BigEndian(png,20));
    }

    [Fact]
    public async Task EditModeUploadsThePngAndGetsItBack()
    {
        // This is a PNG signature followed by 256 arbitrary bytes, and the returned bytes must
        // equal the upload exactly.
        byte[] input=[137,80,78,71,13,10,26,10,..Enumerable.Range(0,256).Select(i=>(byte)i)];
        var wire=new Recorder();
        var png=await new OnlinePhotoClient(wire).CreateAsync(new("Even lighting",input,"auto","medium",false),"local-test-key",Bounded());

        Assert.Equal("/v1/images/edits",wire.Path);Assert.Equal("multipart/form-data",wire.MediaType);
        Assert.Equal(input,png);
    }

    [Fact]
    public async Task ConnectionCheckLooksUpTheModelOnlyAndReturnsTheWindowsText()
    {
        var wire=new Recorder();
        var text=await new OnlinePhotoClient(wire).CheckConnectionAsync("local-test-key",Bounded());

        Assert.Equal(WindowConnectionText,text);
        Assert.Equal(HttpMethod.Get,wire.Method);Assert.Equal("/v1/models/"+OnlinePhotoClient.Model,wire.Path);Assert.Empty(wire.Body);
    }

    [Fact]
    public async Task MissingKeyEndsInTheWindowsHttp401MessageAndCallerCancelIsNoTimeout()
    {
        var client=new OnlinePhotoClient(null);
        var check=await Assert.ThrowsAsync<InvalidOperationException>(()=>client.CheckConnectionAsync("",Bounded()));
        // A key of only spaces is treated like an empty one.
        var create=await Assert.ThrowsAsync<InvalidOperationException>(()=>client.CreateAsync(new("p",null,"auto","high",true),"  ",Bounded()));
        Assert.Equal("HTTP 401 — the API key was rejected.",check.Message);
        Assert.Equal("HTTP 401 — the API key was rejected.",create.Message);

        // The user's Cancel must stay a cancellation; only the client's own limit becomes a TimeoutException.
        var ex=await Assert.ThrowsAnyAsync<OperationCanceledException>(()=>client.CheckConnectionAsync("local-test-key",new CancellationToken(true)));
        Assert.IsNotType<TimeoutException>(ex);
    }

    /// <summary>
    /// Reads four bytes as a big-endian int; for example, 00 00 06 00 gives 1536.
    /// </summary>
    static int BigEndian(byte[] b,int at)=>b[at]<<24|b[at+1]<<16|b[at+2]<<8|b[at+3];
}
