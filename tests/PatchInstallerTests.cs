/*
 * Drives the installer's non-public Program.Main through reflection inside a folder that a bash
 * script lays out once, with Mono's registry read from that folder. Run sets the exit codes the
 * started installers report through environment variables and starts Main on an STA thread. It
 * then polls the open forms until the ModalMessageBox shows, reads its icon and text, and closes
 * it so Main can finish. RunWith swaps one program in the folder for a shell script for a single
 * run, and StandIn.Serve sets the instances listed. Registry changes carry over from test to test
 * because the folder is shared.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using ZENMEREX.PatchInstaller;

namespace ZENMEREX.Tests
{
  // Runs PatchInstaller's entry point in a folder laid out by stubs/patchinstaller-run.sh, with
  // Mono's registry pointed at that folder's copy of the stand-in registry. Needs a display.
  public class PatchInstallerTests
  {
    /// <summary>
    /// Install properties key whose DisplayVersion the upgrade-path test rewrites; the clean-up
    /// test swaps its product segment to read another product's key.
    /// </summary>
    private const string NV7_PROPERTIES = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\1AC062F4BEF68684CBD3ACB5CBA96403\InstallProperties";
    private const string UNINSTALL = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
    private const string XS2_GUID = "{8D8A789B-5416-49FF-AE45-49BA50EC4C4A}";
    /// <summary>
    /// Static, so every test in the class shares one layout and one registry.
    /// </summary>
    private static readonly string RunFolder = Path.Combine(Path.GetTempPath(), "patchrun-" + Guid.NewGuid().ToString("N"));

    static PatchInstallerTests()
    {
      // The folder four levels above the test binaries is taken as the one holding stubs.
      string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
      Process layout = Process.Start("bash", "\"" + root + "/stubs/patchinstaller-run.sh\" \"" + RunFolder + "\"");
      layout.WaitForExit();
      // A failed layout throws from the static constructor, so every test in the class fails
      // instead of running against a partial folder.
      if (layout.ExitCode != 0)
      {
        throw new InvalidOperationException("stubs/patchinstaller-run.sh could not lay out " + RunFolder);
      }
      // Mono keeps its registry under this path, so the Registry calls made by Main and by the
      // tests both read the folder's copy.
      Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(RunFolder, "registry"));
    }

    // Runs Main with the installers' exit codes set, and returns the dialog's text and icon.
    private static string Run(string aSqlExit, string anUpdateExit, params string[] args)
    {
      // A null value removes the variable for that run.
      Environment.SetEnvironmentVariable("SQLEXPR_EXIT_CODE", aSqlExit);
      Environment.SetEnvironmentVariable("UPDATE_EXIT_CODE", anUpdateExit);
      // Main runs with the laid-out folder as its current directory, so any relative path it uses
      // resolves there.
      Environment.CurrentDirectory = RunFolder;
      // Program is not public, so Main is found through the assembly that holds ModalMessageBox.
      MethodInfo main = typeof(ModalMessageBox).Assembly.GetType("ZENMEREX.PatchInstaller.Program")
        .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
      Thread program = new Thread(() => main.Invoke(null, new object[] { args }));
      // Windows Forms dialogs need a single-threaded apartment.
      program.SetApartmentState(ApartmentState.STA);
      program.Start();

      string shown = null;
      Stopwatch waited = Stopwatch.StartNew();
      // Polls every 200 ms for up to 180 s. On timeout, shown stays null and the caller's
      // Assert.Equal fails.
      while (shown == null && waited.Elapsed.TotalSeconds < 180)
      {
        Thread.Sleep(200);
        ModalMessageBox box = Application.OpenForms.OfType<ModalMessageBox>().FirstOrDefault();
        if (box != null && box.IsHandleCreated)
        {
          // The box belongs to Main's thread, so its controls are read there through Invoke.
          box.Invoke((MethodInvoker)delegate
          {
            // Mono can run this once the window is mapped, before OnLoad has set the icon and the text.
            Image icon = box.Controls.OfType<PictureBox>().Single().Image;
            if (box.Visible && icon != null)
            {
              // The icon is identified by comparing pixels with the system icons, and any other
              // image gives "?: ".
              shown = (SameImage(icon, SystemIcons.Information.ToBitmap()) ? "Information: " :
                SameImage(icon, SystemIcons.Error.ToBitmap()) ? "Error: " : "?: ") +
                box.Controls.OfType<Label>().Single().Text;
              // Closing the box lets Main return, and Join then allows it 10 s to end.
              box.Close();
            }
          });
        }
      }
      Assert.True(program.Join(10000));
      return shown;
    }

    // Runs Main with a shell script in place of one of the programs it starts, then puts the
    // program back.
    private static string RunWith(string aProgram, string aScript, params string[] args)
    {
      string program = Path.Combine(RunFolder, aProgram);
      // The real program is moved aside, and the finally restores it even when Run throws.
      File.Move(program, program + ".saved");
      try
      {
        File.WriteAllText(program, "#!/bin/sh\n" + aScript + "\n");
        // The script needs execute permission to be started in place of the program.
        Process.Start("chmod", "+x \"" + program + "\"").WaitForExit();
        return Run(null, null, args);
      }
      finally
      {
        File.Delete(program);
        File.Move(program + ".saved", program);
      }
    }

    private static bool SameImage(Image anImage, Bitmap aBitmap)
    {
      // Assumes the PictureBox holds a Bitmap. Sizes are compared first, so GetPixel never reads
      // outside the smaller image.
      Bitmap image = (Bitmap)anImage;
      if (image.Size != aBitmap.Size)
      {
        return false;
      }
      for (int x = 0; x < image.Width; x++)
      {
        for (int y = 0; y < image.Height; y++)
        {
          if (image.GetPixel(x, y) != aBitmap.GetPixel(x, y))
          {
            return false;
          }
        }
      }
      return true;
    }

    [Fact]
    public void XSight2SP1UpdatesAndCleansTheRegistry()
    {
      Assert.Equal("Information: Successfully installed XSight 2 SP1.", Run(null, null, "XS2SP1"));

      // OpenSubKey returns null for a missing key, so these asserts also require both keys to
      // still exist, emptied of values, while the other two keys under UNINSTALL must be gone.
      Assert.Empty(Registry.LocalMachine.OpenSubKey(UNINSTALL + XS2_GUID).GetValueNames());
      Assert.Empty(Registry.LocalMachine.OpenSubKey(NV7_PROPERTIES.Replace("1AC062F4BEF68684CBD3ACB5CBA96403",
        "B9A41AFE8F42C221CE0E4D5AECF2FB53")).GetValueNames());
      Assert.Null(Registry.LocalMachine.OpenSubKey(UNINSTALL + "InstallShield_" + XS2_GUID));
      Assert.Null(Registry.LocalMachine.OpenSubKey(UNINSTALL + @"InstallShield Uninstall Information\" + XS2_GUID));
    }

    [Fact]
    public void NVivo7SP4ChecksTheUpgradePathThenStopsTheInstances()
    {
      RegistryKey properties = Registry.LocalMachine.OpenSubKey(NV7_PROPERTIES, true);
      properties.SetValue("DisplayVersion", "7.0.244.9");
      Assert.Equal("Error: NVivo 7.0 Service Pack 2 must be installed\nbefore applying this Service Pack.",
        Run(null, null, "NV7SP4"));

      properties.SetValue("DisplayVersion", "7.0.245.0");
      // A sleeping process is listed as a running instance by its id, and the success case
      // requires Main to have ended it.
      Process instance = Process.Start("sleep", "600");
      StandIn.Serve("HOST\\ann\tpipeA\t" + instance.Id + "\n");
      try
      {
        Assert.Equal("Information: Successfully installed NVivo 7 SP4.", Run(null, null, "NV7SP4"));
        Assert.True(instance.HasExited);
      }
      finally
      {
        // Kills the process if the test failed before Main could, so it does not linger.
        if (!instance.HasExited)
        {
          instance.Kill();
        }
      }
    }

    [Fact]
    public void NVivo7SP2ReportsSuccessAndEachFailure()
    {
      // No instances are listed, so Main has none to stop.
      StandIn.Serve("");
      Assert.Equal("Information: Successfully installed NVivo 7 SP2.", Run(null, null, "NV7SP2"));
      // Exit codes reach Mono as 0 to 255, so the 1223 and 1602 cancel codes can't be tried here.
      Assert.Equal("Error: SQL Installation Error: 3", Run("3", null, "NV7SP2"));
      Assert.Equal("Error: Update Installation Error: 5", Run(null, "5", "NV7SP2"));
      // A RANUManager.exe that exits with 3 gives the general Installation Error.
      Assert.Equal("Error: Installation Error: 3", RunWith("RANUManager.exe", "exit 3", "NV7SP2"));
      // An update that writes more to its output than a pipe holds.
      Assert.Equal("Information: Successfully installed NVivo 7 SP2.",
        RunWith("Update.exe", "yes Copying files | head -c 200000", "NV7SP2"));

      string nvivo = Path.Combine(RunFolder, "NVivo");
      // A copy of sleep under the program's name makes the running-program check fire.
      File.Copy("/bin/sleep", nvivo, true);
      Process running = Process.Start(nvivo, "600");
      try
      {
        Assert.Equal("Error: Please ensure that NVivo is not running.", Run(null, null, "NV7SP2"));
      }
      finally
      {
        running.Kill();
      }
    }

    [Fact]
    public void NoArgumentShowsTheUsage()
    {
      // With no product code argument, Main shows the usage as an error.
      Assert.Equal("Error: To launch the Service Pack Installer use:\n    PatchInstaller <product code>", Run(null, null));
    }
  }
}
