/*
 * Entry point that picks a mode from the first argument: the "launch-agent", "enrol-agent" and
 * "forget-agent" verbs go to ShieldAgentLauncher, and any other invocation runs the host over
 * standard input and output. Known failures become exit codes here: 4 when another host owns the
 * pipe, 3 for broken-shield and Win32 errors, and 2 for security rejections, while normal
 * completion returns the result of the chosen path.
 */
using System.ComponentModel;
using System;
using System.Security;

namespace DalteTro.NativePeerIdentity
{
    public static class NativeHostProgram
    {
        public static int Main(string[] args)
        {
            try
            {
                // Verbs are matched exactly and case-sensitively against args[0]; the async
                // launcher is blocked on because Main is synchronous.
                if (args.Length > 0 && args[0] == "launch-agent") return ShieldAgentLauncher.RunVerbAsync(args).GetAwaiter().GetResult();
                if (args.Length > 0 && args[0] == "enrol-agent") return ShieldAgentLauncher.EnrolVerb(args);
                if (args.Length > 0 && args[0] == "forget-agent") return ShieldAgentLauncher.ForgetVerb(args);
                // With no recognised verb the process is driven over its standard streams, which
                // stay open until RunAsync completes.
                using var input = Console.OpenStandardInput();
                using var output = Console.OpenStandardOutput();
                return ShieldHostEntry.RunAsync(input, output, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (ShieldPipeOwnedException error)
            {
                // Another host owns this profile's pipe: report it and exit without retrying.
                Console.Error.WriteLine("Agent Shield: " + error.Message);
                // Exceptions of any other type are not caught here and end the process unhandled.
                return 4;
            }
            catch (ShieldBrokenException) { return 3; }
            catch (Win32Exception) { return 3; }
            catch (SecurityException) { return 2; }
        }
    }
}
