namespace Backoffice.Domain.Common.Primitives;

/// <summary>
/// Home of the helpers over <see cref="Result"/>. The controllers import it under the alias
/// <c>ResultExtensions</c>; the matching itself is <see cref="Result.Match{TOut}"/>, an instance
/// member, so it is found even where this namespace is not imported.
/// </summary>
public static class ResultExtensions
{
}
