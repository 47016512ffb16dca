/*
 * Installs, uninstalls and inspects an agent MSI on Windows machines through WMI, using supplied
 * credentials. For a remote install, StartRemoteInstall maps the target's C$ share to a free local
 * drive letter and copies the MSI there. It then connects a WMI scope with ConnectRemoteComputer,
 * calls Win32_Product.Install on the copy, deletes the copy and unmaps the share. Each public
 * check (hotfix, OS, .NET, Win32_Product, computer name, installed agent) and the uninstall first
 * call ConnectRemoteComputer, which replaces the shared m_WorkingNamespace field that the private
 * helpers then query. Progress text goes into Status and, at most steps, out through
 * StatusUpdated; failures are mostly reported by setting Status and returning a failure value.
 */
using System;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;         
using AutoMate.Utilities.v11;

namespace AutoMate.AgentDeployWizard
{
    /// <summary>
    /// Each public method reconnects and overwrites m_WorkingNamespace, so an instance holds one
    /// target connection at a time and every helper works against whichever target was connected
    /// last.
    /// </summary>
    class RemoteInstall
    {
        // Handler and event declaration
        internal delegate void StatusUpdate(string message);
        /// <summary>
        /// Raised synchronously on the calling thread with the text just stored in Status; error
        /// messages are stored in Status without raising it, except in GetRemoteComputerName.
        /// </summary>
        internal event StatusUpdate StatusUpdated;
        /// <summary>
        /// Last progress or error message; callers read it after a false, 1 or Fail result to learn
        /// why, and GetErrorMessage returns it as-is for codes 1 and -1.
        /// </summary>
        internal string Status { get; set; }
        const int FOUR_POINT_FIVE_ONE_VERSION = 378675;
        const int FOUR_POINT_EIGHT_VERSION = 528040;
        /// <summary>
        /// Only the text before the first dot ("22") is used, as a Version LIKE '22%' filter in the
        /// agent query.
        /// </summary>
        const string AGENT_VERSION = "22.1.0.64";
        /// <summary>
        /// Matched as a Name prefix in the agent query and shown in the uninstall status text.
        /// </summary>
        const string AGENT_PRODUCT_NAME = "Automate Enterprise 2022 Agent";

        /// <summary>
        /// Scope from the most recent ConnectRemoteComputer call; it is null before the first call
        /// and after a failed connect, so every helper that reads it needs a successful connect
        /// first.
        /// </summary>
        ManagementScope m_WorkingNamespace;

        private void RaiseStatusUpdated(string message)
        {
            if (StatusUpdated != null)
            {
                StatusUpdated(message);
            }
        }

        /// <summary>
        /// Returns the MSI result code from LocalInstall or InstallProduct (0 on success), or 1
        /// when no drive letter is free or any step throws, with the reason left in Status.
        /// </summary>
        internal int StartRemoteInstall (string RemoteMachineName, string domainName, string username, string password, string localmsiPath, string installOptions)
        {
            // Created before the try so the finally block can reach it and unmap the share
            // whichever step failed.
            var networkDrive = new NetworkDrive();
            try
            {
                // Case-insensitive match on the bare local machine name only; an IP address or
                // fully qualified name for this machine still takes the remote path.
                if (RemoteMachineName.ToUpper().Equals(System.Environment.MachineName.ToUpper())) 
                {
                    Status = AutoMate.Resources.SMC.AgentDeployWizard.R.Status_InstallingLocally;
                    RaiseStatusUpdated(Status);
                    // Local installs skip share mapping and copying and run the MSI from the path
                    // given.
                    return LocalInstall(localmsiPath, installOptions, true);
                }

                Status = string.Format(AutoMate.Resources.SMC.AgentDeployWizard.R.Status_MappingDrive, RemoteMachineName);
                RaiseStatusUpdated(Status);

                networkDrive.Force = true;
                // The administrative C$ share, so the copied MSI lands at the root of the target's
                // C drive.
                networkDrive.ShareName = "\\\\" + RemoteMachineName + "\\c$";
                // Yields a form like "F:" with no trailing backslash, or null when D: through Z:
                // are all in use.
                var driveLetter = NextDriveLetter();
                if (driveLetter != null)
                {
                    networkDrive.LocalDrive = driveLetter;
                    var dUserName = username;
                    // The domain is prepended only to a bare account name. Example: "bob" with
                    // domainName "CORP" maps as "CORP\bob", while "bob@corp" or "CORP\bob" is
                    // passed unchanged.
                    if (username.IndexOf("@") < 0 && username.IndexOf("\\") < 0 && !string.IsNullOrEmpty(domainName))
                    {
                        dUserName = domainName + "\\" + username;
                    }
                    networkDrive.MapDrive(dUserName, password);
                    Status = string.Format(AutoMate.Resources.SMC.AgentDeployWizard.R.Status_CopyingAgent, RemoteMachineName);
                    RaiseStatusUpdated(Status);
                    // Example: localmsiPath "D:\setup\agent.msi" with drive "F:" copies to
                    // "F:\agent.msi", overwriting any earlier copy.
                    var destinationMsiPath = driveLetter + "\\" + Path.GetFileName(localmsiPath);
                    File.Copy(localmsiPath, destinationMsiPath, true);

                    Status = string.Format(AutoMate.Resources.SMC.AgentDeployWizard.R.Status_Connecting, RemoteMachineName);
                    RaiseStatusUpdated(Status);

                    // Three-minute WMI connection timeout, the same value every other public check
                    // uses.
                    var connectionTimeout = new TimeSpan(0, 3, 0);
                    var WMINamespace = @"\root\cimv2";

                    // Passes the original username, not dUserName, because ConnectRemoteComputer
                    // applies its own domain handling.
                    ConnectRemoteComputer(RemoteMachineName, domainName, username, password, connectionTimeout, WMINamespace);
                    Status = string.Format(AutoMate.Resources.SMC.AgentDeployWizard.R.Status_Installing, RemoteMachineName);

                    RaiseStatusUpdated(Status);
                    // The same file as seen from the target itself, e.g. "C:\agent.msi"; WMI runs
                    // the install on the remote machine, where the local mapped letter does not
                    // exist.
                    var remoteMsiPath = "C:" + "\\" + (Path.GetFileName(localmsiPath));
                    // The result code is held so the delete and unmap can run before it is
                    // returned.
                    var result = InstallProduct(remoteMsiPath, installOptions, true);

                    //driveLetter name is like this " G:" not "G:\"
                    //remove copied MSI from shared folder
                    /*Installer or computer seems to hold a lock on the file even after the msi install has finished*/
                    System.Threading.Thread.Sleep(10000);
                    Status = string.Format(AutoMate.Resources.SMC.AgentDeployWizard.R.Status_Remove , RemoteMachineName);
                    RaiseStatusUpdated(Status);
                    // Deletes through the mapped letter, so it has to happen before UnMapDrive
                    // below.
                    FileUtilities.Delete(destinationMsiPath);

                    Status = string.Format(AutoMate.Resources.SMC.AgentDeployWizard.R.Status_UnMapping, RemoteMachineName);
                    RaiseStatusUpdated(Status);
                    networkDrive.UnMapDrive();

                    return result;
                }
                else
                {
                    // Status is set but not raised, and the method falls through to return 1.
                    Status = "An agent deploy needs to map a drive letter, all drive letters are currently in use, please make one available on " + System.Environment.MachineName + ". Then retry the deploy.";
                }
            }
            catch (Exception error)
            {
                // Connection and install failures arrive here as exceptions, for example
                // ArgumentException from ConnectRemoteComputer or the wrapped ManagementException
                // from InstallProduct, and are prefixed with the machine name.
                Status = RemoteMachineName + " : " + error.Message;
            }
            finally
            {
                //try to unmap drive networkDrive.UnMapDrive
                try
                {
                    // Skipped for a local install because no drive was mapped; any exception from
                    // unmapping is ignored.
                    if (!RemoteMachineName.ToUpper().Equals(System.Environment.MachineName.ToUpper()))
                    {
                        networkDrive.UnMapDrive();
                    }
                }
                catch { }
            }
            // Reached only on failure; GetErrorMessage(1) then returns the Status set above.
            return 1;
        }

        /// <summary>
        /// Runs the MSI on this machine through the local WMI namespace and returns
        /// Win32_Product.Install's ReturnValue.
        /// </summary>
        internal int LocalInstall(string msiFilePath, string installOptions, bool allUsers)
        {
            var connection = new ConnectionOptions();
            // No credentials are set, so the call runs under the caller's own identity with
            // privileges enabled.
            connection.Impersonation = ImpersonationLevel.Impersonate;
            connection.Authentication = AuthenticationLevel.PacketPrivacy;
            connection.EnablePrivileges = true;

            ManagementScope newScope = new ManagementScope(@"\\.\root\CIMV2", connection);
            ManagementPath classPath = new ManagementPath("Win32_Product");
            ManagementClass r = new ManagementClass(newScope, classPath, null);
            ManagementBaseObject inParams = null;
            try 
            {
                inParams = r.GetMethodParameters("Install");
            }
            catch (Exception ex)
            {
                // Rewrapped as a plain Exception that carries only the message text.
                throw new Exception(ex.Message);
            }
            //Add the input parameters.
            inParams["AllUsers"] = allUsers;
            inParams["Options"] = installOptions;
            inParams["PackageLocation"] = msiFilePath;

            ManagementBaseObject ret = r.InvokeMethod("Install", inParams, null);
            // ReturnValue is a WMI uint32 and arrives boxed as uint, so it is unboxed as uint
            // before the int cast; unboxing it directly as int would throw.
            uint resultCode = (uint)ret.Properties["ReturnValue"].Value;

            return ((int)resultCode);
        }


        /// <summary>
        /// Builds a scope for "\\" + computerName + WMINamespace, e.g. "\\PC01\root\cimv2",
        /// connects it and stores it in m_WorkingNamespace. On failure it throws an
        /// ArgumentException carrying a localized reason.
        /// </summary>
        internal void ConnectRemoteComputer(string computerName, string domainName, string userName, string password, TimeSpan connectionTimeout, string WMINamespace)
        {
            var connection = new ConnectionOptions();
            connection.Authentication = AuthenticationLevel.Default;
            connection.Impersonation = ImpersonationLevel.Impersonate;

            // With no domain, a bare account is treated as local to the target, e.g. "PC01\admin";
            // one that already names its domain ("CORP\bob" or "bob@corp") is kept as given.
            if ((domainName == null) || (domainName == string.Empty))
            {
                connection.Username = (userName.IndexOf("@") >= 0 || userName.IndexOf("\\") >= 0) ? userName : computerName + @"\" + userName;
                connection.Authority = null;
                connection.Password = password;
            }
            else
            {
                // Case-sensitive comparison with the local machine name; when they are equal, the
                // credentials are cleared and the connection uses the current process identity.
                if (domainName == Environment.MachineName)
                {
                    connection.Username = null;
                    connection.Authority = null;
                    connection.Password = null;
                }
                else
                {
                    // Domain-qualified names are cut to the bare account because the domain goes
                    // into Authority. Example: "bob@corp" or "CORP\bob" with domainName "CORP"
                    // gives Username "bob" and Authority "NTLMdomain:CORP".
                    if (userName.IndexOf("@") >= 0)
                    {
                        connection.Username = userName.Substring(0, userName.IndexOf("@"));
                    }
                    else
                    {
                        if (userName.IndexOf("\\") >= 0)
                        {
                            connection.Username = userName.Substring(userName.IndexOf("\\") + 1);
                        }
                        else
                        {
                            connection.Username = userName;
                        }
                    }
                    // The NTLMdomain: prefix selects NTLM authentication against the given domain.
                    connection.Authority = "NTLMdomain:" + domainName;
                    connection.Password = password;
                }
            }
            connection.Timeout = connectionTimeout;
            connection.EnablePrivileges = true;
            // A new scope is made on every call, so any earlier connection held in the field is
            // replaced.
            m_WorkingNamespace = new ManagementScope();
            m_WorkingNamespace.Path = new ManagementPath(@"\\" + computerName + WMINamespace);
            m_WorkingNamespace.Options = connection;
            try
            {
                m_WorkingNamespace.Connect();
            }
            catch (COMException cex)
            {
                // The field is cleared before rethrowing, so no earlier target's scope stays in
                // use after a failed connect.
                m_WorkingNamespace = null;
                // COMException is reported as an unreachable machine, and the original is kept as
                // InnerException.
                throw new ArgumentException(AutoMate.Resources.SMC.AgentDeployWizard.R.Status_Error_CannotContact, cex);
            }
            catch (UnauthorizedAccessException uex)
            {
                m_WorkingNamespace = null;
                // Access denial is reported as bad credentials, again keeping the original as
                // InnerException.
                throw new ArgumentException(AutoMate.Resources.SMC.AgentDeployWizard.R.Status_Error_BadCredentials, uex);
            }
        }

        /// <summary>
        /// Remote counterpart of LocalInstall on the connected scope; the positional array must
        /// follow the Install method's parameter order: PackageLocation, Options, AllUsers.
        /// </summary>
        internal int InstallProduct(string msiFilePath, string installOptions, bool allUsers)
        {
            // m_WorkingNamespace must come from a successful ConnectRemoteComputer; this check
            // does not reconnect.
            if (!m_WorkingNamespace.IsConnected)
                throw new InvalidOperationException(AutoMate.Resources.SMC.AgentDeployWizard.R.Status_Error_NotBound);
            var rClass = new ManagementClass(m_WorkingNamespace,
                                            new ManagementPath("Win32_Product"),
                                            new ObjectGetOptions());
            try
            {
                object[] parameters = { msiFilePath, installOptions, allUsers };
                // The object[] overload returns the method's ReturnValue directly, boxed as uint.
                var ret = (uint)rClass.InvokeMethod("Install", parameters);
                return (int)ret;
            }
            catch (ManagementException mex)
            {
                // Only ManagementException is translated here; other errors propagate unchanged to
                // the caller's catch.
                throw new Exception(AutoMate.Resources.SMC.AgentDeployWizard.R.Status_Error_InstallFailedRPC, mex);
            }
        }

        /// <summary>
        /// Starts a command on the connected target with Win32_Process.Create and returns its
        /// ReturnValue, where 0 means the process was created; the new process ID is not returned.
        /// </summary>
        internal int CreateProcess(string command , string workingDir)
        {
            if (!m_WorkingNamespace.IsConnected)
                throw new InvalidOperationException("Object is not bound to WMI namespace. Use one of Connect methods before this operation.");
            var rClass = new ManagementClass(m_WorkingNamespace,
                                            new ManagementPath("Win32_Process"),
                                            new ObjectGetOptions());
            ManagementBaseObject inParams = null;
            try
            {
                inParams = rClass.GetMethodParameters("Create");
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            inParams["CommandLine"] = command;
            inParams["CurrentDirectory"] = workingDir;
            ManagementBaseObject ret = rClass.InvokeMethod("Create", inParams, null);

            // Goes through ToString and Convert so the uint ReturnValue becomes an int without an
            // unboxing cast.
            string resultCode = ret.Properties["ReturnValue"].Value.ToString();
            int result = Convert.ToInt32(resultCode);
            return result;
        }

        /// <summary>
        /// Returns NoProduct when no matching agent exists and Success or Fail from the uninstall.
        /// It also returns Fail, with Status set, when connecting or uninstalling throws.
        /// </summary>
        internal UninstallResult UninstallAgent(string RemoteMachineName, string domainName, string username, string password)
        {
            var result = UninstallResult.NoProduct;
            try
            {
                var connectionTimeout = new TimeSpan(0, 3, 0);
                var WMINamespace = @"\root\cimv2";

                ConnectRemoteComputer(RemoteMachineName, domainName, username, password, connectionTimeout, WMINamespace);
                result = UninstallAgent(RemoteMachineName);
            }
            catch (Exception error)
            {
                result = UninstallResult.Fail;
                Status = RemoteMachineName + " : " + error.Message;
            }
            return result;
        }

        /// <summary>
        /// Uninstalls every product matching the agent query, and the result reflects the last one
        /// processed. Example: with two matches where the first fails and the second succeeds, it
        /// returns Success while Status still holds the first error.
        /// </summary>
        private UninstallResult UninstallAgent(string RemoteMachineName)
        {
            if (!m_WorkingNamespace.IsConnected)
            {
                throw new InvalidOperationException("Object is not bound to WMI namespace. Use one of Connect methods before this operation.");
            }
            var result = UninstallResult.NoProduct;

            var managementObjectCollection = GetManagementObjectCollectionForAgentsInstalled();

            foreach (ManagementObject mBo in managementObjectCollection)
            {
                try
                {
                    if (mBo != null && mBo.Path.ClassName == "Win32_Product")
                    {
                        Status = string.Format(AutoMate.Resources.SMC.AgentDeployWizard.R.Status_UnInstalling, AGENT_PRODUCT_NAME, RemoteMachineName);
                        RaiseStatusUpdated(Status);
                        // Uninstall takes no arguments; its ReturnValue is unboxed as uint, where
                        // 0 is success and other values are installer codes passed to
                        // GetErrorMessage.
                        uint err = (uint)mBo.InvokeMethod("Uninstall", null);
                        if (err == 0)
                        {
                            result = UninstallResult.Success;
                        }
                        else
                        {
                            result = UninstallResult.Fail;
                            Status = GetErrorMessage((int)err);
                        }
                    }
                }
                catch (ManagementException managementException)
                {
                    // Rethrowing stops the loop, so later matches are not attempted; the public
                    // overload turns this into Fail.
                    throw new Exception("UnInstallation failed. ", managementException);
                }
            }
            return result;
        }

        /// <summary>
        /// Reads DisplayName under the named update's Uninstall key through StdRegProv in
        /// root\default, and returns true only when that text contains "fix" (case-sensitive). No
        /// hive argument is set, so the provider's default hive is used.
        /// </summary>
        internal bool IsHotFixInstalled(string RemoteMachineName, string domainName, string username, string password)
        {
            try
            {
                Status = AutoMate.Resources.SMC.AgentDeployWizard.R.Status_CheckHotfix;
                RaiseStatusUpdated(Status);

                var connectionTimeout = new TimeSpan(0, 3, 0);
                var WMINamespace = @"\root\default";

                ConnectRemoteComputer(RemoteMachineName, domainName, username, password, connectionTimeout, WMINamespace);

                var tClass = new ManagementClass(m_WorkingNamespace,
                                                new ManagementPath("StdRegProv"),
                                                new ObjectGetOptions());
                ManagementBaseObject inParams = tClass.GetMethodParameters("GetStringValue");
                inParams["sSubKeyName"] = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\KB943232-v2";
                inParams["sValueName"] = "DisplayName";
                ManagementBaseObject ret = tClass.InvokeMethod("GetStringValue", inParams, null);
                // If the value is absent, sValue is null and ToString throws; the catch below
                // turns that into false.
                if (ret["sValue"].ToString().Contains("fix"))
                {
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Returns "&lt;caption&gt;[ Service Pack n] &lt;bits&gt;-bit". For example, caption
        /// "Windows 7 Enterprise" with ServicePackMajorVersion 1 and OSArchitecture "64-bit" gives
        /// "Windows 7 Enterprise Service Pack 1 64-bit". If every step fails, the result is "
        /// 0-bit".
        /// </summary>
        internal string GetOSInfo(string RemoteMachineName, string domainName, string username, string password)
        {
            string os = "";
            int osBit = 0;
            try
            {
                Status = AutoMate.Resources.SMC.AgentDeployWizard.R.Status_CheckOSVersion;
                RaiseStatusUpdated(Status);

                var connectionTimeout = new TimeSpan(0, 3, 0);
                var WMINamespace = @"\root\cimv2";

                ConnectRemoteComputer(RemoteMachineName, domainName, username, password, connectionTimeout, WMINamespace);

                SelectQuery query = new SelectQuery("SELECT * FROM  Win32_OperatingSystem"); //simple query  
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(m_WorkingNamespace, query);
                // If several objects come back, the last one's values win.
                foreach (ManagementObject os_info in searcher.Get())
                {
                    var caption = os_info.GetPropertyValue("Caption");
                    if (caption != null)
                    {
                        // Keeps only ASCII letters, digits and spaces, e.g. "Windows Server® 2008"
                        // becomes "Windows Server 2008".
                        string OSName = System.Text.RegularExpressions.Regex.Replace(caption.ToString(), "[^A-Za-z0-9 ]", ""); //strip out non-alphanumeric characters
                        os = OSName.Trim();

                        object retObject = null;
                        if (!string.IsNullOrEmpty(os))
                        {
                            try
                            {
                                retObject = os_info.GetPropertyValue("ServicePackMajorVersion");
                                // A service pack of 0 is left out of the text.
                                if ((retObject != null) && (retObject.ToString() != "0"))
                                {
                                    os = os + " Service Pack " + retObject.ToString();
                                }
                            }
                            catch (Exception) 
                            {
                            }
                        }

                        retObject = null;
                        try
                        {
                            retObject = os_info.GetPropertyValue("OSArchitecture");
                            if (retObject != null)
                            {
                                string osbitStr = retObject.ToString();
                                // Any architecture text containing "64" counts as 64-bit; anything
                                // else counts as 32.
                                osBit = osbitStr.Contains("64") ? 64 : 32;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception )
            {
            }
            return os + " " + osBit.ToString() + "-bit";
        }


        /// <summary>
        /// True only when the Release DWORD under the .NET 4 Full setup key on the target is at
        /// least FOUR_POINT_EIGHT_VERSION; a lower or missing value leaves Status_DotNetNotPresent
        /// in Status.
        /// </summary>
        internal bool CheckDotNetInstallation(string RemoteMachineName, string domainName, string username, string password)
        {
            try
            {
                Status = string.Format(AutoMate.Resources.SMC.AgentDeployWizard.R.Status_CheckingDotNet, RemoteMachineName);
                RaiseStatusUpdated(Status);

                var connectionTimeout = new TimeSpan(0, 3, 0);
                // StdRegProv lives in root\default, so this check connects there rather than to
                // cimv2.
                var WMINamespace = @"\root\DEFAULT";

                ConnectRemoteComputer(RemoteMachineName, domainName, username, password, connectionTimeout, WMINamespace);

                int version = GetDotNetVersionInstalled();
                if (version >= FOUR_POINT_EIGHT_VERSION)
                {
                    return true;
                }
                else
                {
                    Status = AutoMate.Resources.SMC.AgentDeployWizard.R.Status_DotNetNotPresent;
                }
            }
            catch (Exception error)
            {
                Status = RemoteMachineName + " : " + error.Message;
            }

            return false;
        }

        /// <summary>
        /// Checks that the Win32_Product class is registered on the target by querying for its
        /// class definition; exactly one match counts as present.
        /// </summary>
        internal bool IsWMIInstalled(string RemoteMachineName, string domainName, string username, string password)
        {
            try
            {
                Status = string.Format(AutoMate.Resources.SMC.AgentDeployWizard.R.Status_CheckingWin32Product, RemoteMachineName);
                RaiseStatusUpdated(Status);

                var connectionTimeout = new TimeSpan(0, 3, 0);
                var WMINamespace = @"\root\cimv2";

                ConnectRemoteComputer(RemoteMachineName, domainName, username, password, connectionTimeout, WMINamespace);

                if (!m_WorkingNamespace.IsConnected)
                    throw new InvalidOperationException("Object is not bound to WMI namespace. Use one of Connect methods before this operation.");
                // meta_class returns class definitions, not product instances, so this does not
                // enumerate installed products.
                var selectQ = new SelectQuery("SELECT * FROM meta_class WHERE __CLASS = \"Win32_Product\"");
                var searcher = new ManagementObjectSearcher(m_WorkingNamespace, selectQ);
                var c = searcher.Get();
                if (c.Count == 1)
                {
                    return true;
                }
                else
                {
                    Status = AutoMate.Resources.SMC.AgentDeployWizard.R.Status_Win32ProudctNotPresent;
                }
            }
            catch (Exception error)
            {
                Status = RemoteMachineName + " : " + error.Message;
            }

            return false;
        }

        /// <summary>
        /// Connects by IP address and returns the server name from the path of the first Win32_BIOS
        /// instance, or an empty string when nothing is returned or any step fails.
        /// </summary>
        internal string GetRemoteComputerName(string ipAddress,  string domainName, string username, string password)
        {
            try
            {
                Status = string.Format(AutoMate.Resources.SMC.AgentDeployWizard.R.Status_QueryComputerName);
                RaiseStatusUpdated(Status);

                var connectionTimeout = new TimeSpan(0, 3, 0);
                var WMINamespace = @"\root\cimv2";
                ConnectRemoteComputer(ipAddress, domainName, username, password, connectionTimeout, WMINamespace);
                string csName = string.Empty;
                if (m_WorkingNamespace.IsConnected)
                {
                    ObjectQuery objOQ = new ObjectQuery("Select * From Win32_BIOS");
                    System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher(m_WorkingNamespace, objOQ);
                    System.Management.ManagementObjectCollection objMOC = searcher.Get();
                    foreach (System.Management.ManagementObject mgtObj in objMOC)
                    {
                        // Only the Server part of the object's path is read; no BIOS property is
                        // used.
                        csName = mgtObj.Path.Server;
                        break;
                    }
                }
                return csName;
            }
            catch (Exception error)
            {
                Status = ipAddress + " : " + error.Message;
                RaiseStatusUpdated(Status);
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns true when any product matches the agent query and sets installedVersion to the
        /// first match's Version. If connecting throws, installedVersion keeps the caller's value
        /// because the reset comes after the connect.
        /// </summary>
        internal bool IsAgentInstalled(string RemoteMachineName, string domainName, string username, string password, ref string installedVersion)
        {
            bool result = false;
            try
            {
                Status = string.Format(AutoMate.Resources.SMC.AgentDeployWizard.R.Status_CheckingBPAServerInstalled, RemoteMachineName);
                RaiseStatusUpdated(Status);

                var connectionTimeout = new TimeSpan(0, 3, 0);
                var WMINamespace = @"\root\cimv2";

                ConnectRemoteComputer(RemoteMachineName, domainName, username, password, connectionTimeout, WMINamespace);
                installedVersion = string.Empty; // reset if something happen...
                result = IsAgentInstalled(ref installedVersion);
            }
            catch (Exception error)
            {
                Status = RemoteMachineName + " : " + error.Message;
            }
            return result;
        }

        /// <summary>
        /// Maps an installer result code to localized text. Example: 1603 falls to default and
        /// yields Status_UnhandledMSIError + "1603)", with the resource supplying the opening text.
        /// </summary>
        internal string GetErrorMessage(int errorcode)
        {
            string result = null;

            switch (errorcode.ToString())
            {
                case "0":
                    result = AutoMate.Resources.SMC.AgentDeployWizard.R.Status_InstallationSuccessful;
                    break;

                case "-1":
                case "1":
                    // Codes 1 and -1 return the current Status, which fits StartRemoteInstall
                    // returning 1 after it has stored the reason.
                    result = Status; // string already set
                    break;

                case "2":
                    result = AutoMate.Resources.SMC.AgentDeployWizard.R.Status_FileNotFound;
                    break;

                case "3":
                    result = AutoMate.Resources.SMC.AgentDeployWizard.R.Status_PathNotFound;
                    break;
                //Hotfix required
                case "1337":
                    result = AutoMate.Resources.SMC.AgentDeployWizard.R.Status_HotfixRequired;
                    break;

                //Installation source inaccessed
                case "1619":
                    result = AutoMate.Resources.SMC.AgentDeployWizard.R.Status_InstallationInaccessible;
                    break;

                //Installation source corrupt
                case "1620":
                    result = AutoMate.Resources.SMC.AgentDeployWizard.R.Status_InstallationCorrupt;
                    break;

                default:
                    result = AutoMate.Resources.SMC.AgentDeployWizard.R.Status_UnhandledMSIError + errorcode.ToString() + ")";
                    break;
            }
            return result;
        }

        #region "Private Helpers"

        /// <summary>
        /// Reads the Install DWORD under the .NET 4 Full setup key and, only when it is 1, returns
        /// the Release DWORD; otherwise it returns 0. Example: Install 1 with Release 528040
        /// returns 528040, which passes CheckDotNetInstallation.
        /// </summary>
        private int GetDotNetVersionInstalled()
        {
            int version = 0;
            if (!m_WorkingNamespace.IsConnected)
                throw new InvalidOperationException(AutoMate.Resources.SMC.AgentDeployWizard.R.Status_Error_NotBound);

            var tClass = new ManagementClass(m_WorkingNamespace,
                                                new ManagementPath("StdRegProv"),
                                                new ObjectGetOptions());

            ManagementBaseObject inParams = null;
            ManagementBaseObject inParams1 = null;
            try
            {
                inParams = tClass.GetMethodParameters("GetDWORDValue");
            }
            catch (Exception error)
            {
                throw new Exception(error.Message);
            }
            inParams["sSubKeyName"] = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";
            inParams["sValueName"] = "Install";
            ManagementBaseObject ret = tClass.InvokeMethod("GetDWORDValue", inParams, null);
            try
            {
                // A missing value leaves uValue null, so ToString throws and the catch leaves
                // version at 0 with Status set.
                string resultCode = ret.Properties["uValue"].Value.ToString();
                int result = Convert.ToInt32(resultCode);
                if (result == 1)
                {
                    try
                    {
                        inParams1 = tClass.GetMethodParameters("GetDWORDValue");
                    }
                    catch (Exception error)
                    {
                        throw new Exception(error.Message);
                    }
                    inParams1["sSubKeyName"] = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";
                    inParams1["sValueName"] = "Release";
                    ManagementBaseObject ret1 = tClass.InvokeMethod("GetDWORDValue", inParams1, null);
                    resultCode = ret1.Properties["uValue"].Value.ToString();
                    version = Convert.ToInt32(resultCode);
                }
            }
            catch
            {               
                Status = AutoMate.Resources.SMC.AgentDeployWizard.R.Status_DotNetNotPresent;
            }
            
            return version;
        }
       
        /// <summary>
        /// Yields "SELECT * FROM Win32_Product WHERE Name LIKE '&lt;AGENT_PRODUCT_NAME&gt;%' AND
        /// Version LIKE '22%'", so any build whose version starts with 22 and whose name starts
        /// with the product name is found.
        /// </summary>
        private ManagementObjectCollection GetManagementObjectCollectionForAgentsInstalled()
        {
            // Select statement like the following  "SELECT * FROM Win32_Product WHERE Name like '{0}%' AND Version like '{1}%' "
            var query = "SELECT * FROM Win32_Product WHERE Name LIKE '{0}%' AND Version LIKE '" + AGENT_VERSION.Substring(0, AGENT_VERSION.IndexOf('.')) + "%'";

            // Format the query to find the agent
            string formattedQuery = string.Format(query, AGENT_PRODUCT_NAME);
            var searcher = new ManagementObjectSearcher(m_WorkingNamespace, new SelectQuery(formattedQuery));
            return searcher.Get();
        }

        private bool IsAgentInstalled(ref string installedVersion)
        {
            if (!m_WorkingNamespace.IsConnected)
            {
                throw new InvalidOperationException("Object is not bound to WMI namespace. Use one of Connect methods before this operation.");
            }

            var result = false;
            var oc = GetManagementObjectCollectionForAgentsInstalled();
            // The count alone decides the result; the version is then taken from the first object
            // only.
            if (oc.Count > 0)
            {
                result = true;
            }

            foreach (ManagementObject mo in oc)
            {
                installedVersion = mo.Properties["Version"].Value.ToString();
                break;
            }

            return result;
        }

        /// <summary>
        /// Takes one snapshot of the existing drives and returns the first letter from D to Z that
        /// none of them uses, as "X:" without a backslash. Example: with C:\, D:\ and E:\ present
        /// it returns "F:"; it returns null when all are taken.
        /// </summary>
        private string NextDriveLetter()
        {
            var driveList = DriveInfo.GetDrives();
            for (int i = 'D'; i <= 'Z'; i++)
            {
                var test = Convert.ToChar(i) + ":\\";
                var drivelistcount = 0;
                foreach (DriveInfo drive in driveList)
                {
                    // DriveInfo names end in a backslash, so the candidate is built as "X:\" for
                    // the comparison and trimmed to two characters on return.
                    if (drive.Name.Equals(test)) drivelistcount = 1;
                }
                if (drivelistcount == 0) return test.Substring(0, 2);
            }
            return null;
        }
        #endregion         
    }
}
