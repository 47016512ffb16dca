using System;
using System.IO;
using System.Reflection;
using AutoMate.AgentDeployWizard;

/// <summary>
/// Lays out stand-in target machines in a temp folder named by STUB_MACHINES, with the machine
/// TARGET and its account CORP\admin, and makes that folder the current one.
/// </summary>
public abstract class TargetMachines : IDisposable
{
    protected const string Target = "TARGET";
    protected readonly string Root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    internal readonly RemoteInstall Install = new RemoteInstall();
    readonly string m_WorkingFolder = Environment.CurrentDirectory;

    protected TargetMachines()
    {
        Directory.CreateDirectory(Path.Combine(Machines, Target, "c$"));
        Write(Target, "accounts.txt", @"CORP\admin=secret");
        Environment.SetEnvironmentVariable("STUB_MACHINES", Machines);
        Environment.CurrentDirectory = Root;
    }

    protected string Machines => Path.Combine(Root, "machines");

    /// <summary>
    /// The product that RemoteInstall looks for, as a Win32_Product line.
    /// </summary>
    protected static string Agent => "Name=" + Constant("AGENT_PRODUCT_NAME") + "|Version=" + Constant("AGENT_VERSION");

    protected static string Constant(string name) =>
        (string)typeof(RemoteInstall).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();

    protected void Write(string machine, string file, params string[] lines) =>
        File.WriteAllLines(Path.Combine(Machines, machine, file), lines);

    protected string[] Read(string machine, string file) => File.ReadAllLines(Path.Combine(Machines, machine, file));

    public void Dispose()
    {
        Environment.CurrentDirectory = m_WorkingFolder;
        Directory.Delete(Root, true);
    }
}
