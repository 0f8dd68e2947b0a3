namespace Jalnovo.Domain.Common;

/// <summary>Thrown by domain services; mapped to a JSON problem response at the API edge.</summary>
public class DomainException : Exception
{
    /// <summary>
    /// Code is optional and left null when not given; the message alone still carries the error.
    /// </summary>
    public DomainException(string message, string? code = null) : base(message) => Code = code;
    public string? Code { get; }
}
