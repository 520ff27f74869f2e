namespace Backoffice.Domain.Common.Primitives;

/// <summary>
/// The controllers import it under the alias <c>ResultExtensions</c>; the matching over
/// <see cref="Result"/> itself is <see cref="Result.Match{TOut}"/>, an instance
/// member, so it is found even where this namespace is not imported.
/// </summary>
public static class ResultExtensions
{
}
