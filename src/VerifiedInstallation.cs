/*
 * Holds the file streams pinned during verification together with the owner SID, and closes them
 * when disposed.
 */
using System.IO;

namespace DalteTro.NativePeerIdentity
{
    // Keeps the verified installation files open until disposed.
    public sealed class VerifiedInstallation : IDisposable
    {
        private readonly List<FileStream> held;

        internal VerifiedInstallation(List<FileStream> files, string ownerSid)
        {
            // Takes ownership of the caller's list; the caller must not dispose those streams
            // itself.
            held = files;
            OwnerSid = ownerSid;
        }

        public string OwnerSid { get; }

        public void Dispose()
        {
            foreach (var file in held) file.Dispose();
            // Clearing makes a second Dispose do nothing.
            held.Clear();
        }
    }
}
