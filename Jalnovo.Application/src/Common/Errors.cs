namespace Jalnovo.Application.Common;

/// <summary>
/// Thrown when a requested record does not exist.
/// </summary>
public class NotFoundException : Exception
{
    public NotFoundException(string message) : base(message)
    {
    }
}

/// <summary>
/// Thrown when the request clashes with the current state, such as opening a day that is already
/// open.
/// </summary>
public class ConflictException : Exception
{
    /// <summary>A stable key the page turns into the exact sentence to show.</summary>
    public string? Code { get; }

    public ConflictException(string message, string? code = null) : base(message) => Code = code;
}

/// <summary>
/// Thrown when the user lacks a permission; Code tells the page which refusal to show.
/// </summary>
public class ForbiddenException : Exception
{
    public string Code { get; }

    public ForbiddenException(string message, string code) : base(message) => Code = code;
}

/// <summary>
/// Thrown when there is no signed-in user.
/// </summary>
public class UnauthenticatedException : Exception
{
    public UnauthenticatedException(string message) : base(message)
    {
    }
}

/// <summary>Many invalid fields at once; the UI maps each to an inline error.</summary>
public class FieldErrorsException : Exception
{
    public IReadOnlyDictionary<string, string> Errors { get; }

    public FieldErrorsException(IReadOnlyDictionary<string, string> errors,
        string message = "Some values need fixing.") : base(message) => Errors = errors;
}
