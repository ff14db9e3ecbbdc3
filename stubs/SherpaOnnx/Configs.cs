// Stand-in for the sherpa-onnx C# API (not served here): the configuration types the client sets.
namespace SherpaOnnx;

/// <summary>
/// These configs are classes here, so assigning one to another variable shares a single object;
/// sherpa-onnx declares them as structs, which are copied on assignment.
/// </summary>
public class FeatureConfig
{
    public int SampleRate = 16000;
    public int FeatureDim = 80;
}

public class OfflineSenseVoiceModelConfig
{
    public string Model = "";
    public string Language = "";
    public int UseInverseTextNormalization;
}

public class OfflineModelConfig
{
    public OfflineSenseVoiceModelConfig SenseVoice = new();
    public string Tokens = "";
    public int NumThreads = 1;
    public string Provider = "cpu";
    public int Debug;
}

public class OfflineRecognizerConfig
{
    public FeatureConfig FeatConfig = new();
    public OfflineModelConfig ModelConfig = new();
    public string DecodingMethod = "greedy_search";
}

public class OnlineTransducerModelConfig
{
    public string Encoder = "";
    public string Decoder = "";
    public string Joiner = "";
}

public class OnlineModelConfig
{
    public OnlineTransducerModelConfig Transducer = new();
    public string Tokens = "";
    public int NumThreads = 1;
    public string Provider = "cpu";
    public int Debug;
}

public class OnlineRecognizerConfig
{
    public FeatureConfig FeatConfig = new();
    public OnlineModelConfig ModelConfig = new();
    public string DecodingMethod = "greedy_search";
    public int MaxActivePaths = 4;
    public int EnableEndpoint;
    public float Rule1MinTrailingSilence = 2.4f;
    public float Rule2MinTrailingSilence = 1.2f;
    public float Rule3MinUtteranceLength = 20f;
    public string HotwordsFile = "";
    public float HotwordsScore = 1.5f;
}

public class SileroVadModelConfig
{
    public string Model = "";
    public float Threshold = 0.5f;
    public float MinSilenceDuration = 0.5f;
    public float MinSpeechDuration = 0.25f;
    public float MaxSpeechDuration = 5f;
    public int WindowSize = 512;
}

public class VadModelConfig
{
    public SileroVadModelConfig SileroVad = new();
    public int SampleRate = 16000;
    public int NumThreads = 1;
    public string Provider = "cpu";
    public int Debug;
}

internal static class ModelFiles
{
    /// <summary>Fails like a real engine loading a missing model file.</summary>
    public static void Require(params string?[] paths)
    {
        foreach (var path in paths)
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                throw new FileNotFoundException($"模型文件不存在: {path}", path);
    }
}
