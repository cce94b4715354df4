/*
 * Manages a fixed catalog of ONNX models, each pinned to a commit-specific URL with an exact byte
 * size and SHA-256, plus the user's model choices stored as JSON under the local application data
 * folder. DownloadAsync streams a model into a uniquely named partial file, hashing it as it
 * writes, and moves it over the destination only after both the size and the hash match. Verify
 * and VerifiedPath re-hash an installed file so that callers never receive a path to an unchecked
 * model. Load returns the in-process DiagnosticOptions, when set, ahead of the saved file.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TalmeLor;

/// <summary>Pinned model revision and verified hash, never display text alone.</summary>
public sealed record TrialModel(
    string Id, string Name, string FileName, string Url, long Bytes,
    string Sha256, string License, string Source);

public sealed record TrialModelOptions(
    string Depth = "existing", string Background = "existing", int DepthSize = 518, bool ForceCpu = false)
{
    /// <summary>
    /// Unrecognised values fall back to the defaults rather than throwing: for example, DepthSize
    /// 600 becomes 518 and Background "x" becomes "existing". ForceCpu passes through unchanged.
    /// </summary>
    public TrialModelOptions Validated() =>
        new(Depth == "da3-mono" ? Depth : "existing",
            Background is "birefnet-portrait" or "birefnet-general" ? Background : "existing",
            DepthSize is 518 or 728 or 1036 ? DepthSize : 518, ForceCpu);
}

public static class TrialModels
{
    /// <summary>
    /// Each Id must be unique, because Get uses Single. Bytes and Sha256 are the values that
    /// Installed, Verify and DownloadAsync compare against.
    /// </summary>
    public static readonly TrialModel[] Catalog =
    [
        new("da3-mono", "Depth Anything 3 Mono-Large",
            "da3-mono-fp16.onnx",
            "https://huggingface.co/sample-modeler/Depth-Anything-3-MONO-ONNX/resolve/" +
            "2a8856d55304cba605b6d381a95cdcc9424caa84/" +
            "da-v3-mono-large_fp16_opset21_optimized.onnx?download=true",
            687_732_291L,
            "33f7e4e609bb13ba7874edcc274a92a6ca5cbea8d1c54abeb1dbb2e7441fb764",
            "Apache-2.0",
            "https://huggingface.co/sample-modeler/Depth-Anything-3-MONO-ONNX"),
        new("birefnet-portrait", "BiRefNet Portrait", "birefnet-portrait-fp16.onnx",
            "https://huggingface.co/onnx-community/BiRefNet-portrait-ONNX/resolve/" +
            "dd7167f6a8b54ff7efc29a4c988938d79866464f/onnx/model_fp16.onnx?download=true",
            489_666_272L,
            "4c05930c0b6f1418d02eb1de81c46fe37638ba54f5a93adeb5c674521db10110",
            "MIT", "https://huggingface.co/onnx-community/BiRefNet-portrait-ONNX"),
        new("birefnet-general", "BiRefNet General / pets", "birefnet-general-fp16.onnx",
            "https://huggingface.co/onnx-community/BiRefNet-ONNX/resolve/" +
            "534d3c82d3bb8b2f0867db6dfbc3a525b8e42f67/onnx/model_fp16.onnx?download=true",
            489_666_272L,
            "3654c741eb80bd926ada8fed1713b506ccf8d30eb1f6487e87eb9f234f33df09",
            "MIT", "https://huggingface.co/onnx-community/BiRefNet-ONNX")
    ];
    public static string DataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalmeLor");

    public static string ModelDirectory => Path.Combine(DataDirectory, "QualityModels");
    private static string OptionsFile => Path.Combine(DataDirectory, "ai-model-options.json");

    /// <summary>
    /// Throws InvalidOperationException when no entry has the id.
    /// </summary>
    public static TrialModel Get(string id) => Catalog.Single(x => x.Id == id);
    public static string PathFor(TrialModel m) => Path.Combine(ModelDirectory, m.FileName);
    /// <summary>
    /// Compares only the file length, so it is cheap but does not prove the contents. Verify
    /// performs the full hash.
    /// </summary>
    public static bool Installed(TrialModel m) =>
        File.Exists(PathFor(m)) && new FileInfo(PathFor(m)).Length == m.Bytes;

    // AI-only diagnostic settings, chosen per process, never persisted.
    internal static TrialModelOptions? DiagnosticOptions = null;

    public static TrialModelOptions Load()
    {
        // The diagnostic override is returned as it is, without passing through Validated.
        if (DiagnosticOptions is not null) return DiagnosticOptions;
        // A file containing the JSON literal null yields the defaults. A missing file raises
        // FileNotFoundException, which is an IOException, so it also yields the defaults. Any
        // other exception type propagates.
        try { return (JsonSerializer.Deserialize<TrialModelOptions>(File.ReadAllText(OptionsFile)) ?? new TrialModelOptions()).Validated(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return new TrialModelOptions(); }
    }

    public static void Save(TrialModelOptions options)
    {
        Directory.CreateDirectory(DataDirectory);
        // Writing to a temporary file and then moving it over the target keeps an interrupted
        // write from leaving a truncated options file.
        var temp = OptionsFile + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(options.Validated()));
        File.Move(temp, OptionsFile, true);
    }

    public static async Task DownloadAsync(TrialModel model, IProgress<string> progress, CancellationToken cancel)
    {
        Directory.CreateDirectory(ModelDirectory);
        var destination = PathFor(model);
        // The GUID keeps concurrent downloads of the same model from sharing a partial file.
        // CreateNew would throw if that file already existed.
        var partial = destination + "." + Guid.NewGuid().ToString("N") + ".partial";
        progress.Report("Checking " + model.Name + "…");
        // Hashing hundreds of megabytes runs on the thread pool. A copy that already matches is
        // kept and nothing is fetched.
        if (await Task.Run(() => Verify(destination, model), cancel)) { progress.Report(model.Name + " is already verified."); return; }
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
            // ResponseHeadersRead streams the body instead of buffering the whole model in memory.
            using var response = await client.GetAsync(model.Url, HttpCompletionOption.ResponseHeadersRead, cancel);
            response.EnsureSuccessStatusCode();
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var input = await response.Content.ReadAsStreamAsync(cancel))
            await using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1_048_576, true))
            {
                var buffer = new byte[1_048_576]; long done = 0; var last = DateTime.MinValue;
                int count;
                while ((count = await input.ReadAsync(buffer, cancel)) > 0)
                {
                    // The download aborts as soon as the byte count exceeds the expected size, so
                    // an oversized response never fills the disk.
                    done += count; if (done > model.Bytes) throw new InvalidDataException("Unexpected model download size.");
                    await output.WriteAsync(buffer.AsMemory(0, count), cancel); hash.AppendData(buffer, 0, count);
                    // Reports are throttled to one every 150 ms. Because last starts at MinValue,
                    // the first chunk always reports: after 1,048,576 bytes of the depth model it
                    // shows "1.0 / 655.9 MiB".
                    if ((DateTime.UtcNow - last).TotalMilliseconds >= 150) { progress.Report($"{model.Name}: {done / 1_048_576.0:0.0} / {model.Bytes / 1_048_576.0:0.0} MiB"); last = DateTime.UtcNow; }
                }
                // A short download or a hash mismatch throws here, before the move, so the
                // existing destination file is left untouched.
                if (done != model.Bytes || !Convert.ToHexString(hash.GetHashAndReset()).Equals(model.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("The model download failed verification. The installed copy has not been replaced.");
            }
            // Both streams are closed by this point, so the partial file can be moved. A
            // cancellation that arrives after verification still stops the replacement, and
            // finally then deletes the partial file.
            cancel.ThrowIfCancellationRequested(); File.Move(partial, destination, true); progress.Report(model.Name + " downloaded and verified.");
        }
        finally { if (File.Exists(partial)) File.Delete(partial); }
    }

    public static bool Verify(string path, TrialModel model)
    {
        // The cheap length check runs first, so a file of the wrong size is never hashed.
        if (!File.Exists(path) || new FileInfo(path).Length != model.Bytes) return false;
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).Equals(model.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Re-hashes the entire file on every call, so callers pay for a full read each time.
    /// </summary>
    public static string VerifiedPath(TrialModel model)
    {
        var path = PathFor(model);
        if (!Verify(path, model)) throw new InvalidDataException(model.Name + " is missing or failed its integrity check. Open AI Models and download it again.");
        return path;
    }
}
