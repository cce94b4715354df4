/*
 * Runs a single-input ONNX image model on a square RGB tensor, trying the DirectML execution
 * provider first and retrying on the CPU if anything in that attempt throws. Run picks the square
 * side, prepares the input once and reuses it for both attempts. RunOnce builds a fresh session
 * each time, checks the input shape and element type, feeds float or half-precision data, and
 * converts the single output to floats with its width, height and a backend label. If both
 * attempts fail, the CPU error is wrapped and rethrown.
 */
using System.IO;
using System.Linq;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace TalmeLor;

/// <summary>Runs a trial model (depth or background matte) on DirectML, falling back to the CPU.</summary>
public static class QualityInference
{
    public static ModelMap Run(string path, TrialModel model, byte[] pixels, int width, int height, int depthSize, bool forceCpu)
    {
        // Only the depth model takes its side from the caller; every other id is fed 1024 square
        // and ignores depthSize.
        int size = model.Id == "da3-mono" ? depthSize : 1024;
        // For example, a depthSize of 728 passes, while 640 throws before any pixels are prepared.
        if (model.Id == "da3-mono" && size is not (518 or 728 or 1036)) throw new ArgumentException("Unsupported DA3 resolution.");
        var input = ModelPixels.PrepareRgb(pixels, width, height, size);
        // With forceCpu, CPU errors propagate unwrapped, since the catch below is never entered.
        if (forceCpu) return RunOnce(path, model, input, size, false);
        // Any exception, including the shape and flat-output checks in RunOnce, sends the same
        // input through a CPU attempt.
        try { return RunOnce(path, model, input, size, true); }
        catch (Exception gpuError)
        {
            try
            {
                var map = RunOnce(path, model, input, size, false);
                // Only Backend is replaced, with the shortened GPU message appended so the caller
                // can see why the CPU ran.
                return map with { Backend = map.Backend + " (DirectML unavailable: " + Short(gpuError.Message) + ")" };
            }
            catch (Exception cpuError) { throw new InvalidOperationException(model.Name + " could not run on DirectML or CPU. " + Short(cpuError.Message), cpuError); }
        }
    }
    /// <summary>
    /// Messages over 220 characters keep their first 220 plus an ellipsis.
    /// </summary>
    private static string Short(string message) => message.Length <= 220 ? message : message[..220] + "…";
    private static ModelMap RunOnce(string path, TrialModel model, float[] input, int size, bool gpu)
    {
        using var options = new SessionOptions
        {
            EnableMemoryPattern = false,
            ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
            IntraOpNumThreads = Math.Max(1, Math.Min(4, Environment.ProcessorCount)),
            LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_ERROR
        };
        if (gpu) options.AppendExecutionProvider_DML();
        // The session is disposed when the method returns, so each attempt reloads the model file.
        using var session = new InferenceSession(path, options);
        if (session.InputMetadata.Count != 1) throw new InvalidDataException("Unexpected model inputs.");
        var modelInput = session.InputMetadata.Single();
        var dims = modelInput.Value.Dimensions;
        // Expects N, 3 channels, height, width; a height or width of zero or below is dynamic and
        // accepts any size, but a fixed one must equal size.
        if (dims.Length != 4 || dims[1] != 3 || (dims[2] > 0 && dims[2] != size) || (dims[3] > 0 && dims[3] != size)) throw new InvalidDataException("Unexpected model image dimensions.");
        // Half-precision inputs get an element-wise converted copy, float inputs wrap the prepared
        // array, and any other element type is rejected.
        var value = modelInput.Value.ElementDataType == TensorElementType.Float16
            ? NamedOnnxValue.CreateFromTensor(modelInput.Key, new DenseTensor<Float16>(Array.ConvertAll(input, x => (Float16)x), [1, 3, size, size]))
            : modelInput.Value.ElementDataType == TensorElementType.Float
                ? NamedOnnxValue.CreateFromTensor(modelInput.Key, new DenseTensor<float>(input, [1, 3, size, size]))
                : throw new InvalidDataException("Unsupported model input type.");
        using var results = session.Run([value]);
        var result = results.Single();
        float[] map;
        int[] dimensions;
        // The output's element type is looked up by name so the matching tensor accessor is used.
        if (session.OutputMetadata[result.Name].ElementDataType == TensorElementType.Float16)
        {
            var tensor = result.AsTensor<Float16>();
            map = tensor.Select(x => (float)x).ToArray();
            dimensions = tensor.Dimensions.ToArray();
        }
        else
        {
            var tensor = result.AsTensor<float>();
            map = tensor.ToArray(); dimensions = tensor.Dimensions.ToArray();
        }
        if (dimensions.Length < 2) throw new InvalidDataException("Unexpected model output dimensions.");
        // The last two dimensions are read as height and width, so both [1,1,518,518] and
        // [518,518] are accepted.
        int h = dimensions[^2], w = dimensions[^1];
        ModelPixels.ValidateMap(map, w, h);
        if (h != size || w != size) throw new InvalidDataException("Model did not return the requested image resolution.");
        // A value range under 1e-7 counts as a failed run; on the GPU path this throws into Run's
        // catch and triggers the CPU retry.
        if (model.Id == "da3-mono" && map.Max() - map.Min() < 1e-7f)
            throw new InvalidDataException("The depth model returned a flat image. Try CPU mode or the existing model.");
        return new ModelMap(map, w, h, model.Name + (gpu ? " — DirectML (CPU may handle unsupported operations)" : " — CPU"));
    }
}
