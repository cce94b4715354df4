// Stands in for the OpenAI Images API (api.openai.com/v1) that OnlinePhotoClient calls.
// Start: dotnet run --project stubs/OpenAiImages -- 8089, then set OPENAI_BASE_URL=http://127.0.0.1:8089/v1/
using OpenAiImages;

if(args.Length!=1||!int.TryParse(args[0],out var port)){Console.Error.WriteLine("usage: OpenAiImages <port>");return 2;}
using var listener=ImagesStub.Start(port);
Console.WriteLine($"OpenAI Images stand-in on http://127.0.0.1:{port}/v1/ (Ctrl+C stops it)");
await Task.Delay(Timeout.Infinite);
return 0;
