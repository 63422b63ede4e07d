using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZENMEREX.Tests
{
  // Starts the SQL Server stand-in (stubs/SqlServerStandIn) once for the whole test run; each
  // test writes the child instances it serves.
  internal static class StandIn
  {
    private static readonly string InstancesFile = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N") + ".txt");

    static StandIn()
    {
      File.WriteAllText(InstancesFile, "");
      ZENMEREX.Stubs.SqlServerStandIn.Program.Start(InstancesFile, 14330, new[] { "SQLEXPRESS", "QSRNVivo" });
    }

    public static void Serve(string anInstances)
    {
      File.WriteAllText(InstancesFile, anInstances);
    }
  }
}
