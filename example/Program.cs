/*
 * Reads one machine's operating system, .NET Framework 4.8 state, Win32_Product provider and
 * installed agent version, then installs the package and reads the agent version again. Status
 * messages raised on the way are echoed to the console, and the install result is the exit code.
 */
using System;
using AutoMate.AgentDeployWizard;

/// <summary>
/// Checks one machine and deploys the agent to it, printing each status as it comes.
/// </summary>
static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 5)
        {
            Console.Error.WriteLine("usage: AgentDeployWizard.Example MACHINE DOMAIN USER PASSWORD PACKAGE [OPTIONS]");
            // Exit code 2 marks a usage error: five arguments are needed, and OPTIONS may be left
            // off.
            return 2;
        }
        string machine = args[0], domain = args[1], user = args[2], password = args[3];
        var install = new RemoteInstall();
        // This is subscribed before the first call so that every status raised during the checks
        // and the install is printed.
        install.StatusUpdated += Console.WriteLine;

        Console.WriteLine("Operating system: " + install.GetOSInfo(machine, domain, user, password));
        Console.WriteLine(".NET Framework 4.8: " + install.CheckDotNetInstallation(machine, domain, user, password));
        Console.WriteLine("Win32_Product provider: " + install.IsWMIInstalled(machine, domain, user, password));
        var version = string.Empty;
        Console.WriteLine("Agent installed: " + install.IsAgentInstalled(machine, domain, user, password, ref version) + " " + version);

        // A missing OPTIONS argument is passed as an empty string.
        var result = install.StartRemoteInstall(machine, domain, user, password, args[4], args.Length > 5 ? args[5] : string.Empty);
        Console.WriteLine(install.GetErrorMessage(result));
        Console.WriteLine("Agent installed: " + install.IsAgentInstalled(machine, domain, user, password, ref version) + " " + version);
        return result;
    }
}
