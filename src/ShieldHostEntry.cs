/*
 * Assembles and starts the browser-facing host. RunAsync locates the running program image and its
 * library and pins them via VerifyInstallation, which also enforces the release floor. It then
 * opens the bridge bundle against the manifest's hashes and loads the enrolled agents. All of this
 * feeds WindowsBrokerHost.RunAsync, together with a pipe name derived from the owner SID and
 * callbacks into AgentRegistry. Each stage must succeed before the next; failures surface as
 * exceptions that Main maps to exit codes.
 */
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace DalteTro.NativePeerIdentity
{
    public static class ShieldHostEntry
    {
        public const string AgentId = "codex-daltetro";
        public const string AgentProfile = "DalteTro.Agent.Codex";

        // Every returned handle pins a verified file; on failure all handles are released.
        public static VerifiedInstallation VerifyInstallation(
            ShieldReleaseManifest manifest,
            string hostImage,
            string library,
            string protectedStateDirectory)
        {
            // The owner SID is resolved before any file is opened so it can be attached to the
            // result.
            var owner = OwnerIdentity.RequireOwnerSid();
            var held = new List<FileStream>();
            try
            {
                held.Add(AuthenticodeGate.VerifyAndHold(hostImage, manifest.PublisherCertificateSha256));
                // When the host image and library are the same file (case-insensitive full path),
                // it is verified and held only once.
                if (!StringComparer.OrdinalIgnoreCase.Equals(Path.GetFullPath(hostImage), Path.GetFullPath(library)))
                {
                    held.Add(AuthenticodeGate.VerifyAndHold(library, manifest.PublisherCertificateSha256));
                }
                // The floor is checked only after both files are pinned, so the release number is
                // tied to the files that were verified.
                ReleaseFloor.Enforce(protectedStateDirectory, manifest.Release);
                return new VerifiedInstallation(held, owner);
            }
            catch
            {
                // Any failure, including a floor rejection, closes the handles already taken
                // before rethrowing.
                foreach (var file in held) file.Dispose();
                throw;
            }
        }

        public static string PipeNameFor(string ownerSid)
        {
            // SHA-256 of the UTF-8 SID gives 64 uppercase hex chars; the first 16 (8 bytes) are
            // lowercased, e.g. "DalteTro.Agent.Codex." followed by 16 lowercase hex digits, giving
            // each owner a stable, distinct name.
            return "DalteTro.Agent.Codex." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ownerSid)))[..16].ToLowerInvariant();
        }

        // The host's protected state: "state" beside the program's library.
        public static string StateDirectory()
            => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(typeof(ShieldHostEntry).Assembly.Location))!, "state");

        public static async Task<int> RunAsync(Stream browserInput, Stream browserOutput, CancellationToken stop)
        {
            var manifest = ShieldReleaseManifest.Production;
            var hostImage = Environment.ProcessPath ?? throw new SecurityException("Host image unavailable");
            var library = typeof(ShieldHostEntry).Assembly.Location;
            if (string.IsNullOrEmpty(library)) throw new SecurityException("Host library unavailable");
            var directory = Path.GetDirectoryName(Path.GetFullPath(library))!;
            var state = StateDirectory();
            // The using declarations dispose in reverse order, so the bridge is released before
            // the verified files when RunAsync exits or throws.
            using var verified = VerifyInstallation(manifest, hostImage, library, state);
            using var bridge = new PinnedOwnerBundle(Path.Combine(directory, "bridge"), manifest.BridgeBundleSha256);
            // Only enrolled agents may reach the broker.
            var enrolled = AgentRegistry.List(state);
            if (enrolled.Count == 0) throw new SecurityException("No agent is enrolled");
            // Maps package SID to agent id case-insensitively; two enrolments sharing a package
            // SID make ToDictionary throw, stopping start-up.
            var attestations = enrolled.ToDictionary(a => a.PackageSid, a => a.AgentId, StringComparer.OrdinalIgnoreCase);
            await WindowsBrokerHost.RunAsync(
                bridge,
                "node.exe",
                "src/isolated-owner-worker.mjs",
                attestations,
                PipeNameFor(verified.OwnerSid),
                state,
                browserInput,
                browserOutput,
                _ => { },
                stop,
                35000,
                id => AgentRegistry.IsEnrolled(state, id),
                () => AgentRegistry.PendingRevocations(state),
                id => AgentRegistry.CompleteRevocation(state, id),
                200).ConfigureAwait(false);
            // Reached only after the broker loop returns normally.
            return 0;
        }
    }
}
