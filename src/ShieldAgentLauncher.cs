namespace DalteTro.NativePeerIdentity;

/// <summary>
/// Raised when a peer's identity check fails.
/// </summary>
public sealed class PeerRefusedException : System.Security.SecurityException
{
    public PeerRefusedException(string reason, Exception? inner = null)
        : base("Peer refused: " + reason, inner) => Reason = reason;
    public string Reason { get; }
}

/// <summary>
/// Derives from IOException so that existing I/O handlers also catch worker failures, while callers
/// can still test for this type.
/// </summary>
public sealed class ShieldBrokenException : IOException
{
    public ShieldBrokenException(string reason, Exception? inner = null)
        : base("Agent Shield broken: " + reason, inner) => Reason = reason;
    public string Reason { get; }
}

public sealed record ShieldAgentLaunch(
    string ProfileName,
    string AgentId,
    string BundleDirectory,
    string EntryFile,
    string WorkspaceDirectory,
    string PipeName,
    IReadOnlyDictionary<string, string>? BundlePins = null,
    string? Kind = null);

public sealed record ShieldAgentResult(int ExitCode, string? PackageSid);
