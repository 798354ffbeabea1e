/*
 * Tests the host's installation checks and wire rules, each in a fresh private folder from
 * TestFiles.Private. They cover refusing an installation that is unsigned or has no publisher, the
 * rising release floor and its one-time provisioning, exact bundle pinning, request parsing,
 * length-framed pipe messages and the use-recovery journal.
 */
using System.IO.Pipes;
using System.Security;
using System.Text;

namespace DalteTro.NativePeerIdentity.Tests;

public class HostTests
{
    [Fact]
    public void HostStartRefusesAnInstallationWithoutItsPublisher()
    {
        // As the browser starts it: no verb. The production manifest names no publisher.
        Assert.Equal(2, NativeHostProgram.Main([]));
    }

    [Fact]
    public void UnsignedInstallationIsRefusedAndNothingStaysHeld()
    {
        var state = TestFiles.Private();
        var image = Path.Combine(state, "host.exe");
        // The test process's own executable is copied into the state folder as the image to
        // verify.
        File.Copy(Environment.ProcessPath!, image);
        var manifest = new ShieldReleaseManifest([new string('A', 64)], 3, new Dictionary<string, string>());
        Assert.Throws<SecurityException>(() => ShieldHostEntry.VerifyInstallation(manifest, image, image, state));
        // Opening the image with FileShare.None succeeds only if no handle to it is still open, so
        // the failed check must have released its hold.
        using (new FileStream(image, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
        // The refusal comes before any release floor is written.
        Assert.False(File.Exists(Path.Combine(state, "release-floor")));
    }

    [Fact]
    public void ReleaseFloorRisesAndRefusesLowerOrCorruptFloors()
    {
        var state = TestFiles.Private();
        var floor = Path.Combine(state, "release-floor");
        ReleaseFloor.Enforce(state, 5);
        ReleaseFloor.Enforce(state, 7);
        // Floors only rise: after 5 and 7, enforcing 6 throws and, as the next line checks, leaves
        // the stored 7 in place.
        Assert.Throws<SecurityException>(() => ReleaseFloor.Enforce(state, 6));
        Assert.Equal("7", File.ReadAllText(floor));
        // A leading plus sign makes the stored floor corrupt, so enforcing 9 is refused even
        // though 9 is not lower.
        File.WriteAllText(floor, "+9");
        Assert.Throws<SecurityException>(() => ReleaseFloor.Enforce(state, 9));
    }

    [Fact]
    public void ReleaseFloorIsProvisionedOnceAndNeverAtZero()
    {
        var state = TestFiles.Private();
        Assert.Throws<SecurityException>(() => ReleaseFloor.Provision(state, 0));
        ReleaseFloor.Provision(state, 4);
        // Provisioning happens once, so a second call throws even with a higher value; the
        // provisioned 4 then refuses 3.
        Assert.Throws<SecurityException>(() => ReleaseFloor.Provision(state, 5));
        Assert.Throws<SecurityException>(() => ReleaseFloor.Enforce(state, 3));
    }

    [Fact]
    public void PinnedBundleMustMatchItsPinsExactly()
    {
        var root = TestFiles.Private();
        Directory.CreateDirectory(Path.Combine(root, "src"));
        File.WriteAllText(Path.Combine(root, "node.exe"), "node");
        File.WriteAllText(Path.Combine(root, "src", "worker.mjs"), "worker");
        // Convert.ToHexString gives uppercase hex while the worker pin is lowercased, so pins must
        // match regardless of case.
        var pins = new Dictionary<string, string>
        {
            ["node.exe"] = TestFiles.Sha256(Path.Combine(root, "node.exe")),
            ["src/worker.mjs"] = TestFiles.Sha256(Path.Combine(root, "src", "worker.mjs")).ToLowerInvariant(),
        };
        using (var bundle = new PinnedOwnerBundle(root, pins))
        {
            Assert.Equal(Path.Combine(bundle.Root, "src", "worker.mjs"), bundle.RequirePinned("src/worker.mjs"));
            // Paths that climb out of the bundle root are refused.
            Assert.Throws<SecurityException>(() => bundle.Resolve("../outside.mjs"));
        }
        // Every file in the root needs a matching pin. Leaving out the worker's pin refuses the
        // bundle. So does a wrong hash, and so does an unpinned extra file once it is added.
        Assert.Throws<SecurityException>(() => new PinnedOwnerBundle(root, new Dictionary<string, string> { ["node.exe"] = pins["node.exe"] }));
        Assert.Throws<SecurityException>(() => new PinnedOwnerBundle(root, new Dictionary<string, string>(pins) { ["node.exe"] = new string('0', 64) }));
        File.WriteAllText(Path.Combine(root, "src", "extra.mjs"), "extra");
        Assert.Throws<SecurityException>(() => new PinnedOwnerBundle(root, pins));
    }

    [Fact]
    public void AgentRequestsFollowTheWireRules()
    {
        static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text);
        Assert.Equal("listAccess", AgentWire.ParseRequest(Utf8("""{"version":1,"requestId":"r-1","method":"listAccess","params":{}}""")).GetProperty("method").GetString());
        foreach (var refused in new[]
        {
            """{"version":1,"requestId":"r-1","method":"listAccess","params":{"a":1,"a":2}}""",
            """{"version":1,"requestId":"r-1","method":"listAccess"}""",
            """{"version":1,"requestId":"r-1","method":"listAccess","params":{},"extra":0}""",
            """{"version":1,"requestId":"r-1","method":"deleteEverything","params":{}}""",
            """{"version":2,"requestId":"r-1","method":"listAccess","params":{}}""",
        })
            Assert.Throws<SecurityException>(() => AgentWire.ParseRequest(Utf8(refused)));
    }

    [Fact]
    public async Task PipeMessageWithTrailingBytesIsRefused()
    {
        var name = "DalteTro.Test." + Guid.NewGuid().ToString("N");
        using var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Message, PipeOptions.Asynchronous);
        using var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        await Task.WhenAll(server.WaitForConnectionAsync(TestContext.Current.CancellationToken), client.ConnectAsync(TestContext.Current.CancellationToken));
        // Wine completes a message write only once it is read, so each read starts first.
        var read = AgentWire.ReadAsync(server, AgentWire.RequestLimit, TestContext.Current.CancellationToken);
        var write = client.WriteAsync(AgentWire.Frame(Encoding.UTF8.GetBytes("{}"), 16), TestContext.Current.CancellationToken);
        Assert.Equal("{}", Encoding.UTF8.GetString(await read));
        await write;
        read = AgentWire.ReadAsync(server, AgentWire.RequestLimit, TestContext.Current.CancellationToken);
        // The length prefix 2,0,0,0 reads as 2 in little-endian order, but three payload bytes
        // follow, so the trailing space makes the read throw.
        _ = client.WriteAsync(new byte[] { 2, 0, 0, 0, (byte)'{', (byte)'}', (byte)' ' }, TestContext.Current.CancellationToken);
        await Assert.ThrowsAsync<SecurityException>(() => read);
    }

    [Fact]
    public void UnresolvedUseRefusesTheNextUntilResolved()
    {
        var journal = new UseRecoveryJournal(TestFiles.Private(), ShieldHostEntry.AgentId);
        journal.BeginUse();
        // A use that was begun but not resolved blocks the next BeginUse with IOException; Resolve
        // clears it.
        Assert.Throws<IOException>(() => journal.BeginUse());
        journal.Resolve();
        journal.BeginUse();
    }
}
