/*
 * Checks PinHasher built on ServerSecrets whose content root is a temporary folder. Creating a
 * second hasher over the same folder stands for a server restart, and the test checks that hashes
 * and lookups still match after it.
 */
using Jalnovo.Infrastructure;
using Jalnovo.Infrastructure.Security;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Options;

namespace Jalnovo.Tests.Infrastructure;

public sealed class SecurityTests
{
    [Fact]
    public void A_pin_hash_verifies_its_pin_only_and_the_lookup_outlives_a_restart_with_the_kept_pepper()
    {
        var folder = Path.Combine(Path.GetTempPath(), "jalnovo-" + Guid.NewGuid().ToString("N"));
        // Each call builds a new hasher over the same folder, so any secret the first one kept
        // there is read again by the next.
        PinHasher Start() => new(new ServerSecrets(Options.Create(new JalnovoOptions()), new HostingEnvironment { ContentRootPath = folder }));
        var hasher = Start();
        var hash = hasher.Hash("4821");

        Assert.True(hasher.Verify("4821", hash));
        Assert.False(hasher.Verify("4822", hash));
        Assert.False(hasher.Verify("4821", ""));
        // Hashing the same PIN twice gives different strings, yet each one verifies, while Lookup
        // gives the same value for a PIN across hashers.
        Assert.NotEqual(hash, hasher.Hash("4821"));
        Assert.Equal(hasher.Lookup("4821"), Start().Lookup("4821"));
        Assert.True(Start().Verify("4821", hash));
        Assert.NotEqual(hasher.Lookup("4821"), hasher.Lookup("4822"));
        Directory.Delete(folder, true);
    }
}
