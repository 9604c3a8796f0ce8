/*
 * Provides the process and service plumbing for Assistant: console logging, exiting with an
 * ExitCode, connecting to the background service, and launching the desktop application by process
 * name. ConnectToService and VerifyDraberiaIsRunning end the whole process through ExitWithError
 * instead of returning a failure, so their callers continue only on success. Automation commands
 * are delivered by starting the application again with a double-dash argument.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using PelvaZo.Services.Interfaces.Controllers;
using Draberia.Interop.Activation;

namespace PelvaZo.Tools
{
    public class AssistantHelper
    {
        private const string DRABERIA_SERVICE_NAME = "SOLSALIXService";
        private const string DRABERIA_PROCESS_NAME = "Draberia";
        /// <summary>
        /// Passed to the connect call as its timeout: ten seconds, in milliseconds.
        /// </summary>
        private const int SERVICE_START_TIMEOUT_IN_MS = 10 * 1000;
        /// <summary>
        /// Counts one-second polls, so the application has about 15 seconds to appear after launch;
        /// the ready count adds one-second pauses after it appears.
        /// </summary>
        private const int PELVAZO_START_TIMEOUT_IN_SECONDS = 15;
        private const int PELVAZO_READY_TIMEOUT_IN_SECONDS = 3;

        public static void Log(string message)
        {
            Console.WriteLine(message);
        }

        public static void ExitWithError(string message, ExitCode exitCode)
        {
            Log(message);
            // Ends the process immediately with the code as exit status, so code after a call to
            // this never runs.
            Environment.Exit((int)exitCode);
        }

        public virtual bool IsServiceRunning()
        {
            using (var serviceController = new ServiceController(DRABERIA_SERVICE_NAME))
            {
                return serviceController.Status.Equals(ServiceControllerStatus.Running);
            }
        }

        public virtual void ConnectToService(ref IMBAMServiceControllerX solsalixServiceController)
        {
            try
            {
                var solsalixServiceClsid = KnownGuid.SOLSALIXService;

                var cancellationTokenSource = new System.Threading.CancellationTokenSource();
                MBActivator.ActivateWithoutCreation(solsalixServiceClsid);
                // Result blocks this thread until the connection task ends; any exception from
                // activation or the task is caught below and becomes exit code -4.
                solsalixServiceController = MBActivator.ConnectToServiceAsync<IMBAMServiceControllerX>(
                    solsalixServiceClsid, "MBLG", SERVICE_START_TIMEOUT_IN_MS, cancellationTokenSource.Token).Result;
            }
            catch (Exception)
            {
                ExitWithError("Error connecting to service 'SOLSALIXService'", ExitCode.ServiceNotFound);
            }
        }

        public virtual void VerifyDraberiaIsRunning()
        {
            bool isRunning = IsProcessRunning(DRABERIA_PROCESS_NAME);
            if (isRunning)
            {
                return;
            }

            // A null result from Process.Start, or no matching process after all polls, falls
            // through to the InternalError exit.
            if (Process.Start(DRABERIA_PROCESS_NAME) != null)
            {
                // For example, if the process shows up on the third poll, about two seconds of
                // polling and three seconds of readiness pass before returning.
                for (int index = 0; index < PELVAZO_START_TIMEOUT_IN_SECONDS; index++)
                {
                    isRunning = IsProcessRunning(DRABERIA_PROCESS_NAME);

                    if (isRunning)
                    {
                        for (int j = 0; j < PELVAZO_READY_TIMEOUT_IN_SECONDS; j++)
                        {
                            Log("Waiting for Draberia to be in a state to accept automation commands...");
                            System.Threading.Thread.Sleep(1000);
                        }

                        return;
                    }
                    else
                    {
                        Log("Waiting for Draberia to run...");
                        System.Threading.Thread.Sleep(1000);
                    }
                }
            }

            ExitWithError($"Unable to start process '{DRABERIA_PROCESS_NAME}'", ExitCode.InternalError);
        }

        public virtual void SendDraberiaAutomationCommand(string automationCommand)
        {
            // Starts a new instance with the command after two dashes and doesn't wait for it.
            Process.Start(DRABERIA_PROCESS_NAME, $"--{automationCommand}");
        }

        private static bool IsProcessRunning(string processName)
        {
            return Process.GetProcessesByName(processName).Length != 0;
        }
    }
}
