/*
 * Holds the tagline, display name and id strings for the application.
 */
namespace FWordClient.Config;

/// <summary>应用常量（Tagline / Id / Name）。</summary>
internal static class AppInfo
{
    public const string Tagline = "话术禁用词实时提醒";
    public static string Name = "caltavel";
    public const string Id = "FWordClient";
}
