using System.Security;

namespace DalteTro.NativePeerIdentity.Tests;

// One class, so that no other test writes to the captured stderr.
public class AgentVerbTests
{
    [Fact]
    public void RegistryEnrolsForgetsAndCompletesRevocations()
    {
        var state = TestFiles.Private();
        AgentRegistry.Enrol(state, "agent-one", "S-1-15-2-7");
        Assert.Equal([new EnrolledAgent("agent-one", "S-1-15-2-7")], AgentRegistry.List(state));
        Assert.True(AgentRegistry.IsEnrolled(state, "agent-one"));
        Assert.True(AgentRegistry.Forget(state, "agent-one"));
        Assert.False(AgentRegistry.IsEnrolled(state, "agent-one"));
        Assert.Empty(AgentRegistry.List(state));
        Assert.Equal(["agent-one"], AgentRegistry.PendingRevocations(state));
        AgentRegistry.CompleteRevocation(state, "agent-one");
        Assert.Empty(AgentRegistry.PendingRevocations(state));
        // An agent id that could climb out of the state directory is refused.
        Assert.Throws<SecurityException>(() => AgentRegistry.Enrol(state, "..\\agent-one", "S-1-15-2-7"));
    }

    [Fact]
    public void ForgetAgentMarksTheEnrolledAgentAndRefusesAnUnknownOne()
    {
        // Uses the host's real state directory because forget-agent takes no directory argument.
        var state = ShieldHostEntry.StateDirectory();
        Directory.CreateDirectory(state);
        AgentRegistry.Enrol(state, ShieldHostEntry.AgentId, "S-1-15-2-7");
        Assert.Equal(0, NativeHostProgram.Main(["forget-agent"]));
        Assert.Contains(ShieldHostEntry.AgentId, AgentRegistry.PendingRevocations(state));
        AgentRegistry.CompleteRevocation(state, ShieldHostEntry.AgentId);
        // The agent is forgotten by now, so a second forget fails with exit code 1.
        Assert.Equal(1, RunWithStderr(["forget-agent"], out var error));
        Assert.Contains("not enrolled", error);
    }

    [Fact]
    public void LaunchAgentWithoutItsArgumentsPrintsUsage()
    {
        // Two of the three required arguments exit with 1 and print the usage.
        Assert.Equal(1, RunWithStderr(["launch-agent", "bundle", "agent.mjs"], out var error));
        Assert.StartsWith("usage: launch-agent <bundle-directory> <entry-file> <workspace-directory>", error);
    }

    /// <summary>
    /// Console.Error is restored and the text captured even when Main throws.
    /// </summary>
    private static int RunWithStderr(string[] args, out string error)
    {
        var original = Console.Error;
        var captured = new StringWriter();
        Console.SetError(captured);
        try { return NativeHostProgram.Main(args); }
        finally { Console.SetError(original); error = captured.ToString(); }
    }
}
