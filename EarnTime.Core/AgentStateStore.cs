/*
 * Loads and saves the agent's state as JSON passed through an IStateProtector;
 * PassthroughProtector hands the bytes back unchanged in both directions. Save writes a sibling
 * .tmp file and then moves it over the target, so a reader finds either the old file or the new
 * one, never a half-written one. Load turns a missing, unreadable or unparsable file into a fresh
 * AgentState.
 */
using System.Text.Json;

namespace EarnTime.Core;

public sealed class PassthroughProtector : IStateProtector
{
    public byte[] Protect(byte[] plaintext) => plaintext;
    public byte[] Unprotect(byte[] ciphertext) => ciphertext;
}

/// <summary>
/// Persists the signed grant and the pending usage sessions. Passed through the
/// state protector before reaching disk and written atomically.
/// </summary>
public sealed class AgentStateStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    private readonly string _path;
    private readonly IStateProtector _protector;

    public AgentStateStore(string path, IStateProtector protector)
    {
        _path = path;
        _protector = protector;
    }

    public AgentState Load()
    {
        if (!File.Exists(_path)) return new AgentState();
        try
        {
            var raw = _protector.Unprotect(File.ReadAllBytes(_path));
            return JsonSerializer.Deserialize<AgentState>(raw, Json) ?? new AgentState();
        }
        catch
        {
            // A corrupt state file must never keep a child locked out silently
            // across restarts, and it must never be allowed to grant anything.
            return new AgentState();
        }
    }

    public void Save(AgentState state)
    {
        var directory = Path.GetDirectoryName(_path);
        // A bare file name has no directory part, so nothing is created and the file goes in the
        // working directory.
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

        var bytes = _protector.Protect(JsonSerializer.SerializeToUtf8Bytes(state, Json));
        var temp = _path + ".tmp";
        File.WriteAllBytes(temp, bytes);
        File.Move(temp, _path, overwrite: true);
    }

    public void Clear()
    {
        if (File.Exists(_path)) File.Delete(_path);
    }
}
