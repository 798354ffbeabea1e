/*
 * Declares the release manifest record and its Production instance, which RunAsync uses for the
 * publisher certificate hashes, the release number checked against the floor, and the bridge
 * bundle hashes.
 */
namespace DalteTro.NativePeerIdentity
{
    public sealed record ShieldReleaseManifest(
        IReadOnlyCollection<string> PublisherCertificateSha256,
        ulong Release,
        IReadOnlyDictionary<string, string> BridgeBundleSha256)
    {
        public static readonly ShieldReleaseManifest Production = new(
            Array.Empty<string>(),
            1,
            new Dictionary<string, string>());
    }
}
