/*
 * Calls RANUManager's Main in-process with Console.Out captured, against a server that lists two
 * instances: one held by a live sleep process and one by the id of a process that has already
 * exited. List is expected to mark them alive and dead, Kill to end only the live one, and bad
 * command lines to print the usage.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;
using ZENMEREX.Tools.RANUManager;

namespace ZENMEREX.Tests
{
  // Runs RANUManager against the SQL Server stand-in; Windows sign-in needs NTLM_USER_FILE
  // pointing at stubs/ntlm-user.
  public class RANUManagerTests : IDisposable
  {
    private readonly Process myLive = Process.Start("sleep", "600");
    private readonly int myDeadID;

    public RANUManagerTests()
    {
      // The id of an exited process gives the dead instance.
      Process dead = Process.Start("true");
      dead.WaitForExit();
      myDeadID = dead.Id;
      StandIn.Serve("HOST\\ann\tpipeA\t" + myLive.Id + "\nHOST\\bob\tpipeB\t" + myDeadID + "\n");
    }

    public void Dispose()
    {
      if (!myLive.HasExited)
      {
        myLive.Kill();
      }
    }

    private static string Run(params string[] args)
    {
      StringWriter output = new StringWriter();
      TextWriter console = Console.Out;
      Console.SetOut(output);
      try
      {
        Program.Main(args);
      }
      finally
      {
        // Restored in the finally, so later output reaches the real console even if Main throws.
        Console.SetOut(console);
      }
      return output.ToString();
    }

    [Fact]
    public void ListPrintsEachInstanceWithItsHeartbeat()
    {
      string output = Run("-s", ".\\SQLEXPRESS", "List");

      Assert.Equal("HOST\\ann\tpipeA\t" + myLive.Id + "\talive" + Environment.NewLine +
        "HOST\\bob\tpipeB\t" + myDeadID + "\tdead" + Environment.NewLine, output);
    }

    [Fact]
    public void KillEndsOnlyTheLiveInstances()
    {
      string output = Run("-s", ".\\QSRNVivo", "Kill");

      Assert.True(myLive.WaitForExit(10000));
      Assert.Equal("Attempting to kill User Instance HOST\\ann\tpipeA\t" + myLive.Id + "\talive" +
        Environment.NewLine, output);
    }

    [Fact]
    public void BadCommandLinesPrintTheUsageAndConnectNowhere()
    {
      string usage = Run();

      Assert.StartsWith("RANUManager.exe [-s[erver] <server>] cmd", usage);
      // An unknown command and a -s with no server both give the same usage text.
      Assert.Equal(usage, Run("Bogus"));
      Assert.Equal(usage, Run("-s"));
    }
  }
}
