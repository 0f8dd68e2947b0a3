/*
 * Holds a user name and password together as one immutable record, compared by value.
 */
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Common;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.People;

namespace Jalnovo.Application.Auth;

public sealed record AdminLoginRequest(string UserName, string Password);
