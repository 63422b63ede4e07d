/*
 * STAND-IN, not a real installer: it takes the place of the outside installers that PatchInstaller
 * starts, the SQL Server Express setup (copied as SQLEXPR.EXE) and the application's InstallShield
 * update (copied as Update.exe). It installs nothing. It exits with 0, or with the exit code that
 * the environment variable <NAME>_EXIT_CODE gives, NAME being the file name it was started under
 * (SQLEXPR_EXIT_CODE, UPDATE_EXIT_CODE), so that the error paths can be tried. On Linux an exit
 * code arrives as 0 to 255, so codes such as 1602 can't reach PatchInstaller as they are.
 */
using System;
using System.IO;

namespace ZENMEREX.Stubs.InstallerStandIn
{
    public class Program
    {
        public static int Main(string[] args)
        {
            // Started as .\Update.exe, the file name follows the last slash or backslash.
            string location = typeof(Program).Assembly.Location.Replace('\\', '/');
            string name = Path.GetFileNameWithoutExtension(location).ToUpperInvariant();
            string exitCode = Environment.GetEnvironmentVariable(name + "_EXIT_CODE");
            return string.IsNullOrEmpty(exitCode) ? 0 : int.Parse(exitCode);
        }
    }
}
