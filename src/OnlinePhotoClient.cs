using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace TalmeLor;

/// <summary>One image request. InputPng holds the cutout as PNG in Edit mode and is null in Generate mode.</summary>
public sealed record OnlinePhotoRequest(string Prompt,byte[]? InputPng,string Size,string Quality,bool TransparentBackground);

/// <summary>
/// The OpenAI Images API, called only when the window asks. The key goes into each request's
/// Authorization header and is never stored, logged or put in a message.
/// </summary>
public sealed class OnlinePhotoClient
{
    public const string Model="gpt-image-1.5";
    const string ConnectionChecked="Connection checked: OpenAI accepted this key for the model lookup. No photo or prompt was sent and no image was generated. Image permissions, verification, billing and available credits are not confirmed by this check.";
    static readonly TimeSpan ImageTimeout=TimeSpan.FromMinutes(10),CheckTimeout=TimeSpan.FromSeconds(30);
    readonly HttpClient http;

    // OPENAI_BASE_URL points the client at another server, such as the local stand-in in stubs/OpenAiImages.
    public OnlinePhotoClient(HttpMessageHandler? handler)
    {
        http=handler==null?new HttpClient():new HttpClient(handler);
        var url=Environment.GetEnvironmentVariable("OPENAI_BASE_URL");
        http.BaseAddress=new Uri(string.IsNullOrWhiteSpace(url)?"https://api.openai.com/v1/":url.TrimEnd('/')+"/");
        // The own timeouts below are linked token sources, so a timeout can be told apart from the caller's cancel.
        http.Timeout=Timeout.InfiniteTimeSpan;
    }

    public async Task<byte[]> CreateAsync(OnlinePhotoRequest request,string apiKey,CancellationToken cancellationToken)
    {
        var background=request.TransparentBackground?"transparent":"opaque";
        HttpContent content;
        if(request.InputPng==null)
            content=new StringContent(JsonSerializer.Serialize(new Dictionary<string,object>{["model"]=Model,["prompt"]=request.Prompt,["n"]=1,["size"]=request.Size,["quality"]=request.Quality,["background"]=background,["output_format"]="png"}),Encoding.UTF8,"application/json");
        else
        {
            var form=new MultipartFormDataContent();
            foreach(var (name,value) in new[]{("model",Model),("prompt",request.Prompt),("n","1"),("size",request.Size),("quality",request.Quality),("background",background),("output_format","png")})form.Add(new StringContent(value),name);
            var image=new ByteArrayContent(request.InputPng);image.Headers.ContentType=new MediaTypeHeaderValue("image/png");
            form.Add(image,"image","source.png");content=form;
        }
        using var message=new HttpRequestMessage(HttpMethod.Post,request.InputPng==null?"images/generations":"images/edits"){Content=content};
        var body=await SendAsync(message,apiKey,ImageTimeout,cancellationToken);
        using var json=JsonDocument.Parse(body);
        if(json.RootElement.TryGetProperty("data",out var data)&&data.ValueKind==JsonValueKind.Array&&data.GetArrayLength()>0
            &&data[0].TryGetProperty("b64_json",out var b64)&&b64.ValueKind==JsonValueKind.String&&b64.GetString() is {Length:>0} text)
            return Convert.FromBase64String(text);
        throw new InvalidOperationException("The service returned no usable image.");
    }

    // Looks up the model only: no image, prompt or photo is sent.
    public async Task<string> CheckConnectionAsync(string apiKey,CancellationToken cancellationToken)
    {
        using var message=new HttpRequestMessage(HttpMethod.Get,"models/"+Model);
        await SendAsync(message,apiKey,CheckTimeout,cancellationToken);
        return ConnectionChecked;
    }

    // One attempt, no retry. A non-2xx answer becomes "HTTP <code> — <reason>", which the window shows as is.
    async Task<string> SendAsync(HttpRequestMessage message,string apiKey,TimeSpan timeout,CancellationToken cancellationToken)
    {
        message.Headers.Authorization=new AuthenticationHeaderValue("Bearer",apiKey);
        using var limit=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);limit.CancelAfter(timeout);
        try
        {
            using var response=await http.SendAsync(message,limit.Token);
            var body=await response.Content.ReadAsStringAsync(limit.Token);
            if(response.IsSuccessStatusCode)return body;
            var code=(int)response.StatusCode;
            var reason=code switch
            {
                401=>"the API key was rejected.",
                403=>"this organization may need verification or image access.",
                404=>"model not available to this key.",
                429=>"API quota or billing limit reached.",
                >=500=>"OpenAI service error; try again later.",
                400=>ErrorMessage(body)??response.ReasonPhrase,
                _=>response.ReasonPhrase
            };
            throw new InvalidOperationException($"HTTP {code} — {reason}");
        }
        catch(OperationCanceledException)when(!cancellationToken.IsCancellationRequested)
        {throw new TimeoutException("The OpenAI request timed out.");}
    }

    static string? ErrorMessage(string body)
    {
        try
        {
            using var json=JsonDocument.Parse(body);
            if(json.RootElement.TryGetProperty("error",out var error)&&error.ValueKind==JsonValueKind.Object&&error.TryGetProperty("message",out var m)&&m.GetString()?.Trim() is {Length:>0} text)
                return text.Length>300?text[..300]:text;
        }
        catch(JsonException){}
        return null;
    }
}
