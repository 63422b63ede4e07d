/*
 * Holds one child instance row as read by Program.PopulateInstanceList and formats it as a
 * tab-separated line for the List output and the Kill messages.
 */
namespace ZENMEREX.Tools.RANUManager
{
    public class UserInstance
    {
        /// <summary>
        /// The empty-string defaults make an unset instance print as empty columns.
        /// </summary>
        private string myHeartbeat = string.Empty;
        private string myOwner = string.Empty;
        private string myNamedPipe = string.Empty;
        private int myProcessID;

        public string Owner
        {
            get { return myOwner; }
            set { myOwner = value; }
        }

        public string NamedPipe
        {
            get { return myNamedPipe; }
            set { myNamedPipe = value; }
        }

        /// <summary>
        /// The Operating System process ID
        /// </summary>
        public int ProcessID
        {
            get { return myProcessID; }
            set { myProcessID = value; }
        }

        /// <summary>
        /// Heartbeat : "alive" or "dead"
        /// </summary>
        public string Heartbeat
        {
            get { return myHeartbeat; }
            set { myHeartbeat = value; }
        }

        public override string ToString()
        {
            // Columns follow the query order: owner, pipe, process ID and heartbeat. For example,
            // process 1234 that is alive prints as owner, pipe, 1234 and alive, separated by tabs.
            return myOwner + "\t" + myNamedPipe + "\t" + myProcessID.ToString() +
                "\t" + myHeartbeat;
        }
    }
}
