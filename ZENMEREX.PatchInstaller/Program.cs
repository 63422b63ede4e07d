/*
 * Reads a single service-pack code from the command line and runs the matching install routine,
 * which chains checks and external installers and stops at the first step that fails. Every step
 * that ends the run records its text in the shared Message property. At the end, Main shows that
 * text in a dialog, with the icon picked by whether the routine returned true. The database
 * upgrade runs only after the local instances are stopped, and the application update only after
 * that upgrade. Registry cleanup and service recovery settings run only once every installer has
 * exited with zero.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

using Microsoft.Win32;

namespace ZENMEREX.PatchInstaller
{
  static class Program
  {
    private const string SERVICEPACK_CODE_NV7SP4 = "NV7SP4";
    private const string SERVICEPACK_CODE_NV7SP2 = "NV7SP2";
    private const string SERVICEPACK_CODE_XS2SP1 = "XS2SP1";
    private const string APPLICATION_NV7SP4    = "NVivo 7 SP4";
    private const string APPLICATION_NV7SP2    = "NVivo 7 SP2";
    private const string APPLICATION_XS2SP1    = "XSight 2 SP1";
    private const string VERSION_CUTOFF_FOR_UPGRADE_TO_NV7SP4  = "7.0.245.0";
    
    private const string PROCESS_NV7  = "NVivo";
    private const string PROCESS_XS2  = "XSight";

    /// <summary>
    /// These tool paths are relative, so they resolve against the current working directory when
    /// the process is started.
    /// </summary>
    private const string RANU_MANAGER     = @".\RANUManager.exe";
    private const string RANU_COMMANDLINE = "-s \".\\QSRNVivo\" Kill";

    private const string SQL_INSTALLER    = @".\SQLEXPR.EXE";
    private const string SQL_COMMANDLINE  = "/qb INSTANCENAME=QSRNVivo UPGRADE=SQL_Engine";
    private const string SQL_PROCESS      = "MSSQL$QSRNVIVO";

    private const string INSTALLSHIELD_UPDATE = @".\Update.exe";

    private const int EXIT_CODE_SUCCESS = 0;
    /// <summary>
    /// LaunchProcess returns this when the child has not exited; it has the same value, -1, as
    /// UPDATE_CANCEL_EXTRACT, so UpdateApplication reports it as a cancellation.
    /// </summary>
    private const int EXIT_CODE_FAIL    = -1; // Windows Process ErrorCode
    
    // SQL Error Codes
    private const int SQL_CANCEL_EXTRACT  = 1223;
    private const int SQL_CANCEL_INSTALL  = 1602;

    // InstallShield Error Codes
    private const int UPDATE_CANCEL_EXTRACT  = -1; // Windows Process ErrorCode
    private const int UPDATE_CANCEL_INSTALL  = 1602;

    private const string UNINSTALL_KEY             = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
    private const string INSTALLER_KEY_NV7         = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\1AC062F4BEF68684CBD3ACB5CBA96403\InstallProperties";
    private const string INSTALLER_KEY_XS2         = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\B987A8D86145FF94EA5494AB05CEC4A4\InstallProperties";
    private const string INSTALLSHIELD_KEY         = @"InstallShield Uninstall Information\";
    private const string INSTALLSHIELD_NAME        = @"InstallShield_";
    private const string PRODUCT_GUID_NV7          = "{4F260CA1-6FEB-4868-BC3D-CA5BBC9A4630}";
    private const string PRODUCT_GUID_XS2          = "{8D8A789B-5416-49FF-AE45-49BA50EC4C4A}";
    private const string DISPLAY_VERSION_VALUE     = "DisplayVersion";
    private const string NO_MODIFY_VALUE           = "NoModify";
    private const string NO_REMOVE_VALUE           = "NoRemove";
    private const string SYSTEM_COMPONENT_VALUE    = "SystemComponent";
    
    /// <summary>
    /// Every step writes to this. A later write replaces an earlier one, so only the last text set
    /// reaches the dialog, and an empty value at the end of Main means no dialog is shown.
    /// </summary>
    private static string myMessage = string.Empty;
    private static string Message
    {
      get { return myMessage; }
      set { myMessage = value; }
    }

    private static readonly string myMessageBoxTitle = "ZENMEREX Service Pack Installer";
    private static readonly string myApplicationRunningMsg     = "Please ensure that {0} is not running.";
    private static readonly string myInstallationErrorMsg      = "Installation Error: ";
    private static readonly string myInstallationCancelledMsg  = "Installation cancelled.";
    private static readonly string mySQLInstallationErrorMsg   = "SQL Installation Error: ";
    private static readonly string myUpdateInstallationErrorMsg = "Update Installation Error: ";
    private static readonly string myUsageErrorMsg             = "To launch the Service Pack Installer use:\n    PatchInstaller <product code>";
    private static readonly string myInvalidUpgradePathToNV7SP4Msg = 
      "NVivo 7.0 Service Pack 2 must be installed\nbefore applying this Service Pack.";
    private static readonly string myInstallationSuccessMsg    = "Successfully installed {0}.";

    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    [STAThread]
    static void Main(string[] argv)
    {
      bool successful = false;
      try
      {
        // Exactly one argument is accepted, and none or several give the usage text; the code is
        // matched ordinally ignoring case, so nv7sp4 selects the same routine as NV7SP4.
        if (argv.Length == 1)
        {
          string serviceCode = argv[0];

          if (serviceCode.Equals(SERVICEPACK_CODE_NV7SP4, StringComparison.OrdinalIgnoreCase))
          {
            successful = InstallNVivo7SP4();
          }
          else if (serviceCode.Equals(SERVICEPACK_CODE_NV7SP2, StringComparison.OrdinalIgnoreCase))
          {
            successful = InstallNVivo7SP2();
          }
          else if (serviceCode.Equals(SERVICEPACK_CODE_XS2SP1, StringComparison.OrdinalIgnoreCase))
          {
            successful = InstallXSight2SP1();
          }
          else
          {
            Message = myUsageErrorMsg;
          }
        }
        else
        {
          Message = myUsageErrorMsg;
        }
      }
      catch (Exception e)
      {
        // Any exception escaping a routine ends the run here with its text appended; successful is
        // still false, so the dialog shows the error icon.
        Message = myInstallationErrorMsg + "\n   " + e.Message;
      }

      if (!string.IsNullOrEmpty(Message))
      {
        ModalMessageBox mmb = new ModalMessageBox(Message, myMessageBoxTitle, successful);
        mmb.ShowDialog();
      }
    }

    /// <summary>
    /// Checks that the upgrade path is valid and then kills RAN services, 
    /// updates SQLExpress and InstallShield, in that order.
    /// </summary>
    private static bool InstallNVivo7SP4()
    {
      // User is NOT allowed to install SP4 unless they have SP2 installed
      if (IsValidUpgradePath(INSTALLER_KEY_NV7, VERSION_CUTOFF_FOR_UPGRADE_TO_NV7SP4, myInvalidUpgradePathToNV7SP4Msg))
      {
        if (IsProcessRunning(PROCESS_NV7))
        {
          Message = String.Format(myApplicationRunningMsg, PROCESS_NV7);
        }
        else if (StopInstances() && UpdateSQLExpress() && UpdateApplication())
        {
          Message = String.Format(myInstallationSuccessMsg, APPLICATION_NV7SP4);
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Checks that NVivo is not running, kills RAN services, updates SQLExpress, and then InstallShield, in that order, removes
    /// the no modify/no remove/system component values from SP2's Add/Remove Programs and Installer entries, removes the
    /// InstallShield entries and sets the recovery options of the SQL service
    /// </summary>
    private static bool InstallNVivo7SP2()
    {
      if (IsProcessRunning(PROCESS_NV7))
      {
        Message = String.Format(myApplicationRunningMsg, PROCESS_NV7);
      }
      else if (StopInstances() && UpdateSQLExpress() && UpdateApplication())
      {
        // Reached only after all three installers succeeded; neither call changes the value this
        // routine returns.
        UpdateRegistry(PRODUCT_GUID_NV7, INSTALLER_KEY_NV7);
        ProcessService.SetRecoveryOptions(SQL_PROCESS);

        Message = String.Format(myInstallationSuccessMsg, APPLICATION_NV7SP2);
        return true;
      }
      return false;
    }

    /// <summary>
    /// Checks that XSight is not running, updates InstallShield, then removes the no modify/no remove/system component values
    /// from SP1's Add/Remove Programs and Installer entries and removes the InstallShield entries
    /// </summary>
    private static bool InstallXSight2SP1()
    {
      if (IsProcessRunning(PROCESS_XS2))
      {
        Message = String.Format(myApplicationRunningMsg, PROCESS_XS2);
      }
      else if (UpdateApplication())
      {
        UpdateRegistry(PRODUCT_GUID_XS2, INSTALLER_KEY_XS2);
        Message = String.Format(myInstallationSuccessMsg, APPLICATION_XS2SP1);
        return true;
      }
      return false;
    }

    private static bool IsValidUpgradePath(string anInstallerKey, string anEarliestSupportedVersion, string anInvalidUpgradePathMsg)
    {
      // Check the registry to ensure that the upgrade path is valid (eg SP4 cannot be installed unless SP2 is already installed)
      try
      {
        RegistryKey installerKey = OpenSubKey(Registry.LocalMachine, anInstallerKey, false);
        if (installerKey != null)
        {
          string fileVersion = (string)installerKey.GetValue(DISPLAY_VERSION_VALUE);
          // An absent or unopenable key (OpenSubKey then gives null) gives the invalid-path
          // message. So does a missing DisplayVersion or one that isn't a valid version string,
          // because the Version constructor throws and the empty catch falls through to that
          // message, just as for an older version.
          if (new Version(fileVersion).CompareTo(new Version(anEarliestSupportedVersion)) >= 0)
          {
            return true;
          }
        }
      }
      catch
      {
      }

      Message = anInvalidUpgradePathMsg;
      return false;
    }

    private static bool StopInstances()
    {
      int startInstanceExitCode = LaunchProcess(RANU_MANAGER, RANU_COMMANDLINE);

      if (startInstanceExitCode != EXIT_CODE_SUCCESS)
      {
        Message = myInstallationErrorMsg + startInstanceExitCode;
      }
      return startInstanceExitCode == EXIT_CODE_SUCCESS;
    }

    private static bool UpdateSQLExpress()
    {
      int sqlExit = LaunchProcess(SQL_INSTALLER, SQL_COMMANDLINE);

      // Zero leaves Message untouched and the two cancel codes give the cancelled text; any other
      // code is appended, so an exit of 1603 shows as "SQL Installation Error: 1603".
      switch (sqlExit)
      {
        case EXIT_CODE_SUCCESS:
          break;
        case SQL_CANCEL_EXTRACT:
        case SQL_CANCEL_INSTALL:
          Message = myInstallationCancelledMsg;
          break;
        default:
          Message = mySQLInstallationErrorMsg + sqlExit;
          break;
      }
      return sqlExit == EXIT_CODE_SUCCESS;
    }

    private static bool UpdateApplication()
    {
      int updateExit = LaunchProcess(INSTALLSHIELD_UPDATE, string.Empty);
      if (updateExit != EXIT_CODE_SUCCESS)
      {
        if (updateExit == UPDATE_CANCEL_EXTRACT || updateExit == UPDATE_CANCEL_INSTALL)
        {
          Message = myInstallationCancelledMsg;
        }
        else
        {
          Message = myUpdateInstallationErrorMsg + updateExit;
        }
      }
      return updateExit == EXIT_CODE_SUCCESS;
    }

    private static void UpdateRegistry(string aProductGuid, string anInstallerKey)
    {
      // Counteract Update SP's changes to Add/Remove Programs entry, to remove all traces of the previously installed Service Pack
      RegistryKey key = OpenSubKey(Registry.LocalMachine, UNINSTALL_KEY + aProductGuid, true);
      // Each of the four blocks runs on its own: a key that can't be opened is skipped. Values or
      // subkeys already gone are ignored, because the helpers pass false for throwing on missing
      // items and swallow exceptions.
      if(key != null)
      {
        DeleteValue(key, NO_MODIFY_VALUE, false);
        DeleteValue(key, NO_REMOVE_VALUE, false);
        DeleteValue(key, SYSTEM_COMPONENT_VALUE, false);
        key.Close();
      }

      // Remove Update SP entries from InstallShield registry location
      key = OpenSubKey(Registry.LocalMachine, UNINSTALL_KEY + INSTALLSHIELD_KEY, true);
      if(key != null)
      {
        // Deletes the subkey named after the product GUID under the uninstall-information subkey;
        // a subkey that still has children can't be removed this way, and that failure is
        // swallowed.
        DeleteSubKey(key, aProductGuid, false);
        key.Close();
      }

      // Remove Update SP entries from InstallShield registry location
      key = OpenSubKey(Registry.LocalMachine, UNINSTALL_KEY, true);
      if(key != null)
      {
        // Here the subkey name is the fixed prefix followed by the GUID, braces included, directly
        // under the uninstall key.
        DeleteSubKey(key, INSTALLSHIELD_NAME + aProductGuid, false);
        key.Close();
      }

      // Remove initial install entry for InstallShield installation method
      key = OpenSubKey(Registry.LocalMachine, anInstallerKey, true);
      if(key != null)
      {
        DeleteValue(key, NO_MODIFY_VALUE, false);
        DeleteValue(key, NO_REMOVE_VALUE, false);
        DeleteValue(key, SYSTEM_COMPONENT_VALUE, false);
        key.Close();
      }
    }
    
    private static int LaunchProcess(string anApplicationName, string anArguments)
    {
      ProcessStartInfo anInfo = new ProcessStartInfo(anApplicationName, anArguments);
      // Redirecting standard output requires the shell to be off. The output is read to its end,
      // so a child that writes more than the pipe holds never blocks; WaitForExit then blocks this
      // thread until the child ends, so each installer finishes before the next step starts.
      anInfo.UseShellExecute = false;
      anInfo.RedirectStandardOutput = true;
      anInfo.WindowStyle = ProcessWindowStyle.Hidden;
      using (Process process = Process.Start(anInfo))
      {
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.HasExited) ? process.ExitCode : EXIT_CODE_FAIL;
      }
    }

    private static bool IsProcessRunning(string aProcessName)
    {
      // Takes the process name without its extension, and any running process with that name
      // blocks the install.
      return Process.GetProcessesByName(aProcessName).Length > 0;
    }

    private static RegistryKey OpenSubKey(RegistryKey aParentKey, string aName, bool aWritable)
    {
      try
      {
        // Returns null both when the key doesn't exist and when opening it throws, such as for
        // lack of write access, so callers treat both cases as absent.
        return aParentKey.OpenSubKey(aName, aWritable);
      }
      catch
      {
        return null;
      }
    }

    private static void DeleteSubKey(RegistryKey aParentKey, string aName, bool aThrowOnMissingValue)
    {
      try
      {
        aParentKey.DeleteSubKey(aName, aThrowOnMissingValue);
      }
      catch
      {
      }
    }
    
    private static void DeleteValue(RegistryKey aParentKey, string aName, bool aThrowOnMissingValue)
    {
      try
      {
        aParentKey.DeleteValue(aName, aThrowOnMissingValue);
      }
      catch
      {
      }
    }
  }
}
