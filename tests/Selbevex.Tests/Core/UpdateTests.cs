/*
 * Checks the update helpers against one fixed package feed and one fixed clock, in a single test
 * whose steps share values. The newest release found in the feed becomes the offer, which is then
 * compared with beta builds, the installed version and changelog notes. The test then checks how a
 * beta install returns to a release, the cached beta-access gate with its fourteen-day grace
 * window, and how the running build's version text and stamp are read.
 */
using Selbevex.Core;

namespace Selbevex.Tests.Core;

public class UpdateTests
{
    [Fact]
    public void Update_offers_release_switch_and_the_beta_gate_decide_from_the_feed()
    {
        // Only 1.4.0 and 1.5.0 can count: 1.6.0 is a delta package, "junk" does not parse and 3 is
        // a number rather than a string, so the newest is 1.5.0.
        var feed = """{"Assets":[{"Version":"1.4.0","Type":"Full"},{"Version":"1.6.0","Type":"Delta"},{"Version":"1.5.0"},{"Version":"junk"},{"Version":3}]}""";
        var newest = UpdateChannels.NewestInPackageFeed(feed);
        Assert.Equal("1.5.0", newest);
        // The beta 1.5.0-beta is not newer than the 1.5.0 release, so the release is offered even
        // with betas allowed.
        var offer = UpdateChannels.Choose(newest, "1.5.0-beta", includeBetas: true);
        Assert.Equal(new UpdateOffer("1.5.0", UpdateChannel.Release), offer);
        // A newer beta wins when betas are allowed and its label gets a " (beta)" suffix; Choose
        // returns a nullable, hence Value.
        var beta = UpdateChannels.Choose(newest, "1.6.0-beta", includeBetas: true).Value;
        Assert.Equal(("1.6.0-beta (beta)", true), (beta.Label, beta.IsBeta));
        // With betas switched off, the newer beta is ignored and the release offer comes back.
        Assert.Equal(offer, UpdateChannels.Choose(newest, "1.6.0-beta", includeBetas: false));
        // An unreadable release and no beta give no offer at all.
        Assert.Null(UpdateChannels.Choose("nope", null, true));
        Assert.True(UpdateChannels.IsUpdate(offer, "1.4.2"));
        Assert.False(UpdateChannels.IsUpdate(offer, "1.5.0"));
        // Malformed JSON yields null instead of an exception.
        Assert.Null(UpdateChannels.NewestInPackageFeed("{"));
        var notes = new[] { new ChangelogEntry("1.4.0", "a"), new ChangelogEntry("1.5.0", "b"), new ChangelogEntry("1.4.5", "dev only", false), new ChangelogEntry("1.6.0", "c") };
        // From an installed 1.4.2, only notes newer than that and no newer than the 1.5.0 offer
        // count: 1.4.0 is older, 1.6.0 is beyond the offer and 1.4.5 is not user-facing, which
        // leaves "b".
        Assert.Equal(["b"], UpdateChannels.WhatYouWouldGet(notes, "1.4.2", offer, userFacingOnly: true).Select(e => e.Text));
        Assert.Empty(UpdateChannels.WhatYouWouldGet(notes, "1.4.2", null, true));

        // Leaving the beta: where the release comes from, and which packages are too new for it.
        Assert.Equal([ReleaseSwitchMode.GoToWebRelease, ReleaseSwitchMode.Looking, ReleaseSwitchMode.Unavailable, ReleaseSwitchMode.SwitchInPlace, ReleaseSwitchMode.DownloadInstaller],
            new[] { ReleaseSwitch.Mode(true, null, false, true), ReleaseSwitch.Mode(false, null, false, true), ReleaseSwitch.Mode(false, "x", true, true), ReleaseSwitch.Mode(false, "1.5", true, true), ReleaseSwitch.Mode(false, "1.5", true, false) });
        // Packages newer than the 1.5.0 release are removed, here 1.6.0-beta and 2.0; an equal
        // version stays, and neither the unnamed entry nor the unparseable "junk" is listed.
        Assert.Equal(["b", "c"], ReleaseSwitch.PackagesToRemove([("a", "1.5.0"), ("b", "1.6.0-beta"), ("", "9"), ("c", "2.0"), ("d", "junk")], "1.5.0"));

        // The beta gate: a live answer wins, a cached yes lasts fourteen days, a future stamp or none gets nothing.
        var now = new DateTime(2024, 6, 15, 12, 0, 0, DateTimeKind.Utc);
        Assert.Equal(BetaGate.Decision.NotGated, BetaGate.Decide(false, false, false, null, now));
        // A live no blocks even though a fresh cached yes exists.
        Assert.Equal(BetaGate.Decision.Blocked, BetaGate.Decide(true, false, true, now, now));
        // Exactly fourteen days after the cached yes still allows, so the limit is inclusive.
        Assert.Equal(BetaGate.Decision.Allow, BetaGate.Decide(true, null, true, now.AddDays(-14), now));
        Assert.Equal(BetaGate.Decision.Expired, BetaGate.Decide(true, null, true, now.AddDays(-14.01), now));
        // A stamp in the future counts as expired, not as fresh.
        Assert.Equal(BetaGate.Decision.Expired, BetaGate.Decide(true, null, true, now.AddMinutes(1), now));
        Assert.Equal(BetaGate.Decision.Blocked, BetaGate.Decide(true, null, false, now, now));
        // After 1.5 days, 12.5 days of grace remain and 12 is reported; a future stamp reports 0.
        Assert.Equal((12, 0), (BetaGate.GraceDaysLeft(now.AddDays(-1.5), now), BetaGate.GraceDaysLeft(now.AddDays(1), now)));
        // A stamp with no offset is taken as UTC, and its Kind is set to UTC.
        Assert.True(BetaGate.TryReadStamp("2024-06-01T10:00:00", out var stamp) && stamp == new DateTime(2024, 6, 1, 10, 0, 0, DateTimeKind.Utc) && stamp.Kind == DateTimeKind.Utc);
        // An offset is folded in: 10:00 at +02:00 becomes 08:00 UTC.
        Assert.True(BetaGate.TryReadStamp("2024-06-01T10:00:00+02:00", out stamp) && stamp == new DateTime(2024, 6, 1, 8, 0, 0, DateTimeKind.Utc));
        Assert.False(BetaGate.TryReadStamp(" ", out _));
        // A false first argument denies access even with both a live and a cached yes; a cached
        // yes three days old grants it.
        Assert.False(UpdateChannels.HasBetaAccess(false, true, true, now, now));
        Assert.True(UpdateChannels.HasBetaAccess(true, null, true, now.AddDays(-3), now));

        // The running build's version and stamp.
        Assert.Equal(("2.1.0-beta", new DateTime(2024, 5, 1, 0, 0, 0, DateTimeKind.Utc)), AppVersionInfo.Parse("2.1.0-beta+2024-05-01.abc", new Version(2, 1)));
        // Text without a '+' part, next to an assembly version whose last two parts are zero,
        // gives "dev" and no stamp.
        Assert.Equal(("dev", null), AppVersionInfo.Parse("1.0.0", new Version(1, 0, 0, 0)));
        // With no informational text, the four-part assembly version becomes the label and its
        // last two parts give the stamp: 21600 two-second steps are 43,200 seconds, the noon in
        // the expected value.
        Assert.Equal(("1.0.9000.21600", new DateTime(2024, 8, 22, 12, 0, 0, DateTimeKind.Utc)), AppVersionInfo.Parse("", new Version(1, 0, 9000, 21600)));
        // A '+' part that is not a date keeps the version and gives no stamp.
        Assert.Equal(("3.2", (DateTime?)null), AppVersionInfo.Parse("3.2+notadate", new Version(3, 2)));
        // IsBeta ignores surrounding spaces and letter case.
        Assert.True(AppVersionInfo.IsBeta(" 2.1-BETA "));
    }
}
