using System.Security.Cryptography;

namespace DalteTro.NativePeerIdentity.Tests;

internal static class TestFiles
{
    // Under umask 077 a new folder is private to the owner, as the host requires.
    public static string Private() => Directory.CreateTempSubdirectory("daltetro-").FullName;

    public static string Sha256(string file) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file)));

    private static readonly Lazy<string> BridgeRoot = new(() =>
    {
        var root = Private();
        Directory.CreateDirectory(Path.Combine(root, "src"));
        foreach (var file in new[] { "node.exe", "src/isolated-owner-worker.mjs" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, "bridge", file), Path.Combine(root, file));
        return root;
    });

    /// <summary>
    /// The bridge bundle of the worker stand-in, in a private folder and pinned by its real hashes.
    /// </summary>
    public static PinnedOwnerBundle Bridge() => new(BridgeRoot.Value, new Dictionary<string, string>
    {
        ["node.exe"] = Sha256(Path.Combine(BridgeRoot.Value, "node.exe")),
        ["src/isolated-owner-worker.mjs"] = Sha256(Path.Combine(BridgeRoot.Value, "src/isolated-owner-worker.mjs")),
    });
}
