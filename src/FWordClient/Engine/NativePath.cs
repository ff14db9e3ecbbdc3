using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace FWordClient.Engine;

/// <summary>
/// 原生 ONNX 运行时(SherpaOnnx)的 ASCII 安全路径工具。
///
/// 背景:把程序放在带中文的目录(如 D:\人工智能项目\语境卫士…)下时,
/// 原生库对非 ASCII 模型路径的处理并不可靠,表现为 ONNX 解析报 "bad proto"。
/// 因此凡是交给原生库的模型文件路径都必须是纯 ASCII:
/// 自然 ASCII 直接用;含中文时优先取 8.3 短文件名(取决于系统是否允许生成短文件名),
/// 取不到再把文件复制到 ProgramData 下的 ASCII 目录。
/// </summary>
internal static class NativePath
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int GetShortPathName(string longPath, StringBuilder shortPath, int bufferSize);

    /// <summary>字符串是否纯 ASCII（0–127）。</summary>
    public static bool IsAscii(string s)
    {
        // Null or empty counts as ASCII and is returned as is by Safe.
        if (string.IsNullOrEmpty(s)) return true;
        foreach (char c in s)
            if (c > 127) return false;
        return true;
    }

    /// <summary>
    /// 返回可安全交给原生 ONNX 加载的路径（纯 ASCII）；找不到有效短路径则返回 null。
    /// </summary>
    public static string? Safe(string path)
    {
        if (string.IsNullOrEmpty(path)) return path;
        if (IsAscii(path)) return path;
        var sb = new StringBuilder(1024);
        // Return 0 means failure; a value at or above the capacity means the buffer was too small,
        // and both fall through to null.
        int len = GetShortPathName(path, sb, sb.Capacity);
        if (len > 0 && len < sb.Capacity)
        {
            var shortPath = sb.ToString();
            // A short name can still be non-ASCII when 8.3 names are not generated for that
            // volume.
            if (IsAscii(shortPath)) return shortPath;
        }
        return null;
    }

    /// <summary>ASCII 后备目录（ProgramData\FWordClient\&lt;子目录&gt;）；本身非 ASCII 时返回 null。</summary>
    public static string? AsciiFallbackDir(string subFolder)
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "FWordClient", subFolder);
        // ProgramData itself may lie under a non-ASCII path, in which case copying cannot help.
        return IsAscii(dir) ? dir : null;
    }

    /// <summary>
    /// 将文件路径解析为可交给原生库的 ASCII 安全路径：纯 ASCII 原样返回；
    /// 含中文时优先取 8.3 短文件名；短名不可用则复制到 %ProgramData%\FWordClient\&lt;fallbackSub&gt;。
    /// </summary>
    public static string ResolveFile(string fullPath, string fallbackSub)
    {
        var safe = Safe(fullPath);
        if (safe != null) return safe;
        var dir = AsciiFallbackDir(fallbackSub)
                  ?? throw new InvalidOperationException(
                      "程序所在路径含中文且系统禁用了 8.3 短文件名,识别引擎无法加载模型。\r\n"
                      + "请把程序安装到不含中文的目录(如 D:\\DrataviaTech)。");
        return CopyToAscii(fullPath, dir);
    }

    /// <summary>复制到 ASCII 目录并返回目标路径（目标已存在且大小相同则跳过复制）。</summary>
    public static string CopyToAscii(string sourceFile, string targetDir)
    {
        Directory.CreateDirectory(targetDir);
        var target = Path.Combine(targetDir, Path.GetFileName(sourceFile));
        var src = new FileInfo(sourceFile);
        var dst = new FileInfo(target);
        // Size is the only check; a same-sized but changed source file is not recopied.
        if (!dst.Exists || dst.Length != src.Length)
            File.Copy(sourceFile, target, overwrite: true);
        return target;
    }
}
