using System.Runtime.CompilerServices;

namespace FWordClient.Tests;

/// <summary>
/// The data folder (XDG_CONFIG_HOME), the user registry (HOME) and the machine registry (MONO_REGISTRY_PATH)
/// of the test host are private folders set by test.runsettings and emptied before each run (the
/// EmptyTestHome target); this refuses to run the tests against the real ones.
/// </summary>
internal static class TestEnv
{
    public const string Home = "/tmp/fword-tests-home";

    [ModuleInitializer]
    internal static void Init()
    {
        if (Environment.GetEnvironmentVariable("HOME") != Home)
            throw new InvalidOperationException("Run the tests with test.runsettings (dotnet test does): HOME must be " + Home);
    }
}
