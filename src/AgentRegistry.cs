using System.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace DalteTro.NativePeerIdentity;

public sealed record EnrolledAgent(string AgentId, string PackageSid);

/// <summary>
/// The enrolled agents in the protected state directory: "agentId.agent" holds the package SID while
/// the agent is enrolled. Forgetting moves it to "agentId.revoke", pending until the running host has
/// revoked the agent's grants and completes the revocation.
/// </summary>
public static class AgentRegistry
{
    private const string Enrolled = ".agent";
    private const string Revoking = ".revoke";

    /// <summary>
    /// Enrolling again replaces the entry; a side file is moved into place so that a reader sees the
    /// old or the new SID, never a partly written one.
    /// </summary>
    public static void Enrol(string state, string agentId, string packageSid)
    {
        var path = PathFor(state, agentId, Enrolled);
        var replacement = path + ".next";
        File.WriteAllText(replacement, packageSid, Encoding.ASCII);
        File.Move(replacement, path, overwrite: true);
    }

    /// <summary>
    /// Marks an enrolled agent for revocation; false when it is not enrolled.
    /// </summary>
    public static bool Forget(string state, string agentId)
    {
        var path = PathFor(state, agentId, Enrolled);
        if (!File.Exists(path)) return false;
        File.Move(path, PathFor(state, agentId, Revoking), overwrite: true);
        return true;
    }

    public static bool IsEnrolled(string state, string agentId) => File.Exists(PathFor(state, agentId, Enrolled));

    public static IReadOnlyList<EnrolledAgent> List(string state)
        => Ids(state, Enrolled).Select(id => new EnrolledAgent(id, File.ReadAllText(PathFor(state, id, Enrolled), Encoding.ASCII).Trim())).ToList();

    public static IReadOnlyList<string> PendingRevocations(string state) => Ids(state, Revoking);

    public static void CompleteRevocation(string state, string agentId) => File.Delete(PathFor(state, agentId, Revoking));

    private static List<string> Ids(string state, string suffix)
        => Directory.EnumerateFiles(PrivateDirectory(state, OwnerIdentity.RequireOwnerSid()), "*" + suffix).Select(file => Path.GetFileNameWithoutExtension(file)).ToList();

    private static string PathFor(string state, string agentId, string suffix)
    {
        var owner = OwnerIdentity.RequireOwnerSid();
        if (!Regex.IsMatch(agentId, UseRecoveryJournal.AgentIdRule)) throw new SecurityException("Invalid agent registration");
        var path = Path.Combine(PrivateDirectory(state, owner), agentId + suffix);
        if (File.Exists(path)) OwnerPrivateFiles.Require(path, owner);
        return path;
    }

    private static string PrivateDirectory(string state, string owner)
    {
        var directory = Path.GetFullPath(state);
        OwnerPrivateFiles.Require(directory, owner);
        return directory;
    }
}
