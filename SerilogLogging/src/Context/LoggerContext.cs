/*
 * Keeps the current default operation and origin per async flow. Awaited code sees values a scope
 * sets, while unrelated concurrent flows keep their own.
 */
namespace SerilogLogging.Context;

public static class LoggerContext
{
    private static readonly AsyncLocal<string> _defaultOperation = new();
    private static readonly AsyncLocal<string> _defaultOrigin = new();

    public static string DefaultOperation
    {
        get => _defaultOperation.Value;
        set => _defaultOperation.Value = value;
    }

    public static string DefaultOrigin
    {
        get => _defaultOrigin.Value;
        set => _defaultOrigin.Value = value;
    }
}
