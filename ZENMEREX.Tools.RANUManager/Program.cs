/*
 * Parses the command line into a target server and a command, then opens one connection to that
 * server with Windows authentication. It reads the child instance rows into a list of UserInstance
 * objects, then either prints each row or ends the process of every row whose heartbeat is alive.
 * The connection and the list are static fields shared by the steps, so ExecuteCommand must
 * connect before PopulateInstanceList runs. The connection is always closed afterwards in a
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;

namespace ZENMEREX.Tools.RANUManager
{
    public class Program
    {
        #region Command Line options

        /// <summary>
        /// Default target is the local SQLEXPRESS instance; it is replaced by the argument that
        /// follows a -s option.
        /// </summary>
        private static string myParentInstance = ".\\SQLEXPRESS";

        #endregion

        /// <summary>
        /// The {0} placeholder takes the server name; Windows integrated authentication is used and
        /// opening waits up to 120 seconds.
        /// </summary>
        private const string CONNECTION_STRING = "Integrated Security=true;server={0};Connect Timeout=120";

        /// <summary>
        /// Set by ParseCommandLine; it stays CmdNone when no command word is given or an unknown
        /// argument is met, and then Main runs nothing.
        /// </summary>
        private static RanuCommand myCommand = RanuCommand.CmdNone;
        private static SqlConnection myConnection = null;
        private static List<UserInstance> myUserInstanceList = null;

        #region Sql Query Text

        /// <summary>
        /// Column ordinals into the reader, which must match the column order of USER_INSTANCE_SQL.
        /// </summary>
        private const int OWNING_PRINCIPAL_NAME = 0;
        private const int INSTANCE_PIPE_NAME = 1;
        private const int OS_PROCESS_ID = 2;
        private const int HEART_BEAT = 3;
        private const string USE_MASTER_SQL = "use master";

        /// <summary>
        /// Reads one row per child instance from the parent server's sys.dm_os_child_instances
        /// view.
        /// </summary>
        private const string USER_INSTANCE_SQL = "select owning_principal_name, " +
            "instance_pipe_name, OS_process_id, heart_beat from sys.dm_os_child_instances";

        #endregion


        /// <summary>
        /// Main entry-point for this application.
        /// </summary>
        /// <param name="args">Array of arguments (can be an empty list)</param>
        public static void Main(string[] args)
        {
            // With no arguments only the usage text is shown.
            if (args.Length == 0)
            {
                PrintUsage();
                return;
            }

            ParseCommandLine(args);
            // Arguments holding only -s <server> leave the command unset, so no connection is
            // made.
            if (myCommand != RanuCommand.CmdNone)
            {
                ExecuteCommand();
            }
        }

        private static void ExecuteCommand()
        {
            // ConnectToParentInstance reports its own SQL errors, so on failure this branch adds a
            // second message.
            if (ConnectToParentInstance())
            {
                try
                {
                    PopulateInstanceList();
                    // An empty list, which is also what remains when the queries fail, produces no
                    // output for either command.
                    if (myUserInstanceList.Count > 0)
                    {
                        switch (myCommand)
                        {
                            case RanuCommand.CmdList:
                                foreach (UserInstance userInstance in myUserInstanceList)
                                {
                                    Console.WriteLine(userInstance.ToString());
                                }
                                break;

                            case RanuCommand.CmdKill:
                                foreach (UserInstance userInstance in myUserInstanceList)
                                {
                                    // Only rows reporting alive are targeted, compared without
                                    // regard to case; any other heartbeat value is skipped.
                                    if (userInstance.Heartbeat.Equals("alive",
                                        StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        Kill(userInstance);
                                    }
                                }
                                break;

                            default:
                                PrintUsage();
                                break;
                        }
                    }
                }
                finally
                {
                    // Runs even if listing or killing throws, so the connection opened above is
                    // always released.
                    DisconnectFromParent();
                }
            }
            else
            {
                ReportError("Failed to open a connection", "");
            }
            
        }

        /// <summary>
        /// Only reached after a successful open, so myConnection is set here.
        /// </summary>
        private static void DisconnectFromParent()
        {
            myConnection.Close();
            myConnection.Dispose();
        }

        private static void Kill(
           UserInstance userInstance)
        {
            // Each failure is caught and reported with the process ID, so one failed kill does not
            // stop the loop over the remaining instances.
            try
            {
                Console.WriteLine("Attempting to kill User Instance " +
                    userInstance.ToString());
                System.Diagnostics.Process process =
                    System.Diagnostics.Process.GetProcessById(userInstance.ProcessID);
                if (process != null)
                {
                    // Kill ends the operating system process directly, and WaitForExit then blocks
                    // until it has gone before the next instance is handled.
                    process.Kill();
                    process.WaitForExit();
                }
                else
                {
                    Console.WriteLine("No such process");
                }
            }
            catch (Exception ex)
            {
                ReportError("Failed to kill process " + userInstance.ProcessID.ToString(), ex.Message);
            }
        }

        private static void PopulateInstanceList()
        {
            // Created before any query so the caller always gets a list, empty if the first step
            // fails.
            myUserInstanceList = new List<UserInstance>();
            try
            {
                // Switches the session to master before the view is queried; if this fails the
                // view query is not attempted.
                using (SqlCommand sqlCommand = new SqlCommand(USE_MASTER_SQL, myConnection))
                {
                    sqlCommand.ExecuteNonQuery();
                }
            }
            catch (SqlException ex)
            {
                ReportError("Failed to set to master", ex.Message);
                return;
            }

            try
            {
                using (SqlCommand sqlCommand = new SqlCommand(USER_INSTANCE_SQL, myConnection))
                {
                    using (SqlDataReader sqlReader = sqlCommand.ExecuteReader())
                    {
                        // Rows are appended as they are read; if reading fails partway, the rows
                        // already added stay in the list.
                        while (sqlReader.Read())
                        {
                            UserInstance userInstance = new UserInstance();
                            userInstance.Owner = sqlReader.GetString(OWNING_PRINCIPAL_NAME);
                            userInstance.NamedPipe = sqlReader.GetString(INSTANCE_PIPE_NAME);
                            userInstance.ProcessID = sqlReader.GetInt32(OS_PROCESS_ID);
                            userInstance.Heartbeat = sqlReader.GetString(HEART_BEAT);

                            myUserInstanceList.Add(userInstance);
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                ReportError("Failed to execute User Instance Query", ex.Message);
            }
        }

        private static bool ConnectToParentInstance()
        {
            string strConn = string.Format(CONNECTION_STRING,
                myParentInstance);

            try
            {
                myConnection = new SqlConnection(strConn);
                myConnection.Open();
                // Returns true only when Open leaves the connection in the Open state.
                return myConnection.State == System.Data.ConnectionState.Open;
            }
            catch (SqlException SQLex)
            {
                ReportError("Unable to connect to Sql Server", SQLex.Message);
                return false;
            }
        }

        private static void ReportError(string aFault, string aReason)
        {
            Console.WriteLine(aFault + " : " + aReason);
        }

        private static void ParseCommandLine(string[] args)
        {
            // The index is advanced inside each branch, because -s consumes two arguments and a
            // command word consumes one.
            for (int i = 0; i < args.Length; )
            {
                string opt = args[i];

                // Any argument starting with -s in any case, such as -s or -Server, takes the next
                // argument as the server name; for example, -s .\\SQL2 List sets the server and
                // then the command.
                if (opt.StartsWith("-s",
                    StringComparison.CurrentCultureIgnoreCase))
                {
                    // parent server
                    i++;
                    if (i < args.Length)
                    {
                        myParentInstance = args[i];
                        i++;
                    }
                    else
                    {
                        // For a trailing -s with no value, usage is printed; i is already past the
                        // end, so the loop finishes.
                        PrintUsage();
                    }
                }
                else if (opt.Equals("List", StringComparison.CurrentCultureIgnoreCase))
                {
                    myCommand = RanuCommand.CmdList;
                    i++;
                }
                else if (opt.Equals("Kill", StringComparison.CurrentCultureIgnoreCase))
                {
                    myCommand = RanuCommand.CmdKill;
                    i++;
                }
                else
                {
                    // An unrecognised argument clears any command already chosen and stops
                    // parsing.
                    PrintUsage();
                    myCommand = RanuCommand.CmdNone;
                    return;
                }
            }
        }

        private static void PrintUsage()
        {
            Console.WriteLine("RANUManager.exe [-s[erver] <server>] cmd");
            Console.WriteLine("default server = '.\\SQLEXPRESS'");
            Console.WriteLine();
            Console.WriteLine("Commands : ");
            Console.WriteLine("List - lists all the user instances currently running with their heartbeat");
            Console.WriteLine("Kill - kills all live user instances");
        }
    }
}
