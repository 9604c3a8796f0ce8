/*
 * Exit codes returned as the process status, zero for Success and a distinct negative value for
 * each failure, plus the names of elevated commands.
 */
namespace PelvaZo.Tools
{
    public enum ExitCode
    {
        Success,
        EmptyCommandLine = -1,
        InvalidCommand = -2,
        UnknownCommand = -3,
        ServiceNotFound = -4,
        InternalError = -5,
        InvalidTargetPathsFile = -6,
        InvalidStateForCommand = -7,
    }

    public enum ElevatedCommand
    {
        Deactivate,
        DisableAe,
        DisableAutoDbcls,
        DisableRtp,
        DisableRw,
        DisableSp,
        DisableWebProtection,
        EndTrial,
        StopService,
    }
}
