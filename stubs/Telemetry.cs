// Stand-in for the maker's shared library QuareFen.Telemetry: only what QuareFen.IssueReporting
// calls, and one ITelemetry standing in for the Sentry server, which records each event as a file.
using System.Text.Json;

namespace QuareFen.Telemetry;

/// <summary>How serious an event is.</summary>
public enum SeverityLevel
{
    Information,
}

/// <summary>An event's identifier: its string form is 32 hex digits, all zeroes for <see cref="Empty"/>.</summary>
public readonly record struct EventId(Guid Value)
{
    public static readonly EventId Empty;

    public override string ToString() => Value.ToString("N");
}

/// <summary>What is set for the events sent within one scope.</summary>
public sealed class TelemetryScope
{
    public IReadOnlyList<string>? Fingerprint { get; private set; }

    public void SetFingerprint(IReadOnlyList<string> fingerprint) => Fingerprint = fingerprint;
}

/// <summary>Sends events to the diagnostics service.</summary>
public interface ITelemetry
{
    /// <summary>Opens a scope for the events sent until it is disposed.</summary>
    IDisposable WithScope(Action<TelemetryScope> configure);

    /// <param name="flush">Whether the event is sent before the call returns.</param>
    EventId SendEvent(string message, Dictionary<string, object> extra, Dictionary<string, string> tags, SeverityLevel level, bool flush);
}

/// <summary>
/// Stand-in for the Sentry server: records each event as <c>{event id}.json</c> in
/// <paramref name="folder"/>, with the fingerprint of the scope it was sent in.
/// </summary>
public sealed class RecordingTelemetry(string folder) : ITelemetry
{
    private readonly AsyncLocal<TelemetryScope?> scope = new();

    public IDisposable WithScope(Action<TelemetryScope> configure)
    {
        TelemetryScope? outer = scope.Value;
        TelemetryScope inner = new();
        configure(inner);
        scope.Value = inner;
        return new ScopeExit(() => scope.Value = outer);
    }

    public EventId SendEvent(string message, Dictionary<string, object> extra, Dictionary<string, string> tags, SeverityLevel level, bool flush)
    {
        EventId id = new(Guid.NewGuid());
        Directory.CreateDirectory(folder);
        File.WriteAllText(
            Path.Combine(folder, id + ".json"),
            JsonSerializer.Serialize(new { message, level = level.ToString(), tags, extra, fingerprint = scope.Value?.Fingerprint }));
        return id;
    }

    private sealed class ScopeExit(Action exit) : IDisposable
    {
        public void Dispose() => exit();
    }
}
