namespace Backoffice.Domain.Common.Primitives;

/// <summary>
/// Category of an <see cref="Error"/>; the API turns it into the HTTP status of the problem
/// response.
/// </summary>
public enum ErrorType
{
    Failure = 0,
    Validation = 1,
    NotFound = 2,
    Conflict = 3,
    Problem = 4,
    Unauthorized = 5,
    Forbidden = 6
}
