/*
 * Runs a pinned worker script under a pinned executable from the bundle as a child process and
 * exchanges length-prefixed JSON frames with it over stdin and stdout. The constructor starts the
 * child with an emptied environment, starts the stdout reader and the stderr drain, and then sends
 * an initialise message carrying the owner SID and the grant pins. Callers wait for the worker's
 * ready message before dispatching requests or revocations. The read loop completes those calls
 * through dictionaries keyed by call ID or agent ID. Any read or protocol error marks the worker
 * failed, faults every pending waiter and kills the process tree.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace DalteTro.NativePeerIdentity;

public sealed class OwnerBridgeProcess : IDisposable
{
    private readonly Process process;
    private readonly Func<JsonElement, Task> browserOutput;
    private readonly Task reader;
    private readonly Task errors;
    /// <summary>
    /// Serialises writes so concurrent senders never interleave frame bytes on stdin.
    /// </summary>
    private readonly SemaphoreSlim writeLock = new(1);
    /// <summary>
    /// Pending requests by call ID; DispatchAsync adds and removes entries, and ReadLoop completes
    /// or faults them.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<byte[]>> calls = new();
    /// <summary>
    /// Asynchronous continuations keep awaiting callers from running inline on the read loop and
    /// stalling it.
    /// </summary>
    private readonly TaskCompletionSource<bool> ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Set once when the read loop ends for any reason, including cancellation by Dispose.
    /// </summary>
    private readonly TaskCompletionSource<bool> failed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource shutdown = new();
    /// <summary>
    /// At most one outstanding revocation per agent ID, completed by a "revoked" message.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<bool>> revocations = new();

    public OwnerBridgeProcess(PinnedOwnerBundle bundle, string nodeRelative, string workerRelative, IReadOnlyDictionary<string, string> registrations, Func<JsonElement, Task> writeBrowser, string replayStore)
    {
        // The path reaches the child only through its environment, and the child runs in the
        // bundle root, so the path must be fully qualified.
        if (string.IsNullOrEmpty(replayStore) || !Path.IsPathFullyQualified(replayStore)) throw new ArgumentException("Durable replay store required", nameof(replayStore));
        var ownerSid = OwnerIdentity.RequireOwnerSid();
        browserOutput = writeBrowser;
        var info = new ProcessStartInfo(bundle.RequirePinned(nodeRelative))
        { WorkingDirectory = bundle.Root, UseShellExecute = false, CreateNoWindow = true,
          RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add("--no-addons");
        info.ArgumentList.Add("--disable-proto=throw");
        info.ArgumentList.Add(bundle.RequirePinned(workerRelative));
        // The child inherits no variables; only SystemRoot and the replay store path are set.
        info.Environment.Clear();
        info.Environment["SystemRoot"] = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        info.Environment["DALTETRO_REPLAY_STORE"] = replayStore;
        process = Process.Start(info) ?? throw new IOException("Private worker could not start");
        // Both loops start before the first send, so stdout and stderr are drained from the outset
        // and a failure faults any waiter.
        reader = ReadLoop();
        errors = DrainErrors();
        var pinned = new List<object>();
        foreach (var pin in registrations) pinned.Add(new { path = pin.Key, sha256 = pin.Value });
        // The constructor blocks on the initialise send; if it fails, the child is killed and the
        // exception rethrown.
        try { Send(new { type = "initialise", ownerSid, pinnedGrants = pinned }, shutdown.Token).GetAwaiter().GetResult(); }
        catch { Dispose(); throw; }
    }

    /// <summary>
    /// Faults with ShieldBrokenException if the read loop ends before any ready message.
    /// </summary>
    public Task WaitReadyAsync(CancellationToken cancellation) => ready.Task.WaitAsync(cancellation);
    public Task Failed => failed.Task;

    public Task SendBrowserAsync(JsonElement message, CancellationToken cancellation)
        => Send(new { type = "browser", message }, cancellation);

    public async Task RevokeAgentAsync(string agentId, CancellationToken cancellation)
    {
        await ready.Task.WaitAsync(cancellation).ConfigureAwait(false);
        var pending = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // A second concurrent revocation for the same agent is refused instead of sharing the
        // first one's reply.
        if (!revocations.TryAdd(agentId, pending)) throw new IOException("Revocation already running");
        try
        {
            await Send(new { type = "revoke-agent", agentId }, cancellation).ConfigureAwait(false);
            // A reply must arrive within 30 seconds or WaitAsync throws TimeoutException. The
            // entry is removed on every path, so the agent can be revoked again.
            await pending.Task.WaitAsync(TimeSpan.FromSeconds(30), cancellation).ConfigureAwait(false);
        }
        finally { revocations.TryRemove(agentId, out _); }
    }

    public Task ClosePeerAsync(string connectionId, CancellationToken cancellation)
        => Send(new { type = "close-peer", connectionId }, cancellation);

    public async Task<byte[]> DispatchAsync(VerifiedPipeRequest request, CancellationToken cancellation)
    {
        await ready.Task.WaitAsync(cancellation).ConfigureAwait(false);
        // Once the read loop has ended, no reply could ever arrive, so the request is refused at
        // once.
        if (failed.Task.IsCompleted) throw new ShieldBrokenException("worker");
        var callId = Guid.NewGuid().ToString("N");
        var pending = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The check and the add are made under one lock, so concurrent callers never exceed 16
        // pending calls.
        lock (calls)
        {
            if (calls.Count >= 16) throw new IOException("Worker request limit");
            if (!calls.TryAdd(callId, pending)) throw new IOException("Worker correlation failed");
        }
        try
        {
            try { await Send(new { type="verified-request", callId, connectionId=request.ConnectionId,
            peer=new { agentId=request.Peer.AgentId, appContainerSid=request.Peer.AppContainerSid, ownerSid=request.Peer.OwnerSid },
            request=request.Request }, cancellation).ConfigureAwait(false); }
            catch (IOException exception) when (exception is not ShieldBrokenException) { throw new ShieldBrokenException("worker", exception); }
            // A response from ReadLoop completes pending; a worker failure faults it with
            // ShieldBrokenException.
            try { return await pending.Task.WaitAsync(cancellation).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!pending.Task.IsCompleted)
            {
                // On cancellation the worker gets a best-effort cancel message limited to two
                // seconds. Send failures are swallowed and the original cancellation is rethrown.
                using var notify = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                try { await Send(new { type = "cancel", callId }, notify.Token).ConfigureAwait(false); }
                catch (Exception exception) when (exception is IOException or OperationCanceledException or ObjectDisposedException) { }
                throw;
            }
        }
        finally { calls.TryRemove(callId, out _); }
    }

    private async Task Send(object message, CancellationToken cancellation)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(message);
        // The limit matches the read-side limit in ReadLoop.
        var frame = AgentWire.Frame(payload, AgentWire.ResponseLimit);
        // The frame is built before the lock is taken, so the lock covers only the write and the
        // flush.
        await writeLock.WaitAsync(cancellation).ConfigureAwait(false);
        try { await process.StandardInput.BaseStream.WriteAsync(frame, cancellation).ConfigureAwait(false); await process.StandardInput.BaseStream.FlushAsync(cancellation).ConfigureAwait(false); }
        finally { writeLock.Release(); }
    }

    private async Task ReadLoop()
    {
        try
        {
            var stream = process.StandardOutput.BaseStream;
            while (!shutdown.IsCancellationRequested)
            {
                var header = new byte[4];
                await stream.ReadExactlyAsync(header, shutdown.Token).ConfigureAwait(false);
                // Headers are 4-byte little-endian lengths. A value under 2 or above ResponseLimit
                // is refused before allocating, e.g. a header of 0 ends the loop.
                var length = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(header);
                if (length < 2 || length > AgentWire.ResponseLimit) throw new System.Security.SecurityException("Private frame refused");
                var bytes = new byte[length];
                await stream.ReadExactlyAsync(bytes, shutdown.Token).ConfigureAwait(false);
                // The throwing decoder rejects invalid UTF-8 instead of replacing it.
                using var document = JsonDocument.Parse(new UTF8Encoding(false, true).GetString(bytes));
                var message = document.RootElement;
                // A missing property, a wrong JSON type or an unknown kind throws, and the catch
                // below ends the worker.
                switch (message.GetProperty("kind").GetString())
                {
                    case "ready": if (!ready.TrySetResult(true)) throw new System.Security.SecurityException("Repeated worker ready"); break;
                    // Clone keeps the element valid after the document is disposed at the end of
                    // this iteration.
                    case "browser": await browserOutput(message.GetProperty("message").Clone()).ConfigureAwait(false); break;
                    case "response":
                        // Replies whose call ID is no longer pending, e.g. after cancellation, are
                        // dropped.
                        if (!calls.TryGetValue(message.GetProperty("callId").GetString()!, out var call)) break;
                        // When the worker cannot tell whether a credential was used, the caller
                        // gets an IOException rather than a result.
                        if (message.GetProperty("uncertainUse").GetBoolean())
                        { call.TrySetException(new IOException("Credential-use outcome unknown; inspect activity")); break; }
                        call.TrySetResult(JsonSerializer.SerializeToUtf8Bytes(message.GetProperty("response"))); break;
                    case "revoked":
                        if (!revocations.TryGetValue(message.GetProperty("agentId").GetString()!, out var pendingRevocation)) break;
                        // A reply with ok false faults the waiting RevokeAgentAsync with an
                        // IOException.
                        if (!message.GetProperty("ok").GetBoolean()) { pendingRevocation.TrySetException(new IOException("Grant revocation was not confirmed")); break; }
                        pendingRevocation.TrySetResult(true); break;
                    default: throw new System.Security.SecurityException("Private protocol refused");
                }
            }
        }
        catch
        {
            // Every exit from the loop lands here: errors, end of stream and Dispose's
            // cancellation. All waiters are faulted, so none hangs.
            ready.TrySetException(new ShieldBrokenException("worker"));
            failed.TrySetResult(true);
            foreach (var call in calls.Values) call.TrySetException(new ShieldBrokenException("worker"));
            foreach (var revocation in revocations.Values) revocation.TrySetException(new ShieldBrokenException("worker"));
            shutdown.Cancel();
            // Kill(true) ends the whole child process tree; InvalidOperationException is ignored.
            try { if (!process.HasExited) process.Kill(true); } catch (InvalidOperationException) { }
        }
    }

    private async Task DrainErrors()
    {
        // Stderr is read and discarded. More than 16 * 1024 characters in total kills the child,
        // which also ends the read loop.
        var chunk = new char[1024];
        var count = 0;
        try
        {
            while (true)
            {
                var read = await process.StandardError.ReadAsync(chunk, shutdown.Token).ConfigureAwait(false);
                if (read <= 0) break;
                count += read;
                if (count > 16 * 1024) { shutdown.Cancel(); process.Kill(true); break; }
            }
        }
        catch { }
    }

    public void Dispose()
    {
        // Cancelling first stops both loops. Dispose then waits up to two seconds for them before
        // releasing the process and the lock.
        shutdown.Cancel();
        try { if (!process.HasExited) process.Kill(true); } catch (InvalidOperationException) { }
        try { Task.WhenAll(reader, errors).Wait(2000); } catch (AggregateException) { }
        process.Dispose();
        shutdown.Dispose();
        writeLock.Dispose();
    }
}

internal static class OwnerPrivateFiles
{
    public static void Require(string path, string ownerSid)
    {
        // Reparse points are refused.
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new System.Security.SecurityException("Reparse private path");
        System.Security.AccessControl.FileSystemSecurity security = Directory.Exists(path)
            ? new DirectoryInfo(path).GetAccessControl()
            : new FileInfo(path).GetAccessControl();
        // The owner must be exactly the given SID.
        if (security.GetOwner(typeof(System.Security.Principal.SecurityIdentifier))?.Value != ownerSid)
            throw new System.Security.SecurityException("Private path owner mismatch");
        // Inherited and explicit rules are both read. Any Allow rule for a SID other than the
        // owner and the two fixed SIDs below fails, while Deny rules are ignored.
        foreach (System.Security.AccessControl.FileSystemAccessRule rule
            in security.GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier)))
        {
            var sid = rule.IdentityReference.Value;
            if (rule.AccessControlType == System.Security.AccessControl.AccessControlType.Allow
                && sid != ownerSid && sid != "S-1-5-18" && sid != "S-1-5-32-544")
                throw new System.Security.SecurityException("Path is not private to the trusted owner");
        }
    }
}

internal static class OwnerIdentity
{
    public static string RequireOwnerSid()
    {
        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        var sid = identity.User?.Value ?? throw new System.Security.SecurityException("Owner identity unavailable");
        // Refuses AppContainer tokens and user SIDs without the listed prefix.
        if (TokenInformation.IsAppContainer(identity.AccessToken) || !sid.StartsWith("S-1-5-21-", StringComparison.Ordinal))
            throw new System.Security.SecurityException("Owner process required");
        return sid;
    }
}
