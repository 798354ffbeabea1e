/*
 * Keeps a per-installation minimum release number in a file under the owner-private state
 * directory. Enforce reads the stored value, treating a missing file as 0, and passes both numbers
 * to AuthenticodeGate.RequireReleaseFloor. If the signed release is higher, Enforce then raises
 * the stored value. Provision writes the first value once, and Enforce serialises its whole
 * read-check-write sequence behind a named mutex so two processes cannot interleave.
 */
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;
using System.Threading;

namespace DalteTro.NativePeerIdentity
{
    // Monotonic floor in the protected state directory, keyed to the signed Release number.
    public static class ReleaseFloor
    {
        private const string FileName = "release-floor";

        public static void Enforce(string protectedStateDirectory, ulong signedRelease)
        {
            // Named mutex serializes verify → raise → publish across processes.
            using var mutex = new Mutex(false, @"LocalDalteTro.ReleaseFloor");
            // An abandoned mutex is still owned by this thread once the exception is thrown, so
            // falling through and later releasing it is valid.
            try { mutex.WaitOne(); } catch (AbandonedMutexException) { /* prior holder died; proceed */ }
            try
            {
                EnforceLocked(protectedStateDirectory, signedRelease);
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Runs only under the mutex; ownership of both the directory and the existing file is
        /// checked before the contents are trusted.
        /// </summary>
        private static void EnforceLocked(string protectedStateDirectory, ulong signedRelease)
        {
            var owner = OwnerIdentity.RequireOwnerSid();
            var directory = Path.GetFullPath(protectedStateDirectory);
            OwnerPrivateFiles.Require(directory, owner);
            var path = Path.Combine(directory, FileName);
            ulong current = 0;
            if (File.Exists(path))
            {
                OwnerPrivateFiles.Require(path, owner);
                var text = File.ReadAllText(path, Encoding.ASCII).Trim();
                // NumberStyles.None accepts digits only, so after Trim a sign, separator or empty
                // file is rejected as corrupt rather than read as 0.
                if (!ulong.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out current))
                {
                    throw new SecurityException("Release floor is corrupt");
                }
            }
            AuthenticodeGate.RequireReleaseFloor(signedRelease, current);
            // Raising only, never lowering: with a stored floor of 3, release 5 rewrites the file
            // to "5", while release 3 leaves it untouched.
            if (signedRelease > current)
            {
                // The new value goes to a sibling ".next" file and is then moved over the
                // original, so readers see the old or new number whole.
                var replacement = path + ".next";
                File.WriteAllText(replacement, signedRelease.ToString(CultureInfo.InvariantCulture), Encoding.ASCII);
                File.Move(replacement, path, overwrite: true);
            }
        }

        /// <summary>
        /// One-time setup that does not take the Enforce mutex; a zero minimum or an existing file
        /// is refused.
        /// </summary>
        public static void Provision(string protectedStateDirectory, ulong minimum)
        {
            var owner = OwnerIdentity.RequireOwnerSid();
            var directory = Path.GetFullPath(protectedStateDirectory);
            OwnerPrivateFiles.Require(directory, owner);
            var path = Path.Combine(directory, FileName);
            if (minimum == 0 || File.Exists(path)) throw new SecurityException("Release floor already provisioned");
            // CreateNew makes creation fail if the file appears between the existence check and
            // this open.
            using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            file.Write(Encoding.ASCII.GetBytes(minimum.ToString(CultureInfo.InvariantCulture)));
        }
    }
}
