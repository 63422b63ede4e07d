/*
 * Names the command chosen on the command line; CmdNone means nothing runs.
 */
namespace ZENMEREX.Tools.RANUManager
{
    internal enum RanuCommand
    {
        CmdNone,
        CmdList,
        CmdKill
    }
}
