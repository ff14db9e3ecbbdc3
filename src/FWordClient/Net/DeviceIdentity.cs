using Microsoft.Win32;

namespace FWordClient.Net;

/// <summary>本机标识:版本号、计算机名、Windows 机器 GUID(取不到时用计算机名兜底,兜底码不可用于绑定授权)。</summary>
internal static class DeviceIdentity
{
    public static string ClientVersion => typeof(DeviceIdentity).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public static string MachineName => Environment.MachineName;

    public static string MachineId
    {
        get
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                if (key?.GetValue("MachineGuid") is string guid && guid.Trim().Length > 0) return guid.Trim();
            }
            catch
            {
                // 无权限读注册表时走兜底
            }
            return "NAME-" + MachineName;
        }
    }
}
