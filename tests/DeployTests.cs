/*
 * Deploys a package file that holds only the agent's ProductName and ProductVersion, both to
 * TARGET and to this machine. The tests check the product list afterwards, the removal of the
 * copied package and the mapped drive, and the order of the status messages. A wrong password is
 * also checked, to show that the drive is still unmapped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AutoMate.Resources.SMC.AgentDeployWizard;
using Xunit;

public class DeployTests : TargetMachines
{
    readonly List<string> m_Statuses = new List<string>();
    readonly string m_Package;

    public DeployTests()
    {
        m_Package = Path.Combine(Root, "agent.msi");
        // The package carries the agent's own name and version constants, so the product line the
        // install writes equals Agent.
        File.WriteAllLines(m_Package, new[] { "ProductName=" + Constant("AGENT_PRODUCT_NAME"), "ProductVersion=" + Constant("AGENT_VERSION") });
        Install.StatusUpdated += m_Statuses.Add;
    }

    [Fact]
    public void DeploysToARemoteMachine()
    {
        Write(Target, "Win32_Product.txt");
        var result = Install.StartRemoteInstall(Target, "CORP", "admin", "secret", m_Package, "");

        Assert.Equal(0, result);
        Assert.Equal(R.Status_InstallationSuccessful, Install.GetErrorMessage(result));
        Assert.Equal(new[] { Agent }, Read(Target, "Win32_Product.txt"));
        Assert.False(File.Exists(Path.Combine(Machines, Target, "c$", "agent.msi")));
        Assert.False(Directory.Exists(Path.Combine(Root, "D:")));
        var steps = new[] { R.Status_MappingDrive, R.Status_CopyingAgent, R.Status_Connecting, R.Status_Installing, R.Status_Remove, R.Status_UnMapping };
        Assert.Equal(Array.ConvertAll(steps, step => string.Format(step, Target)), m_Statuses);
    }

    [Fact]
    public void InstallsOnThisMachine()
    {
        Directory.CreateDirectory(Path.Combine(Machines, Environment.MachineName));

        // For this machine no credentials are given, and the statuses show that only the local
        // install is reported, with no drive mapping or copying.
        Assert.Equal(0, Install.StartRemoteInstall(Environment.MachineName, "", "", "", m_Package, ""));
        Assert.Equal(new[] { Agent }, Read(Environment.MachineName, "Win32_Product.txt"));
        Assert.Equal(new[] { R.Status_InstallingLocally }, m_Statuses);
    }

    [Fact]
    public void AWrongPasswordUnmapsTheDrive()
    {
        // A wrong password gives the result 1 and a Status prefixed with the machine name.
        Assert.Equal(1, Install.StartRemoteInstall(Target, "CORP", "admin", "wrong", m_Package, ""));
        Assert.Equal(Target + " : " + R.Status_Error_BadCredentials, Install.Status);
        Assert.False(Directory.Exists(Path.Combine(Root, "D:")));
    }
}
