using Backoffice.Domain.Common.Primitives;

namespace Backoffice.Application.Tests;

public class ResultTests
{
    [Fact]
    public void Match_RunsTheBranchOfTheOutcome()
    {
        var error = Error.NotFound("X.NoEncontrado", "no");

        Assert.Equal("ok:5", Result.Success(5).Match(v => $"ok:{v}", r => r.Error.Code));
        Assert.Equal("X.NoEncontrado", Result.Failure<int>(error).Match(v => $"ok:{v}", r => r.Error.Code));
        Assert.Equal("ok", Result.Success().Match(() => "ok", r => r.Error.Code));
        Assert.Equal(ErrorType.NotFound, Result.Failure(error).Match(() => ErrorType.Failure, r => r.Error.Type));
        Assert.Equal(Error.None, Result.Success(1).Error);
    }
}
