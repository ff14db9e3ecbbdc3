namespace FWordClient.Engine;

/// <summary>
/// 离麦/近场双模能量门(纯逻辑)：<b>绝对地板 + 跟随当前说话者电平</b>。
/// 有效阈值 = max(floor, ratio × 语音电平)。尚无语音时电平为 0(用地板);
/// 放行的块把电平刷新为出现过的最大 RMS,之后电平按半衰期指数衰减。
/// <b>近场(大声)</b>说话时门槛 = 比例 × 大声电平 → 只过大声;<b>离麦(小声)</b>时门槛 = 地板。
/// 静音持续时长见 <see cref="GatedSeconds"/>,供调用方决定何时 Reset。
/// </summary>
internal sealed class NearFieldGate
{
    private readonly double _floor;
    private readonly double _ratio;
    private readonly double _releaseHalfLifeSec; // 语音电平衰减的半衰期(秒)
    private double _speechLevel;   // 语音电平(0 = 尚无语音，用地板)
    private double _gatedSeconds;  // 已连续被门拒绝的秒数
    private double _lastGate;      // 最近一次计算的有效阈值(供 UI 电平条标"门槛"刻度)

    public NearFieldGate(double floor, double ratio, double releaseHalfLifeSec = 1.5)
    {
        // Negative settings are clamped; a floor of 0 with no speech level passes every block.
        _floor = Math.Max(0, floor);
        _ratio = Math.Max(0, ratio);
        // Lower bound keeps the decay exponent finite; e.g. half-life 1.5 s and a 0.1 s block
        // multiply the level by 0.5^(1/15) ≈ 0.955.
        _releaseHalfLifeSec = Math.Max(0.05, releaseHalfLifeSec);
        _lastGate = _floor;
    }

    public double GatedSeconds => _gatedSeconds;
    public double EffectiveThreshold => _lastGate;

    /// <param name="rms">当前块 RMS。</param>
    /// <param name="blockSeconds">该块时长(秒)，用来衰减电平与累计静音时长。</param>
    /// <returns>true = 放行(>= 有效阈值)；false = 被拒。每块调用一次。</returns>
    public bool Push(double rms, double blockSeconds)
    {
        // 语音电平按半衰期指数衰减
        if (_speechLevel > 0)
            _speechLevel *= Math.Pow(0.5, blockSeconds / _releaseHalfLifeSec);
        // E.g. floor 0.01, ratio 0.5, level 0.2 gives threshold 0.1, so a block at RMS 0.05 is
        // rejected.
        var effectiveThreshold = Math.Max(_floor, _ratio * _speechLevel);
        _lastGate = effectiveThreshold;
        if (rms >= effectiveThreshold)
        {
            // Level only rises on passed blocks; rejected blocks never raise the threshold.
            if (rms > _speechLevel) _speechLevel = rms;   // 新最高刷新,门槛跟随
            _gatedSeconds = 0;
            return true;
        }
        // Accumulates only while rejected; any passed block resets it to 0.
        _gatedSeconds += blockSeconds;
        return false;
    }
}
