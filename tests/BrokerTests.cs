/*
 * Runs the owner bridge end to end with the pinned node worker from TestFiles. The first test
 * drives an OwnerBridgeProcess directly. A callback plays the browser and answers each forwarded
 * call through that same worker, and the test checks one normal answer and one refused uncertain
 * credential use. The second test runs the whole WindowsBrokerHost, with an anonymous pipe for the
 * browser and a named pipe for agents, and observes revocation, refusal and shutdown through
 * TaskCompletionSource callbacks.
 */
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace DalteTro.NativePeerIdentity.Tests;

public class BrokerTests
{
    private const string PackageSid = "S-1-15-2-7";
    /// <summary>
    /// Each await is capped with WaitAsync(Patience), so a hung worker or host fails the test after
    /// a minute instead of blocking it.
    /// </summary>
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(60);

    [Fact]
    public async Task WorkerRelaysVerifiedRequestsToTheBrowserAndItsAnswersBack()
    {
        using var bundle = TestFiles.Bridge();
        var owner = WindowsIdentity.GetCurrent().User!.Value;
        // Declared before it is assigned because the browser callback passed to the constructor
        // refers to worker itself, and a local cannot be used in its own initializer.
        OwnerBridgeProcess worker = null!;
        // The browser's side: it answers each call with who asked and what, and marks a credential
        // use as uncertain.
        worker = new OwnerBridgeProcess(bundle, "node.exe", "src/isolated-owner-worker.mjs",
            new Dictionary<string, string> { [PackageSid] = ShieldHostEntry.AgentId },
            message => worker.SendBrowserAsync(JsonSerializer.SerializeToElement(new
            {
                callId = message.GetProperty("callId").GetString(),
                response = new { agent = message.GetProperty("peer").GetProperty("agentId").GetString(), request = message.GetProperty("request").GetProperty("requestId").GetString() },
                uncertainUse = message.GetProperty("request").GetProperty("method").GetString() == "useCredential",
            }), CancellationToken.None),
            Path.Combine(TestFiles.Private(), "replay-store"));
        using (worker)
        {
            await worker.WaitReadyAsync(TestContext.Current.CancellationToken).WaitAsync(Patience);
            // The $$$ raw string takes interpolations in triple braces, so single braces stay
            // literal JSON; Request("profile") yields requestId r-profile and method profile.
            VerifiedPipeRequest Request(string method) => new("connection-1", new AttestedAgent(ShieldHostEntry.AgentId, PackageSid, owner),
                AgentWire.ParseRequest(Encoding.UTF8.GetBytes($$$"""{"version":1,"requestId":"r-{{{method}}}","method":"{{{method}}}","params":{}}""")));
            var response = await worker.DispatchAsync(Request("profile"), TestContext.Current.CancellationToken).WaitAsync(Patience);
            Assert.Equal("""{"agent":"codex-daltetro","request":"r-profile"}""", Encoding.UTF8.GetString(response));
            // The callback flags useCredential answers as uncertain, and the dispatch then fails
            // with IOException instead of returning a response.
            await Assert.ThrowsAsync<IOException>(() => worker.DispatchAsync(Request("useCredential"), TestContext.Current.CancellationToken).WaitAsync(Patience));
        }
    }

    [Fact]
    public async Task HostRevokesRefusesStrangersStaysUpAndEndsWithTheBrowser()
    {
        using var bundle = TestFiles.Bridge();
        var pipeName = "DalteTro.Test." + Guid.NewGuid().ToString("N");
        using var browser = new AnonymousPipeServerStream(PipeDirection.Out);
        using var browserInput = new AnonymousPipeClientStream(PipeDirection.In, browser.ClientSafePipeHandle);
        var fault = new TaskCompletionSource<Exception>(TaskCreationOptions.RunContinuationsAsynchronously);
        var revoked = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The revocation list names the agent only until revoked completes, so the host sees it
        // listed once and then an empty list.
        var run = WindowsBrokerHost.RunAsync(bundle, "node.exe", "src/isolated-owner-worker.mjs",
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { [PackageSid] = ShieldHostEntry.AgentId },
            pipeName, TestFiles.Private(), browserInput, Stream.Null, error => fault.TrySetResult(error),
            TestContext.Current.CancellationToken, 35000, _ => true,
            () => revoked.Task.IsCompleted ? [] : [ShieldHostEntry.AgentId], id => revoked.TrySetResult(id), 50);
        Assert.Equal(ShieldHostEntry.AgentId, await revoked.Task.WaitAsync(Patience));
        using (var stranger = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
        {
            await stranger.ConnectAsync(TestContext.Current.CancellationToken).WaitAsync(Patience);
            // A plain named-pipe client has no attested package identity, so the host reports
            // PeerRefusedException through the fault callback instead of stopping.
            Assert.IsType<PeerRefusedException>(await fault.Task.WaitAsync(Patience));
        }
        Assert.False(run.IsCompleted);
        // Closing the browser's write end ends the host's input, which is what lets run complete.
        browser.Dispose();
        await run.WaitAsync(Patience);
    }
}
