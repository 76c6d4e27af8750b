namespace EarnTime.Core;

/// <summary>
/// Writes agent log lines to the console. ERROR carries the exception's message.
/// </summary>
public sealed class ConsoleAgentLogger : IAgentLogger
{
    public void Info(string message, object? data = null) => Write("INFO", message, data);

    public void Warn(string message, object? data = null) => Write("WARN", message, data);

    public void Error(string message, Exception? exception = null) =>
        Write("ERROR", message, exception?.Message);

    private static void Write(string level, string message, object? data)
    {
        var suffix = data is null ? string.Empty : $" {data}";
        // The timestamp is UTC in round-trip format, whatever the machine's timezone.
        Console.WriteLine($"{DateTimeOffset.UtcNow:O} {level} {message}{suffix}");
    }
}
