using Backoffice.Domain.Common.Primitives;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Backoffice.API.ApiResponses;

/// <summary>
/// Turns a failed result into a ProblemDetails response. The Title is the error code, so clients
/// identify the error by a stable code; the status follows the error type.
/// </summary>
public static class ApiResults
{
    public static IActionResult Problem(Result result)
    {
        var status = result.Error.Type switch
        {
            ErrorType.Validation => StatusCodes.Status400BadRequest,
            ErrorType.Unauthorized => StatusCodes.Status401Unauthorized,
            ErrorType.Forbidden => StatusCodes.Status403Forbidden,
            ErrorType.NotFound => StatusCodes.Status404NotFound,
            ErrorType.Conflict => StatusCodes.Status409Conflict,
            _ => StatusCodes.Status500InternalServerError
        };

        var problemDetails = new ProblemDetails
        {
            Title = result.Error.Code,
            Detail = result.Error.Description,
            Status = status
        };

        return new ObjectResult(problemDetails)
        {
            StatusCode = status
        };
    }
}
