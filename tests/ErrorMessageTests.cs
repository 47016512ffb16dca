/*
 * Checks how GetErrorMessage turns installer return codes into messages.
 */
using AutoMate.AgentDeployWizard;
using AutoMate.Resources.SMC.AgentDeployWizard;
using Xunit;

public class ErrorMessageTests
{
    [Fact]
    public void InstallerCodesBecomeMessages()
    {
        var install = new RemoteInstall { Status = "already set" };

        Assert.Equal(R.Status_InstallationSuccessful, install.GetErrorMessage(0));
        Assert.Equal(R.Status_FileNotFound, install.GetErrorMessage(2));
        Assert.Equal(R.Status_PathNotFound, install.GetErrorMessage(3));
        Assert.Equal(R.Status_HotfixRequired, install.GetErrorMessage(1337));
        Assert.Equal(R.Status_InstallationInaccessible, install.GetErrorMessage(1619));
        Assert.Equal(R.Status_InstallationCorrupt, install.GetErrorMessage(1620));
        // Codes 1 and -1 have no message of their own, so they return whatever Status already
        // holds.
        Assert.Equal("already set", install.GetErrorMessage(1));
        Assert.Equal("already set", install.GetErrorMessage(-1));
        // Any other code gets the unhandled-error text followed by the code and a closing
        // parenthesis, as 1603 shows.
        Assert.Equal(R.Status_UnhandledMSIError + "1603)", install.GetErrorMessage(1603));
        Assert.EndsWith("(1603)", install.GetErrorMessage(1603));
    }
}
