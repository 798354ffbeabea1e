/*
 * Keeps a per-agent marker file that is created when a use begins and deleted when it is resolved,
 * so a leftover marker shows a use that never finished. The constructor validates the agent id,
 * rejects reparse points on every path component, and checks owner-only access before fixing the
 * marker path.
 */
using System.IO;
using System.Security;
using System.Text.RegularExpressions;

namespace DalteTro.NativePeerIdentity
{
    // A marker file records a use in progress until Resolve deletes it.
    public sealed class UseRecoveryJournal
    {
        /// <summary>
        /// Lowercase letters, digits and hyphens, 3 to 63 characters, starting with a letter or
        /// digit; this also keeps path separators out of the marker file name.
        /// </summary>
        internal const string AgentIdRule = "\\A[a-z0-9][a-z0-9-]{2,62}\\z";

        private readonly string marker;

        public UseRecoveryJournal(string protectedDirectory, string agentId)
        {
            var owner = OwnerIdentity.RequireOwnerSid();
            if (!Regex.IsMatch(agentId, AgentIdRule))
                throw new SecurityException("Invalid agent registration");
            var directory = Path.GetFullPath(protectedDirectory);
            // Walks from the full path up to the root; GetAttributes throws if any component does
            // not exist.
            for (var component = directory; component != null; component = Path.GetDirectoryName(component))
            {
                if ((File.GetAttributes(component) & FileAttributes.ReparsePoint) != 0)
                    throw new SecurityException("Reparse journal path");
            }
            OwnerPrivateFiles.Require(directory, owner);
            marker = Path.Combine(directory, agentId + ".unresolved-use");
        }

        public void BeginUse()
        {
            // CreateNew throws if a marker already exists, so a new use cannot begin while an
            // earlier one is unresolved; write-through and Flush(true) push the byte to disk.
            using var stream = new FileStream(marker, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.WriteThrough);
            stream.WriteByte(1);
            stream.Flush(true);
        }

        /// <summary>
        /// File.Delete does not throw when the marker is already gone.
        /// </summary>
        public void Resolve() => File.Delete(marker);
    }
}
