namespace EarnTime.Core;

/// <summary>Minimal diagnostics seam (no logger dependency).</summary>
public interface IAgentLogger
{
    void Info(string message, object? data = null);
    void Warn(string message, object? data = null);
    void Error(string message, Exception? exception = null);
}

/// <summary>Where persisted agent state lives on disk.</summary>
public interface IAgentPaths
{
    string StateFile { get; }
    string LogDirectory { get; }
}

/// <summary>Protects persisted agent state at rest.</summary>
public interface IStateProtector
{
    byte[] Protect(byte[] plaintext);
    /// <summary>
    /// Unprotect must reverse Protect, and the Windows implementation throws CryptographicException
    /// on data it cannot unprotect.
    /// </summary>
    byte[] Unprotect(byte[] ciphertext);
}
