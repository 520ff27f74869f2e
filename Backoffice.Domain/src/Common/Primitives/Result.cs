namespace Backoffice.Domain.Common.Primitives;

/// <summary>
/// Outcome of an operation without a value: success, or failure carrying its <see cref="Error"/>.
/// </summary>
public class Result
{
    protected Result(bool isSuccess, Error error)
    {
        IsSuccess = isSuccess;
        Error = error;
    }

    public bool IsSuccess { get; }

    /// <summary>
    /// <see cref="Error.None"/> on success.
    /// </summary>
    public Error Error { get; }

    public static Result Success() => new(true, Error.None);

    public static Result Failure(Error error) => new(false, error);

    public static Result<T> Success<T>(T value) => new(value, true, Error.None);

    public static Result<T> Failure<T>(Error error) => new(default!, false, error);

    /// <summary>
    /// Runs onSuccess, or onFailure with this result so the caller can read its error.
    /// </summary>
    public TOut Match<TOut>(Func<TOut> onSuccess, Func<Result, TOut> onFailure) =>
        IsSuccess ? onSuccess() : onFailure(this);
}

/// <summary>
/// Outcome carrying a value on success. It derives from <see cref="Result"/>, so a failure can be
/// handed to code that takes any result.
/// </summary>
public class Result<T> : Result
{
    private readonly T _value;

    protected internal Result(T value, bool isSuccess, Error error)
        : base(isSuccess, error)
    {
        _value = value;
    }

    /// <summary>
    /// The value of a successful result; reading it from a failure is a programming error.
    /// </summary>
    public T Value => IsSuccess
        ? _value
        : throw new InvalidOperationException("Un resultado fallido no tiene valor.");

    public TOut Match<TOut>(Func<T, TOut> onSuccess, Func<Result, TOut> onFailure) =>
        IsSuccess ? onSuccess(_value) : onFailure(this);
}
