namespace FWordClient.Config;

/// <summary>数据目录(用户 AppData 下,以 AppInfo.Id 命名)。</summary>
internal static class Paths
{
    /// <summary>旧版本放在程序目录旁的数据文件 / 目录。</summary>
    private static readonly string[] LegacyFiles = { "config.json", "keywords.json", "hits.db" };
    private static readonly string[] LegacyDirs = { "clips", "transcripts", "logs" };

    public static string DataDir
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppInfo.Id);
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static string InData(string relativePath) => Path.Combine(DataDir, relativePath);

    /// <summary>把旧布局留在程序目录的数据搬进数据目录;数据目录已有的不覆盖。</summary>
    public static void MigrateLegacyData() => MigrateFrom(AppDomain.CurrentDomain.BaseDirectory);

    internal static void MigrateFrom(string oldDir)
    {
        var dataDir = DataDir;
        foreach (var name in LegacyFiles)
        {
            string from = Path.Combine(oldDir, name), to = Path.Combine(dataDir, name);
            if (File.Exists(from) && !File.Exists(to)) File.Move(from, to);
        }
        foreach (var name in LegacyDirs)
        {
            string from = Path.Combine(oldDir, name), to = Path.Combine(dataDir, name);
            if (Directory.Exists(from) && !Directory.Exists(to)) Directory.Move(from, to);
        }
    }
}
