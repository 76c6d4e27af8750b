namespace EarnTime.Core;

/// <summary>
/// Default layout under the shared ProgramData root.
/// </summary>
public sealed class DefaultAgentPaths : IAgentPaths
{
    /// <summary>
    /// This is the machine-wide data folder, shared across user accounts. It is computed once per
    /// process.
    /// </summary>
    private static readonly string Root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "EarnTime");

    public string StateFile => Path.Combine(Root, "agent-state.dat");

    public string LogDirectory => Path.Combine(Root, "logs");
}
