/*
 * Checks that a bundle directory is owned by, and private to, the current user, and that it holds
 * exactly the pinned files with matching SHA-256 digests. Each pinned file stays open for reading
 * until Dispose, so it cannot be written or deleted meanwhile. If any check in the constructor
 * fails, the handles opened so far are released. RequirePinned then accepts only paths that were
 * pinned.
 */
using System.Security.Cryptography;

namespace DalteTro.NativePeerIdentity;

public sealed class PinnedOwnerBundle : IDisposable
{
    public string Root { get; }
    /// <summary>
    /// One read handle per pinned file; FileShare.Read refuses other writers and deleters while the
    /// handle is open.
    /// </summary>
    private readonly List<FileStream> handles = [];
    private readonly HashSet<string> pinned = new(StringComparer.OrdinalIgnoreCase);

    public PinnedOwnerBundle(string root, IReadOnlyDictionary<string, string> expectedHashes)
    {
        // Trimming the trailing separator lets Resolve append exactly one separator in its prefix
        // test, e.g. "C:\b\" becomes "C:\b".
        Root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        var ownerSid = identity.User?.Value ?? throw new System.Security.SecurityException("Owner identity unavailable");
        if (TokenInformation.IsAppContainer(identity.AccessToken)) throw new System.Security.SecurityException("Owner process required");
        OwnerPrivateFiles.Require(Root, ownerSid);
        if (expectedHashes.Count < 2) throw new System.Security.SecurityException("Missing bundle pins");
        try
        {
            foreach (var pin in expectedHashes)
            {
                var file = Resolve(pin.Key);
                // The loop climbs to the drive root, where GetDirectoryName returns null, so a
                // link or junction on any ancestor, even above Root, is refused.
                for (var current = file; current is not null; current = Path.GetDirectoryName(current))
                    if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                        throw new System.Security.SecurityException("Reparse bundle path");
                OwnerPrivateFiles.Require(file, ownerSid);
                // The file is opened before hashing and held, so the content checked cannot change
                // while the bundle lives.
                var handle = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                handles.Add(handle);
                // Convert gives upper-case hex; the comparer accepts pins in either case.
                if (!StringComparer.OrdinalIgnoreCase.Equals(Convert.ToHexString(SHA256.HashData(handle)), pin.Value))
                    throw new System.Security.SecurityException("Bundle digest mismatch");
                pinned.Add(file);
            }
            var inventory = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var stack = new Stack<string>();
            stack.Push(Root);
            while (stack.TryPop(out var directory))
            {
                OwnerPrivateFiles.Require(directory, ownerSid);
                foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
                {
                    var attributes = File.GetAttributes(entry);
                    if ((attributes & FileAttributes.ReparsePoint) != 0) throw new System.Security.SecurityException("Reparse bundle entry");
                    if ((attributes & FileAttributes.Directory) != 0) stack.Push(entry); else inventory.Add(Path.GetFullPath(entry));
                }
            }
            // Every pinned file was opened above, so a mismatch here means an unpinned file exists
            // somewhere under Root.
            if (!inventory.SetEquals(pinned)) throw new System.Security.SecurityException("Bundle inventory is incomplete");
        }
        catch { Dispose(); throw; }
    }

    public string RequirePinned(string relative)
    {
        var file = Resolve(relative);
        if (!pinned.Contains(file)) throw new System.Security.SecurityException("Executable/module is not pinned");
        return file;
    }

    public string Resolve(string relative)
    {
        // A colon is refused to block drive-relative paths and alternate data stream names.
        if (Path.IsPathRooted(relative) || relative.Contains(':')) throw new System.Security.SecurityException("Invalid bundle path");
        var full = Path.GetFullPath(Path.Combine(Root, relative));
        // Appending a separator rejects both ".." escapes and siblings sharing the prefix, such as
        // Root "C:\b" against "C:\bad"; Root itself is refused too.
        if (!full.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new System.Security.SecurityException("Bundle escape");
        return full;
    }

    public void Dispose()
    {
        foreach (var handle in handles) handle.Dispose();
        handles.Clear();
    }
}
