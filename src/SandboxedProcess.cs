using Microsoft.Win32.SafeHandles;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace DalteTro.NativePeerIdentity;
public sealed class SandboxedProcess : IDisposable
{
    /// <summary>
    /// Both handles are owned by this instance and are closed only by Dispose.
    /// </summary>
    private readonly SafeFileHandle process, job;
    public uint ProcessId { get; }
    public string PackageSid { get; }
    internal SandboxedProcess(SafeFileHandle process, SafeFileHandle job, uint processId, string packageSid) { this.process = process; this.job = job; ProcessId = processId; PackageSid = packageSid; }
    public uint Wait(int milliseconds)
    {
        // The unchecked cast turns -1 into the infinite wait value, and 258 is the Win32
        // wait-timeout result. Any other result except 0 is raised as a Win32Exception.
        var wait = Native.WaitForSingleObject(process, unchecked((uint)milliseconds)); if (wait == 258) throw new TimeoutException("Sandbox timed out"); if (wait != 0) throw new Win32Exception(Marshal.GetLastWin32Error());
        uint code;
        WindowsSandboxLauncher.Check(Native.GetExitCodeProcess(process, out code), "Windows operation"); return code;
    }
    public uint Wait(int milliseconds, CancellationToken cancel)
    {
        var sw = Stopwatch.StartNew();
        uint wait;
        // Waits in slices of at most 200 ms so cancellation is checked between slices. With -1
        // there is no deadline. With 450, the slices are 200, 200 and about 50 ms, and then the
        // next pass throws a timeout.
        do { cancel.ThrowIfCancellationRequested(); uint slice = 200; if (milliseconds != -1) { var remaining = milliseconds - sw.ElapsedMilliseconds; if (remaining <= 0) throw new TimeoutException("Sandbox timed out"); slice = (uint)Math.Min(slice, remaining); } wait = Native.WaitForSingleObject(process, slice); }
        while (wait == 258);
        if (wait != 0) throw new Win32Exception(Marshal.GetLastWin32Error());
        uint code;
        WindowsSandboxLauncher.Check(Native.GetExitCodeProcess(process, out code), "Windows operation"); return code;
    }
    /// <summary>
    /// The job handle is closed before the process handle.
    /// </summary>
    public void Dispose() { job.Dispose(); process.Dispose(); }
}
