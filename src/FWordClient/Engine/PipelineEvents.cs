namespace FWordClient.Engine;

/// <summary>一次关键词命中。</summary>
internal sealed class HitEventArgs : EventArgs
{
    public DateTime Time { get; init; }
    public string Keyword { get; init; } = "";
    public double Score { get; init; }
    public string Context { get; init; } = "";
    /// <summary>片段录音相对数据目录的路径('/' 分隔);未留存为 null。</summary>
    public string? ClipPath { get; init; }
}

/// <summary>音量条刷新:当前 RMS、有效门槛、是否被门拒绝。</summary>
internal sealed class LevelEventArgs : EventArgs
{
    public double Rms { get; init; }
    public double EffectiveThreshold { get; init; }
    public bool Gated { get; init; }
}
