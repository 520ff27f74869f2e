namespace Backoffice.Domain.Common.Primitives;

/// <summary>
/// Error with a stable code (shown as the problem title) and a readable description. Being a
/// record, two errors compare equal when code, description and type match, so
/// <c>error != Error.None</c> tells a real error from the absence of one.
/// </summary>
public sealed record Error(string Code, string Description, ErrorType Type)
{
    public static readonly Error None = new(string.Empty, string.Empty, ErrorType.Failure);

    public static Error Validation(string code, string description) =>
        new(code, description, ErrorType.Validation);

    public static Error NotFound(string code, string description) =>
        new(code, description, ErrorType.NotFound);

    public static Error Conflict(string code, string description) =>
        new(code, description, ErrorType.Conflict);

    public static Error Problem(string code, string description) =>
        new(code, description, ErrorType.Problem);

    public static Error Unauthorized(string code, string description) =>
        new(code, description, ErrorType.Unauthorized);
}
