using System.Text.Json;
using System.Text.Json.Serialization;
using FWordClient.Engine;

namespace FWordClient.Config;

/// <summary>数据目录下的 config.json;没有文件时用默认值(不写文件,首次运行由 Program 判定后保存)。</summary>
internal class AppSettings
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static string FilePath => Paths.InData("config.json");

    /// <summary>非空时替换程序显示名。</summary>
    public string BrandName { get; set; } = "";
    /// <summary>enterprise = 企业版(经管理端授权,有试用期);personal = 个人版(直连授权服务器)。</summary>
    public string Edition { get; set; } = "enterprise";
    [JsonIgnore] public bool IsPersonal => string.Equals(Edition, "personal", StringComparison.OrdinalIgnoreCase);
    /// <summary>个人版没有试用期,直接找云端授权。</summary>
    [JsonIgnore] public bool HasTrial => !IsPersonal;
    /// <summary>个人版直连的授权服务器。</summary>
    public LicenseSettings License { get; set; } = new();

    public string ModelDir { get; set; } = "";
    public string SenseVoiceModelDir { get; set; } = "";
    public string VadModelPath { get; set; } = "";
    public bool UseSenseVoice { get; set; } = true;
    public int NumThreads { get; set; } = 2;

    public double RmsThreshold { get; set; } = 0.01;
    public double RelativeGateRatio { get; set; } = 0.5;
    public double GateReleaseSeconds { get; set; } = 1.5;
    public double GateResetSeconds { get; set; } = 1.2;
    public double CooldownSeconds { get; set; } = 5;

    public double VadThreshold { get; set; } = 0.5;
    public double VadSilenceSeconds { get; set; } = 0.5;
    public double VadMinSpeechSeconds { get; set; } = 0.25;
    public double MaxSegmentSeconds { get; set; } = 10;
    public double SegmentOverlapSeconds { get; set; } = 1;

    public bool SaveClips { get; set; }
    public double ClipPreSeconds { get; set; } = 5;
    public double ClipPostSeconds { get; set; } = 5;
    public int ClipRetentionDays { get; set; } = 30;
    public bool LogTranscripts { get; set; }

    public int MicDeviceIndex { get; set; }
    public MatcherOptions Matching { get; set; } = new();
    public bool EnableHotwords { get; set; } = true;
    public float HotwordsScore { get; set; } = 1.5f;

    public bool EnableGlow { get; set; } = true;
    public bool EnablePopup { get; set; } = true;
    public bool EnableSound { get; set; } = true;
    /// <summary>BottomRight / TopCenter / TopRight</summary>
    public string AlertPosition { get; set; } = "BottomRight";
    public int AlertRepeatCount { get; set; } = 1;
    public double AlertRepeatIntervalSeconds { get; set; } = 3;

    public bool UploadHits { get; set; } = true;
    public bool UploadHitContext { get; set; }
    public bool AutoStart { get; set; } = true;
    public bool MinimizeToTray { get; set; } = true;
    public string ServerUrl { get; set; } = "";
    public string OperatorName { get; set; } = "";
    public bool OperatorNamePrompted { get; set; }

    private static string ProgramDir => AppDomain.CurrentDomain.BaseDirectory;

    public string ResolveModelDir() =>
        string.IsNullOrWhiteSpace(ModelDir) ? Path.Combine(ProgramDir, "model") : ModelDir;

    public string ResolveSenseVoiceDir() =>
        string.IsNullOrWhiteSpace(SenseVoiceModelDir) ? Path.Combine(ProgramDir, "model", "sensevoice") : SenseVoiceModelDir;

    public string ResolveVadModelPath() =>
        string.IsNullOrWhiteSpace(VadModelPath) ? Path.Combine(ProgramDir, "model", "silero_vad.onnx") : VadModelPath;

    public static AppSettings Load()
    {
        if (!File.Exists(FilePath)) return new AppSettings();
        return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), JsonOptions) ?? new AppSettings();
    }

    public void Save() => File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOptions));
}

/// <summary>SupabaseLicenseClient 的构造参数;默认全空 = 未配置授权服务。</summary>
internal class LicenseSettings
{
    public string BaseUrl { get; set; } = "";
    public string ApiKey { get; set; } = "";
    public string ProductSlug { get; set; } = "";
    public string RelayUrl { get; set; } = "";
}
