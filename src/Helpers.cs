using AutoMate.Common.Win32Helpers;
using Microsoft.Win32;
using System.DirectoryServices;
using System.Windows.Controls;

namespace AutoMate.AgentDeployWizard {
    /// <summary>
    /// The result of the install process.  The value of NoProduct is if we could
    ///     not find any part of AutoMate Enterprise anywhere on the file system or registry.
    /// </summary>
    enum InstallResult {
        /// <summary>
        /// NoProduct is the default value, so an unset InstallResult reads as NoProduct.
        /// </summary>
        NoProduct, Success, Fail
    }

    /// <summary>
    /// The result of the uninstall process.  NoProduct again means we could not
    /// the existing install at all so the uninstall is essentially not possible.
    /// </summary>
    enum UninstallResult {
        /// <summary>
        /// NoProduct is the default value, so an unset UninstallResult reads as NoProduct.
        /// </summary>
        NoProduct, Success, Fail
    }
}
