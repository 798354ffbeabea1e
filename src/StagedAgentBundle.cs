/*
 * Holds the paths of a bundle copy staged for one package SID and deletes the whole staged tree on
 * Dispose, ignoring IO failures.
 */
namespace DalteTro.NativePeerIdentity;

public sealed class StagedAgentBundle : IDisposable
{
    internal StagedAgentBundle(string root, string packageSid, string node, string entry)
    {
        Root = root; PackageSid = packageSid; NodePath = node; EntryPath = entry;
    }

    public string Root { get; }
    public string PackageSid { get; }
    public string NodePath { get; }
    public string EntryPath { get; }

    public void Dispose()
    {
        try { if (Directory.Exists(Root)) Directory.Delete(Root, true); }
        catch (IOException) { }
    }
}
