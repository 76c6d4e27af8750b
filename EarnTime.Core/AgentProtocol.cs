using System;

namespace EarnTime.Core;

/// <summary>Pure parsing and framing for the named-pipe protocol between the elevated agent and
/// the unelevated tray UI.</summary>
/// <remarks>
/// Kept free of the pipe API deliberately, mirroring <see cref="PanicUnlock"/> and
/// <see cref="GrantVerifier"/>, so it can be tested on any platform.
///
/// Plain text, one command per line, <c>\n</c>-terminated. Answers are one line back.
/// </remarks>
public static class AgentProtocol
{
    /// <summary>The pipe the agent listens on.</summary>
    public const string PipeName = "EarnTime.Agent";

    /// <summary>Longest line the parser will look at.</summary>
    public const int MaxLineLength = 512;

    public const string Ok = "OK";
    public const string Denied = "DENIED";
    public const string Error = "ERROR";
    public const string TooSoon = "TOO_SOON";

    /// <summary>The only amounts of time a child may ask for.</summary>
    public static readonly int[] RequestablePresets = { 15, 30, 60 };

    /// <summary>Parse one inbound line into a command and its optional argument.</summary>
    /// <remarks>
    /// Malformed or unknown input is <c>Invalid</c>, never an exception: this parser faces a
    /// process that may not be trustworthy, and a throw would crash the thing that is supposed
    /// to stay up. A time request only accepts the preset amounts, while an unlock code may be
    /// 6–10 characters.
    /// </remarks>
    public static ParsedCommand Parse(string? line)
    {
        // The length limit applies to the raw line before trimming, so padding counts toward the
        // 512 characters.
        if (string.IsNullOrWhiteSpace(line) || line.Length > MaxLineLength)
            return ParsedCommand.Invalid;

        // Splits only on spaces, and repeated spaces collapse; a tab stays inside a token.
        var parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
            return ParsedCommand.Invalid;

        // Command words match in any case; the argument keeps its case.
        switch (parts[0].ToUpperInvariant())
        {
            case "STATUS":
                // Any words after STATUS are ignored.
                return new ParsedCommand(Command.Status);

            case "REQUEST":
                if (parts.Length != 2 || !int.TryParse(parts[1], out var minutes))
                    return ParsedCommand.Invalid;
                // Anything but a preset is refused, such as 45 or 0. "030" parses to 30 and is
                // accepted.
                if (Array.IndexOf(RequestablePresets, minutes) < 0)
                    return ParsedCommand.Invalid;
                return new ParsedCommand(Command.Request, Minutes: minutes);

            case "UNLOCK":
                if (parts.Length != 2)
                    return ParsedCommand.Invalid;
                var code = parts[1];
                // Only the length is checked here, not the code's content.
                if (code.Length < 6 || code.Length > 10)
                    return ParsedCommand.Invalid;
                return new ParsedCommand(Command.Unlock, Code: code);

            default:
                return ParsedCommand.Invalid;
        }
    }

    public enum Command
    {
        Invalid,
        Status,
        Request,
        Unlock,
    }

    /// <summary>
    /// Minutes stays 0 and Code stays empty for commands that take no argument.
    /// </summary>
    public sealed record ParsedCommand(Command Command, int Minutes = 0, string Code = "")
    {
        public static readonly ParsedCommand Invalid = new(Command.Invalid);
    }
}
