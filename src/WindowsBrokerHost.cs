using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;

namespace DalteTro.NativePeerIdentity;

/// <summary>
/// The host's broker: claims the agent pipe, runs the private worker, relays the browser's native
/// messages to and from it, and hands each request of an attested, enrolled agent to it.
/// </summary>
public static class WindowsBrokerHost
{
    /// <summary>
    /// Runs until the browser relay, the agent server, the revocation poll or the worker ends
    /// first. That task's outcome becomes the run's, or a broken worker if the worker has failed.
    /// </summary>
    public static async Task RunAsync(
        PinnedOwnerBundle bundle,
        string nodeRelative,
        string workerRelative,
        IReadOnlyDictionary<string, string> attestations,
        string pipeName,
        string stateDirectory,
        Stream browserInput,
        Stream browserOutput,
        Action<Exception> connectionFault,
        CancellationToken stop,
        int requestTimeoutMilliseconds,
        Func<string, bool> isEnrolled,
        Func<IReadOnlyList<string>> pendingRevocations,
        Action<string> completeRevocation,
        int revocationPollMilliseconds)
    {
        var owner = OwnerIdentity.RequireOwnerSid();
        var security = new PipeSecurity();
        // The owner gets full control. Each attested package gets read and write only, so an agent
        // can connect but cannot change the pipe's ACL. No one else is granted access.
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(owner), PipeAccessRights.FullControl, AccessControlType.Allow));
        foreach (var packageSid in attestations.Keys)
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(packageSid), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        NamedPipeServerStream Listen(PipeOptions first) => NamedPipeServerStreamAcl.Create(pipeName, PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Message, PipeOptions.Asynchronous | first, 0, 0, security);
        NamedPipeServerStream listener;
        // The pipe is claimed before the worker starts: the first instance fails while another host holds it.
        try { listener = Listen(PipeOptions.FirstPipeInstance); }
        catch (UnauthorizedAccessException error) { throw new ShieldPipeOwnedException(pipeName, error); }
        // Cancelling end stops every loop, the connections and the browser writes together. It is
        // linked to stop.
        using var end = CancellationTokenSource.CreateLinkedTokenSource(stop);
        OwnerBridgeProcess worker;
        try
        {
            worker = new OwnerBridgeProcess(bundle, nodeRelative, workerRelative, attestations,
                message => WriteBrowserAsync(browserOutput, message, end.Token),
                Path.Combine(Path.GetFullPath(stateDirectory), "replay-store"));
        }
        catch { listener.Dispose(); throw; }
        var connections = new ConcurrentDictionary<string, (string AgentId, CancellationTokenSource Cancel)>();
        try
        {
            await worker.WaitReadyAsync(end.Token).ConfigureAwait(false);
            // worker.Failed is awaited too, so a worker that dies ends the run even when no loop
            // is waiting on it.
            var done = await Task.WhenAny(RelayBrowserAsync(), ServeAgentsAsync(), RevokeAsync(), worker.Failed).ConfigureAwait(false);
            // A failed worker ends the run as broken, whichever loop saw the failure first.
            if (worker.Failed.IsCompleted) throw new ShieldBrokenException("worker");
            // Rethrows the fault of the loop that ended. A browser closing its input completes
            // normally.
            await done.ConfigureAwait(false);

            async Task RelayBrowserAsync()
            {
                var header = new byte[4];
                // The browser closing its input ends the run.
                while (await browserInput.ReadAtLeastAsync(header, 4, false, end.Token).ConfigureAwait(false) == 4)
                {
                    var length = BinaryPrimitives.ReadUInt32LittleEndian(header);
                    // No JSON object fits in fewer than 2 bytes. The upper limit bounds the
                    // allocation before the body is read.
                    if (length < 2 || length > AgentWire.ResponseLimit) throw new SecurityException("Invalid browser frame");
                    var body = new byte[length];
                    await browserInput.ReadExactlyAsync(body, end.Token).ConfigureAwait(false);
                    // The element is valid only until the document is disposed at the end of this
                    // iteration, so the send must be done with it before then.
                    using var document = JsonDocument.Parse(body);
                    try { await worker.SendBrowserAsync(document.RootElement, end.Token).ConfigureAwait(false); }
                    catch (IOException exception) when (exception is not ShieldBrokenException) { throw new ShieldBrokenException("worker", exception); }
                }
            }

            async Task ServeAgentsAsync()
            {
                while (true)
                {
                    await listener.WaitForConnectionAsync(end.Token).ConfigureAwait(false);
                    var connected = listener;
                    // A new instance waits for the next agent while this one is served.
                    listener = Listen(PipeOptions.None);
                    // Not awaited, so each agent is served on its own. ServeAsync reports its
                    // faults through connectionFault.
                    _ = ServeAsync(connected);
                }
            }

            async Task ServeAsync(NamedPipeServerStream pipe)
            {
                var connectionId = Guid.NewGuid().ToString("N");
                // A source per connection, so a revocation cancels only that agent's connections.
                using var cancel = CancellationTokenSource.CreateLinkedTokenSource(end.Token);
                try
                {
                    var peer = Identify(pipe, owner, attestations);
                    // Registered only after identification, so a refused client is never a
                    // revocation target.
                    connections[connectionId] = (peer.AgentId, cancel);
                    while (true)
                    {
                        var request = AgentWire.ParseRequest(await AgentWire.ReadAsync(pipe, AgentWire.RequestLimit, cancel.Token).ConfigureAwait(false));
                        // Checked on every request, so a forgotten agent is refused at its next
                        // request even before the revocation poll cancels it.
                        if (!isEnrolled(peer.AgentId)) throw new PeerRefusedException("Agent is not enrolled");
                        // A credential use stays journalled until its answer comes; an unknown outcome
                        // leaves the marker.
                        var journal = request.GetProperty("method").GetString() == "useCredential" ? new UseRecoveryJournal(stateDirectory, peer.AgentId) : null;
                        journal?.BeginUse();
                        // The timeout bounds only the dispatch. The answer is written under the
                        // connection's own cancellation.
                        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel.Token);
                        limit.CancelAfter(requestTimeoutMilliseconds);
                        var response = await worker.DispatchAsync(new VerifiedPipeRequest(connectionId, peer, request), limit.Token).ConfigureAwait(false);
                        // Reached only after an answer. A timeout or fault throws first, and the
                        // marker then refuses this agent's next use.
                        journal?.Resolve();
                        await pipe.WriteAsync(AgentWire.Frame(response, AgentWire.ResponseLimit), cancel.Token).ConfigureAwait(false);
                    }
                }
                catch (Exception fault)
                {
                    // An agent that hangs up, or a connection ended by revocation or the stop, is no fault.
                    if (fault is not EndOfStreamException && !cancel.IsCancellationRequested) connectionFault(fault);
                }
                finally
                {
                    // Removed before teardown. A revocation racing with this may still cancel a
                    // disposed source, which RevokeAsync tolerates.
                    connections.TryRemove(connectionId, out _);
                    pipe.Dispose();
                    // The notice has its own two-second budget because end may already be
                    // cancelled. A worker that is gone makes it fail, and that failure is ignored.
                    using var notify = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    try { await worker.ClosePeerAsync(connectionId, notify.Token).ConfigureAwait(false); }
                    catch (Exception exception) when (exception is IOException or OperationCanceledException or ObjectDisposedException) { }
                }
            }

            async Task RevokeAsync()
            {
                while (true)
                {
                    await Task.Delay(revocationPollMilliseconds, end.Token).ConfigureAwait(false);
                    foreach (var agentId in pendingRevocations())
                    {
                        // The agent's connections are cancelled before the worker is told, so no
                        // request of theirs is dispatched after the revocation.
                        foreach (var connection in connections.Values)
                        {
                            if (connection.AgentId != agentId) continue;
                            try { connection.Cancel.Cancel(); } catch (ObjectDisposedException) { }
                        }
                        await worker.RevokeAgentAsync(agentId, end.Token).ConfigureAwait(false);
                        // Marked complete only after the worker has revoked the agent. If that
                        // call throws, the run ends and the agent stays pending.
                        completeRevocation(agentId);
                    }
                }
            }
        }
        finally
        {
            // Everything is stopped before the worker is disposed, on every way out.
            end.Cancel();
            listener.Dispose();
            worker.Dispose();
        }
    }

    private static async Task WriteBrowserAsync(Stream browserOutput, JsonElement message, CancellationToken cancellation)
    {
        // One frame per message, flushed at once, so the browser gets it without waiting for
        // further output.
        await browserOutput.WriteAsync(AgentWire.Frame(JsonSerializer.SerializeToUtf8Bytes(message), AgentWire.ResponseLimit), cancellation).ConfigureAwait(false);
        await browserOutput.FlushAsync(cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// The client must be an AppContainer process of the owner whose package SID is attested.
    /// </summary>
    private static AttestedAgent Identify(NamedPipeServerStream pipe, string owner, IReadOnlyDictionary<string, string> attestations)
    {
        // The peer's identity comes from the kernel's view of the client process, never from what
        // the client sends.
        if (!Native.GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var processId)) throw new PeerRefusedException("Client process unknown");
        // PROCESS_QUERY_LIMITED_INFORMATION, then TOKEN_QUERY.
        using var process = Native.OpenProcess(0x1000, false, processId);
        if (process.IsInvalid || !Native.OpenProcessToken(process, 0x8, out var token)) throw new PeerRefusedException("Client token unavailable");
        using (token)
        {
            // The package SID is read only from a token that is shown to be an AppContainer.
            if (!TokenInformation.IsAppContainer(token)) throw new PeerRefusedException("Client is not an AppContainer");
            var packageSid = TokenInformation.AppContainerSid(token);
            // The lookup uses the attestations' own comparer. The broker test passes
            // OrdinalIgnoreCase.
            if (!attestations.TryGetValue(packageSid, out var agentId)) throw new PeerRefusedException("Client package is not attested");
            using var identity = new WindowsIdentity(token.DangerousGetHandle());
            if (identity.User?.Value != owner) throw new PeerRefusedException("Client user is not the owner");
            return new AttestedAgent(agentId, packageSid, owner);
        }
    }
}
