// Stand-in for the maker's shared library QuareFen.Core.Contracts: only the logger members
// that QuareFen.IssueReporting calls, and one logger that writes them to standard error.
namespace QuareFen.Core.Contracts.Interfaces;

/// <summary>Stand-in for the maker's logger contract.</summary>
public interface ILogger
{
    void LogWarn(string message);

    void LogWarn(string message, Exception exception);

    void LogError(string message, Exception exception);
}

/// <summary>Writes each line to standard error, for the example and the tests to hand in.</summary>
public sealed class StandardErrorLogger : ILogger
{
    public void LogWarn(string message) => Write("WARN", message, null);

    public void LogWarn(string message, Exception exception) => Write("WARN", message, exception);

    public void LogError(string message, Exception exception) => Write("ERROR", message, exception);

    private static void Write(string level, string message, Exception? exception) =>
        Console.Error.WriteLine(exception is null
            ? FormattableString.Invariant($"{level} {message}")
            : FormattableString.Invariant($"{level} {message} {exception.GetType().Name}: {exception.Message}"));
}
