using Jalnovo.Application.Common;

namespace Jalnovo.Application.Security;

/// <summary>
/// The caller's security context: the signed-in user and, for a device session, the
/// terminal it identifies as.
/// </summary>
public interface ICurrentSession
{
    /// <summary>The signed-in user, or <c>null</c> for anonymous.</summary>
    SessionUser? User { get; }

    /// <summary>The device's identity when it proves one; <c>null</c> otherwise.</summary>
    DeviceTerminal? Terminal { get; }

    /// <summary>Require a signed-in user, or throw <see cref="UnauthenticatedException"/>.</summary>
    SessionUser RequireUser() => User ?? throw new UnauthenticatedException("Please log in.");

    /// <summary>Require an identified terminal, or throw <see cref="UnauthenticatedException"/>.</summary>
    DeviceTerminal RequireTerminal()
        => Terminal ?? throw new UnauthenticatedException("This device is not a registered terminal.");
}
