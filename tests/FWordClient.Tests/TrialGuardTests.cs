/*
 * Calls TrialGuard.Check with chosen UTC times against a cleared registry key and checks when it
 * reports Active, ClockTampered or Expired and how many days remain.
 */
using FWordClient.Config;
using Microsoft.Win32;
using static FWordClient.Config.TrialGuard;

namespace FWordClient.Tests;

public class TrialGuardTests
{
    [Fact]
    public void TrialStatesFollowStartAndLastSeen()
    {
        // Deleting the key, without failing if absent, makes t0 the first check, which starts the
        // trial with all TrialDays left.
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\FWordClient\Trial", false);
        var t0 = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        Assert.Equal(State.Active, Check(t0, out int days));
        Assert.Equal(TrialDays, days);
        Assert.Equal(State.Active, Check(t0.AddDays(14.5), out days));
        Assert.Equal(1, days);
        // Within the tolerance a small step back is no tampering.
        Assert.Equal(State.Active, Check(t0.AddDays(14.5).AddMinutes(-4), out _));

        Assert.Equal(State.ClockTampered, Check(t0.AddDays(1), out days));
        Assert.Equal(14, days);
        // The turned-back check must not lower the last-seen mark.
        Assert.Equal(State.ClockTampered, Check(t0.AddDays(1), out _));

        Assert.Equal(State.Expired, Check(t0.AddDays(TrialDays), out days));
        Assert.True(days <= 0);
    }
}
