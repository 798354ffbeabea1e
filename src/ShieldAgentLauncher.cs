/*
 * Defines the launch exceptions and records and implements the launch-agent, enrol-agent and
 * forget-agent verbs. LaunchAsync may first verify a pinned bundle, then derives a package SID
 * from the profile name and stages the bundle for that SID. It grants the SID modify access to the
 * workspace, starts the sandboxed process with the pipe name and waits for it to exit. The using
 * declarations dispose the process, then the staged copy, then the pinned bundle, so the pins hold
 * for the whole run.
 */
namespace DalteTro.NativePeerIdentity;

public sealed class PeerRefusedException : System.Security.SecurityException
{
    /// <summary>
    /// Reason keeps the bare reason without the message prefix.
    /// </summary>
    public PeerRefusedException(string reason, Exception? inner = null)
        : base("Peer refused: " + reason, inner) => Reason = reason;
    public string Reason { get; }
}

public sealed class ShieldBrokenException : IOException
{
    public ShieldBrokenException(string reason, Exception? inner = null)
        : base("Agent Shield broken: " + reason, inner) => Reason = reason;
    public string Reason { get; }
}

/// <summary>
/// Raised when another host already owns this profile's agent pipe.
/// </summary>
public sealed class ShieldPipeOwnedException : IOException
{
    public ShieldPipeOwnedException(string reason, Exception? inner = null)
        : base("Agent Shield pipe owned: " + reason, inner) => Reason = reason;
    public string Reason { get; }
}

/// <summary>
/// A null BundlePins skips pin verification.
/// </summary>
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

/// <summary>
/// The verbs beside the host: launch-agent runs the agent in its AppContainer; enrol-agent and
/// forget-agent keep it in the host's agent registry.
/// </summary>
public static class ShieldAgentLauncher
{
    public static async Task<int> RunVerbAsync(string[] args)
    {
        // args[0] is not read; args[1] to args[3] are the bundle, the entry file and the
        // workspace.
        if (args.Length != 4)
        {
            Console.Error.WriteLine("usage: launch-agent <bundle-directory> <entry-file> <workspace-directory>");
            return 1;
        }
        // The pipe name is derived from the current user's SID, so an AppContainer caller fails
        // here.
        var launch = new ShieldAgentLaunch(ShieldHostEntry.AgentProfile, ShieldHostEntry.AgentId, args[1], args[2], args[3],
            ShieldHostEntry.PipeNameFor(OwnerIdentity.RequireOwnerSid()));
        return (await LaunchAsync(launch, CancellationToken.None).ConfigureAwait(false)).ExitCode;
    }

    public static async Task<ShieldAgentResult> LaunchAsync(ShieldAgentLaunch launch, CancellationToken cancellation)
    {
        // With pins, the bundle is verified and held unwritable while it is staged.
        using var pinned = launch.BundlePins is null ? null : new PinnedOwnerBundle(launch.BundleDirectory, launch.BundlePins);
        // The pinned executable and the entry file must both be pinned before staging; without
        // pins these checks are skipped.
        pinned?.RequirePinned("node.exe");
        pinned?.RequirePinned(launch.EntryFile);
        var packageSid = WindowsSandboxLauncher.PackageSid(launch.ProfileName);
        using var staged = WindowsSandboxLauncher.Stage(launch.BundleDirectory, launch.EntryFile, packageSid);
        WindowsSandboxLauncher.GrantModify(launch.WorkspaceDirectory, packageSid);
        using var process = WindowsSandboxLauncher.Start(staged, Path.GetFullPath(launch.WorkspaceDirectory), launch.PipeName);
        // The blocking wait runs on a pool thread, which keeps the caller's thread free.
        var exitCode = await Task.Run(() => process.Wait(-1, cancellation), cancellation).ConfigureAwait(false);
        // unchecked lets large exit codes wrap instead of throwing, e.g. 4294967295 becomes -1.
        return new ShieldAgentResult(unchecked((int)exitCode), packageSid);
    }

    public static int EnrolVerb(string[] args)
    {
        var state = ShieldHostEntry.StateDirectory();
        // Nothing else creates the state directory; the host, its release floor and journal need it.
        if (!Directory.Exists(state)) WindowsSandboxLauncher.CreateDirectory(state, OwnerIdentity.RequireOwnerSid());
        var packageSid = WindowsSandboxLauncher.PackageSid(ShieldHostEntry.AgentProfile);
        // Records the package SID derived from the fixed agent profile, and prints it for the
        // caller.
        AgentRegistry.Enrol(state, ShieldHostEntry.AgentId, packageSid);
        Console.WriteLine(packageSid);
        return 0;
    }

    public static int ForgetVerb(string[] args)
    {
        // Returns 0 when an entry was removed and 1 when the agent was not enrolled.
        if (AgentRegistry.Forget(ShieldHostEntry.StateDirectory(), ShieldHostEntry.AgentId)) return 0;
        Console.Error.WriteLine("Agent Shield: " + ShieldHostEntry.AgentId + " is not enrolled");
        return 1;
    }
}
