/*
 * Runs RemoteInstall's WMI checks against TARGET, writing its class and registry files before each
 * call. The tests cover agent detection and uninstall, the .NET 4.8 release, the Win32_Product
 * provider, IsHotFixInstalled and the operating system description. They also cover the name
 * lookup from an address, starting a process on the target, and the statuses for an unknown
 * machine or a bad password.
 */
using System;
using System.IO;
using AutoMate.AgentDeployWizard;
using AutoMate.Resources.SMC.AgentDeployWizard;
using Xunit;

public class WmiTests : TargetMachines
{
    [Fact]
    public void TellsWhetherTheAgentIsInstalled()
    {
        Write(Target, "Win32_Product.txt", "Name=Other|Version=22.1", Agent);
        var version = "before";
        Assert.True(Install.IsAgentInstalled(Target, "CORP", "admin", "secret", ref version));
        // The version is set from the matching Win32_Product line, replacing the value passed in.
        Assert.Equal(Constant("AGENT_VERSION"), version);

        // With only the version changed, the agent no longer counts as installed, so the name
        // alone is not enough.
        Write(Target, "Win32_Product.txt", Agent.Replace("Version=22.", "Version=21."));
        Assert.False(Install.IsAgentInstalled(Target, "CORP", "admin", "secret", ref version));
    }

    [Fact]
    public void UninstallsTheAgent()
    {
        Write(Target, "Win32_Product.txt", "Name=Other|Version=1.0", Agent);
        Assert.Equal(UninstallResult.Success, Install.UninstallAgent(Target, "CORP", "admin", "secret"));
        Assert.Equal(new[] { "Name=Other|Version=1.0" }, Read(Target, "Win32_Product.txt"));

        // A second uninstall finds no agent line and reports NoProduct.
        Assert.Equal(UninstallResult.NoProduct, Install.UninstallAgent(Target, "CORP", "admin", "secret"));
    }

    [Fact]
    public void ChecksDotNet48()
    {
        const string key = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\";
        // Registry keys in the file are the subkey and value name joined by a backslash, which is
        // why key ends with one.
        Write(Target, "registry.txt", key + "Install=1", key + "Release=528040");
        Assert.True(Install.CheckDotNetInstallation(Target, "CORP", "admin", "secret"));

        Write(Target, "registry.txt", key + "Install=1", key + "Release=528039");
        Assert.False(Install.CheckDotNetInstallation(Target, "CORP", "admin", "secret"));
        Assert.Equal(R.Status_DotNetNotPresent, Install.Status);

        Write(Target, "registry.txt");
        // Status is cleared first, to show that a missing registry value sets the message itself
        // rather than leaving the earlier one.
        Install.Status = null;
        Assert.False(Install.CheckDotNetInstallation(Target, "CORP", "admin", "secret"));
        Assert.Equal(R.Status_DotNetNotPresent, Install.Status);
    }

    [Fact]
    public void ChecksTheProviderAndTheHotfix()
    {
        // With no Win32_Product.txt the query throws "Invalid class", which IsWMIInstalled reports
        // as the provider being absent.
        Assert.False(Install.IsWMIInstalled(Target, "CORP", "admin", "secret"));
        Assert.Equal(R.Status_Win32ProudctNotPresent, Install.Status);
        Write(Target, "Win32_Product.txt");
        Assert.True(Install.IsWMIInstalled(Target, "CORP", "admin", "secret"));

        Assert.False(Install.IsHotFixInstalled(Target, "CORP", "admin", "secret"));
        // IsHotFixInstalled returns true once the update's Uninstall key has a DisplayName value.
        Write(Target, "registry.txt", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\KB943232-v2\DisplayName=Hotfix for Windows");
        Assert.True(Install.IsHotFixInstalled(Target, "CORP", "admin", "secret"));
    }

    [Fact]
    public void ReadsTheOperatingSystem()
    {
        Write(Target, "Win32_OperatingSystem.txt", "Caption=Microsoft® Windows Server® 2008 Standard |ServicePackMajorVersion=2|OSArchitecture=64-bit");
        // The ® signs and the trailing space of Caption are dropped, and the service pack is added
        // only when its major version is not 0.
        Assert.Equal("Microsoft Windows Server 2008 Standard Service Pack 2 64-bit", Install.GetOSInfo(Target, "CORP", "admin", "secret"));

        Write(Target, "Win32_OperatingSystem.txt", "Caption=Microsoft Windows 10 Pro|ServicePackMajorVersion=0|OSArchitecture=32-bit");
        Assert.Equal("Microsoft Windows 10 Pro 32-bit", Install.GetOSInfo(Target, "CORP", "admin", "secret"));
    }

    [Fact]
    public void FindsTheNameFromAnAddress()
    {
        // hosts.txt maps the address to target, which is then matched to the folder TARGET without
        // regard to case.
        File.WriteAllLines(Path.Combine(Machines, "hosts.txt"), new[] { "127.0.0.5 target" });
        Write(Target, "Win32_BIOS.txt", "Manufacturer=Stand-in");
        Assert.Equal(Target, Install.GetRemoteComputerName("127.0.0.5", "CORP", "admin", "secret"));
    }

    [Fact]
    public void StartsAProcessOnTheTarget()
    {
        Install.ConnectRemoteComputer(Target, "CORP", "admin", "secret", TimeSpan.FromMinutes(1), @"\root\cimv2");
        // C:\ is the target's c$ folder, so pwd writes that folder's path into ran.txt there.
        Assert.Equal(0, Install.CreateProcess("pwd > ran.txt", @"C:\"));
        Assert.Equal(Path.Combine(Machines, Target, "c$"), File.ReadAllText(Path.Combine(Machines, Target, "c$", "ran.txt")).Trim());
    }

    [Fact]
    public void ChecksTheMachineAndTheAccount()
    {
        Assert.False(Install.IsWMIInstalled("NOWHERE", "CORP", "admin", "secret"));
        Assert.Equal("NOWHERE : " + R.Status_Error_CannotContact, Install.Status);

        Assert.False(Install.IsWMIInstalled(Target, "CORP", "admin", "wrong"));
        Assert.Equal(Target + " : " + R.Status_Error_BadCredentials, Install.Status);

        // With no domain a bare account is the target's own; one naming its domain is kept.
        Write(Target, "Win32_Product.txt");
        Assert.True(Install.IsWMIInstalled(Target, "", @"CORP\admin", "secret"));
        Write(Target, "accounts.txt", @"TARGET\local=pass");
        Assert.True(Install.IsWMIInstalled(Target, "", "local", "pass"));
    }
}
