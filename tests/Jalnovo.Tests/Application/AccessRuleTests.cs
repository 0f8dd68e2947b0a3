/*
 * Unit tests for access rules that need no database. They cover PIN shape and simplicity, which
 * staff tier may manage or assign another, problems in the permission grid, lockouts after wrong
 * pairing codes and failed sign-ins, refusal of licence keys and update packages signed by
 * untrusted keys, and version comparison. The time-based tests use a clock subclass of
 * TimeProvider whose Now field the test sets, so windows and blocks are crossed by moving that
 * field instead of waiting. Services are built with null! for dependencies the tested path must
 * not reach, so each such test relies on the refusal coming before those are used.
 */
using System.Security.Cryptography;
using Jalnovo.Application.Auth;
using Jalnovo.Application.Roles;
using Jalnovo.Application.Setup;
using Jalnovo.Application.Terminals;
using Jalnovo.Application.Updates;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.People;
using Jalnovo.Licensing;
using static Jalnovo.Domain.People.PermissionValue;

namespace Jalnovo.Tests.Application;

/// <summary>Sign-in, staff, roles, licence and update rules that need no database. No test here makes a
/// key that a trusted licence or update check accepts.</summary>
public class AccessRuleTests
{
    /// <summary>
    /// A fixed instant shared by the clock-driven tests, so each expected lock end can be computed
    /// from it exactly.
    /// </summary>
    private static readonly DateTimeOffset At = new(2026, 12, 1, 9, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// GetUtcNow returns whatever the test last put in Now, so the code under test sees time move
    /// only when the test moves it.
    /// </summary>
    private sealed class Clock(DateTimeOffset now) : TimeProvider
    {
        public DateTimeOffset Now = now;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    /// <summary>
    /// A null code means the PIN must pass both the shape check and the simplicity check; otherwise
    /// the named DomainException code is expected. The PIN that ends in 9 and goes on with 0
    /// passes, because a run must step by one without wrapping from 9 to 0.
    /// </summary>
    [Theory]
    [InlineData("2580", null)]
    [InlineData("908172", null)]
    [InlineData("8901", null)]                  // digits don't wrap round: not a run
    [InlineData("123", "pin_invalid")]
    [InlineData("1234567", "pin_invalid")]
    [InlineData("12a4", "pin_invalid")]
    [InlineData("١٢٣٤", "pin_invalid")]         // digits, but not ASCII ones
    [InlineData("0000", "pin_too_simple")]
    [InlineData("6789", "pin_too_simple")]
    [InlineData("543210", "pin_too_simple")]
    public async Task A_pin_is_4_to_6_digits_and_no_obvious_pattern(string pin, string? code)
    {
        if (code is null) { Assert.True(Pin.IsWellFormed(pin) && !Pin.IsTooSimple(pin)); return; }
        // The shape rules are refused before the uniqueness lookup, so no database is reached.
        var ex = await Assert.ThrowsAsync<DomainException>(() => new PinRules(null!, null!).Check(pin, null, default));
        Assert.Equal(code, ex.Code);
    }

    /// <summary>
    /// The columns are the actor's role, whether the actor's role holds staff.manage, the target's
    /// role, whether the target's role holds it, and the expected answer. A designed role counts as
    /// a manager only with staff.manage, and a built-in staff role stays staff even with it.
    /// </summary>
    [Theory]
    [InlineData("admin", false, "admin", false, true)]
    [InlineData("supervisor", false, "waiter", false, true)]
    [InlineData("supervisor", false, "supervisor", false, false)]
    [InlineData("supervisor", false, "admin", false, false)]
    [InlineData("supervisor", false, null, false, true)]       // a designed role without staff.manage is staff
    [InlineData("supervisor", false, null, true, false)]       // ... with it, a manager
    [InlineData("Bar lead", true, "cashier", false, true)]
    [InlineData("cashier", true, "waiter", false, false)]      // a built-in staff role stays staff
    [InlineData(null, false, "cashier", false, false)]
    public void Admin_manages_anyone_and_a_manager_only_staff(string? actor, bool actorManages, string? target, bool targetManages, bool may)
    {
        // Both sides are first reduced to a tier. The same tier pair must then give the same
        // answer for managing a person and for assigning them the role, so the two checks cannot
        // disagree.
        StaffTier actorTier = StaffRules.TierOf(actor, actorManages), targetTier = StaffRules.TierOf(target, targetManages);
        Assert.Equal(may, StaffRules.CanManage(actorTier, targetTier));
        Assert.Equal(may, StaffRules.CanAssign(actorTier, targetTier));
    }

    /// <summary>
    /// Builds one role's permission cells from key and value pairs. No pairs gives a role with no
    /// permission set at all.
    /// </summary>
    private static Dictionary<string, PermissionValue> Cells(params (string Key, PermissionValue Value)[] cells) =>
        cells.ToDictionary(c => c.Key, c => c.Value);

    /// <summary>
    /// Runs the grid check with only the given role treated as held by staff, and returns the
    /// offending permission keys sorted so that assertions compare in a fixed order.
    /// </summary>
    private static List<string> Problems(Guid staffed, params (Guid Role, Dictionary<string, PermissionValue> Cells)[] grid) =>
        [.. PermissionGrid.Problems(grid.ToDictionary(g => g.Role, g => g.Cells), [staffed]).Keys.Order()];

    [Fact]
    public void The_grid_keeps_someone_active_who_manages_and_someone_who_can_approve()
    {
        // Only the staffed role counts. The second assertion shows that a role nobody holds cannot
        // keep the managing permissions covered, even when it has them all.
        Guid staffed = Guid.NewGuid(), empty = Guid.NewGuid();
        var boss = Cells(("permissions.manage", Allowed), ("staff.manage", Allowed));
        var asks = Cells(("permissions.manage", Allowed), ("staff.manage", Allowed), ("order.void", NeedsApproval));

        Assert.Empty(Problems(staffed, (staffed, boss), (empty, Cells())));
        Assert.Equal(["permissions.manage", "staff.manage"], Problems(staffed, (staffed, Cells()), (empty, boss)));
        // A permission set to NeedsApproval is reported while no staffed role holds it as Allowed,
        // since then nobody active could approve the request.
        Assert.Equal(["order.void"], Problems(staffed, (staffed, asks)));
        var approves = Cells(("permissions.manage", Allowed), ("staff.manage", Allowed), ("order.void", Allowed));
        // Once the staffed role holds order.void outright, another role may be set to ask for
        // approval on it.
        Assert.Empty(Problems(staffed, (staffed, approves), (empty, Cells(("order.void", NeedsApproval)))));
    }

    [Fact]
    public void Five_wrong_pairing_codes_within_five_minutes_block_that_user_for_five_minutes()
    {
        // Four failures, then four more a full window later: the first four have aged out, so only
        // four count and the user is still allowed. The fifth failure within the window throws,
        // and the block runs from the clock's current time.
        var clock = new Clock(At);
        var guard = new PairingGuard(clock);
        Guid anna = Guid.NewGuid(), bob = Guid.NewGuid();
        for (var i = 0; i < 4; i++) guard.Wrong(anna);
        clock.Now += PairingGuard.Window;                      // those four no longer count
        for (var i = 0; i < 4; i++) guard.Wrong(anna);
        guard.EnsureAllowed(anna);

        var locked = Assert.Throws<LoginLockedException>(() => guard.Wrong(anna));

        Assert.Equal(clock.Now + PairingGuard.Block, locked.Until);
        Assert.Throws<LoginLockedException>(() => guard.EnsureAllowed(anna));
        // The block is kept per user, so a different id is unaffected.
        guard.EnsureAllowed(bob);
        clock.Now += PairingGuard.Block;
        // Exactly Block after the lock began, the user is allowed again, so the moment the block
        // ends already counts as free.
        guard.EnsureAllowed(anna);
    }

    [Fact]
    public void Ten_failed_sign_ins_lock_the_account_and_the_address_until_the_oldest_leaves_the_window()
    {
        var clock = new Clock(At);
        var throttle = new LoginThrottle(clock);
        // The key is built from the trimmed name without regard to case, so failures recorded
        // under a differently spaced spelling count against the same account.
        string anna = LoginThrottle.UserKey(" Anna"), ip = LoginThrottle.IpKey("192.0.2.7");
        // Each failure is recorded against both the account key and the address key, thirty
        // seconds apart. Neither key is locked before the last pass of the loop.
        for (var i = 0; i < LoginThrottle.MaxFailures; i++)
        {
            Assert.Null(throttle.LockedUntil(anna, ip));
            throttle.Fail(LoginThrottle.UserKey("anna "), ip);
            clock.Now += TimeSpan.FromSeconds(30);
        }

        throttle.Fail(anna);                                    // an eleventh: anna reopens with her second

        // The account holds MaxFailures + 1 failures, so two must leave the window before fewer
        // than MaxFailures remain. The second failure, at thirty seconds, therefore sets the
        // lock's end.
        Assert.Equal(At + TimeSpan.FromSeconds(30) + LoginThrottle.Window, throttle.LockedUntil(anna, ip));
        // The address holds MaxFailures failures, so it frees once the first leaves at Window. A
        // key with no failures still reports that lock.
        Assert.Equal(At + LoginThrottle.Window, throttle.LockedUntil(LoginThrottle.UserKey("bob"), ip));   // same address
        // Clear drops the account's failures only, and the address stays locked until its own
        // window passes.
        throttle.Clear(anna);
        Assert.Null(throttle.LockedUntil(anna));
        clock.Now = At + LoginThrottle.Window;
        Assert.Null(throttle.LockedUntil(ip));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task A_licence_key_signed_by_an_untrusted_key_is_refused_before_anything_is_read(bool acceptTestKey)
    {
        // The key pair is brand new, so its public half is in no trusted set, while the payload
        // itself is well formed.
        var (forger, _) = LicenceKeys.NewKeyPair();
        var key = LicenceKeys.Issue(new LicencePayload("L-1", "Bar", "Standard", 3, At, null, null), forger);
        // acceptTestKey adds one public key to the trusted set. The forged key is refused either
        // way, before any of the null! dependencies is touched.
        var service = new LicenceService(null!, new LicenceOptions(acceptTestKey), null!, null!, null!, null!, new Clock(At));

        var ex = await Assert.ThrowsAsync<DomainException>(() => service.Enter(new EnterLicenceRequest(key), asSetup: true, default));

        Assert.Equal("licence_invalid", ex.Code);
        Assert.Equal(acceptTestKey ? 2 : 1, service.PublicKeys.Count());
    }

    /// <summary>
    /// Versions compare part by part as numbers, so 10 beats 9. A leading v, a pre-release suffix
    /// and build metadata are dropped, missing parts count as zero, and unreadable text counts as
    /// 0.0.0.
    /// </summary>
    [Theory]
    [InlineData("1.10.0", "1.9.0", 1)]
    [InlineData("2.0", "1.99.99", 1)]
    [InlineData("v1.2", "1.2.0", 0)]
    [InlineData("1.4.0-beta+7", "1.4.0", 0)]
    [InlineData("0.0.9", "0.1.0", -1)]
    [InlineData("1.2.3.4", "0.0.0", 0)]         // malformed counts as 0.0.0
    [InlineData("1..2", "0", 0)]
    public void Update_versions_compare_by_number_not_by_text(string a, string b, int sign) =>
        Assert.Equal(sign, Math.Sign(SemVer.Compare(a, b)));

    [Fact]
    public void Only_a_readable_version_below_the_minimum_turns_a_terminal_away()
    {
        // The minimum lies above 0.0.9 and at or below 0.1. A version that cannot be read, or is
        // null, is let through rather than refused.
        Assert.True(TerminalVersions.TooOld("0.0.9"));
        Assert.False(TerminalVersions.TooOld("0.1"));
        Assert.False(TerminalVersions.TooOld("junk"));
        Assert.False(TerminalVersions.TooOld(null));
    }

    [Fact]
    public async Task An_update_unsigned_signed_by_an_untrusted_key_or_altered_after_signing_is_refused()
    {
        var (signer, signerPublic) = LicenceKeys.NewKeyPair();        // a throwaway key nothing trusts
        byte[] package = [1, 2, 3, 4];
        var file = Path.GetTempFileName();
        await File.WriteAllBytesAsync(file, package);
        // The signature covers the version text and the lowercase hex SHA-256 of the package, so
        // altering either one breaks it.
        var sha = Convert.ToHexStringLower(SHA256.HashData(package));
        var signature = UpdateSignatures.Sign(signer, "1.4.0", sha);
        var otherSha = Convert.ToHexStringLower(SHA256.HashData([1, 2, 3, 5]));
        try
        {
            // ServerUpdates.Verify accepts only its own trusted keys, even with the test key
            // allowed. So a correctly formed signature from the throwaway key fails, and so does
            // an empty one.
            Assert.False(await ServerUpdates.Verify(file, "1.4.0", sha, signature, acceptTestKey: true, default));
            Assert.False(await ServerUpdates.Verify(file, "1.4.0", sha, "", acceptTestKey: true, default));
            Assert.False(UpdateSignatures.Verify(signerPublic, "1.4.1", sha, signature));        // version altered
            Assert.False(UpdateSignatures.Verify(signerPublic, "1.4.0", otherSha, signature));   // package altered
            // An arbitrary signature string gives false instead of throwing.
            Assert.False(UpdateSignatures.Verify(signerPublic, "1.4.0", sha, "bm90IGEgc2lnbmF0dXJl"));
        }
        finally { File.Delete(file); }
    }
}
