/*
 * These tests cover how a licence's status and days left follow from its expiry, its trial flag,
 * the last time it was seen, and the current time. A paid licence is Active, then ExpiresSoon from
 * at least 14 days before expiry, then Grace from expiry through day 13, then Expired from day 14.
 */
using Jalnovo.Domain.Settings;

namespace Jalnovo.Tests.Domain;

public class LicencePolicyTests
{
    private static readonly DateTimeOffset Expiry = new(2027, 6, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// A null expiry means the licence does not run out: its status is Active and it has no days
    /// left to count.
    /// </summary>
    private static Licence Paid(DateTimeOffset? expires = null, bool trial = false) =>
        new() { Key = "", BusinessName = "Bar", Edition = "Standard", ExpiresAt = expires, IsTrial = trial };

    [Theory]
    [InlineData(-30, LicenceStatus.Active)]
    [InlineData(-14, LicenceStatus.ExpiresSoon)]
    [InlineData(-1, LicenceStatus.ExpiresSoon)]
    [InlineData(0, LicenceStatus.Grace)]
    [InlineData(13, LicenceStatus.Grace)]
    [InlineData(14, LicenceStatus.Expired)]
    public void A_paid_licence_warns_then_has_a_grace_period_then_expires(int daysFromExpiry, LicenceStatus status) =>
        Assert.Equal(status, LicencePolicy.Status(Paid(Expiry), Expiry.AddDays(daysFromExpiry)));

    [Fact]
    public void A_trial_stays_trial_until_its_expiry_and_no_licence_is_none()
    {
        Assert.Equal(LicenceStatus.Trial, LicencePolicy.Status(Paid(Expiry, trial: true), Expiry.AddDays(-1)));
        // A trial past its expiry moves into Grace, as a paid licence does.
        Assert.Equal(LicenceStatus.Grace, LicencePolicy.Status(Paid(Expiry, trial: true), Expiry.AddDays(1)));
        Assert.Equal(LicenceStatus.Active, LicencePolicy.Status(Paid(), Expiry));
        Assert.Equal(LicenceStatus.None, LicencePolicy.Status(null, Expiry));
    }

    [Fact]
    public void A_clock_set_back_gains_nothing()
    {
        var licence = Paid(Expiry);
        // The licence was last seen 20 days after expiry. A current time 100 days before expiry
        // then earns no extra time: the status is Expired with 0 days left.
        licence.LastSeenAt = Expiry.AddDays(20);

        Assert.Equal(LicenceStatus.Expired, LicencePolicy.Status(licence, Expiry.AddDays(-100)));
        Assert.Equal(0, LicencePolicy.DaysLeft(licence, Expiry.AddDays(-100)));
    }

    [Fact]
    public void Days_left_round_up_and_stop_at_zero()
    {
        // One hour left counts as 1 day, and 29.5 days as 30. Past expiry the count is 0, and
        // without an expiry it is null.
        Assert.Equal(1, LicencePolicy.DaysLeft(Paid(Expiry), Expiry.AddHours(-1)));
        Assert.Equal(30, LicencePolicy.DaysLeft(Paid(Expiry), Expiry.AddDays(-29.5)));
        Assert.Equal(0, LicencePolicy.DaysLeft(Paid(Expiry), Expiry.AddDays(3)));
        Assert.Null(LicencePolicy.DaysLeft(Paid(), Expiry));
    }
}
