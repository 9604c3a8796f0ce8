/*
 * Turns a command line into one action on the background service or the desktop application
 * process, and reports the outcome as an ExitCode. The first argument is either a dash-prefixed
 * command name, or the uri command with a prefixed URI whose first segment is the command and
 * whose second is its parameter. The name is matched case-insensitively against NormalCommand.
 * Every recognised command first connects to the service through AssistantHelper, which ends the
 * process when that fails. The protection, logging, update and license handlers then call the
 * connected controller directly. UI commands start the application's process with the command as
 * argument, after launching it if it isn't running; a context scan starts a custom scan of the
 * paths listed in a text file before doing the same.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using PelvaZo.Services.Interfaces.Controllers;
using Microsoft.Win32;
using Draberia.Interop.Activation;
using Draberia.Protection.Interop;

namespace PelvaZo.Tools
{
    /// <summary>
    /// Command names accepted after the leading dash or as the first URI segment;
    /// ShowActivationResult and SilentActivationFailure have no case in ExecuteCommand and are what
    /// Activate sends on to the application.
    /// </summary>
    public enum NormalCommand
    {
        AddExclusion,
        AddScheduledScan,
        ContextScan,
        EnableAe,
        EnableRtp,
        EnableRw,
        EnableWebProtection,
        HyperScan,
        LogEnhanced,
        LogNormal,
        ShowActivation,
        ShowDashboard,
        ShowExclusions,
        ShowGlobalStats,
        ShowInAppCart,
        ShowIrisPopupFromTray,
        ShowProtection,
        ShowQuarantine,
        ShowReports,
        ShowResults,
        ShowScanPage,
        ShowSettings,
        ShowSummary,
        ShowTrialSummary,
        ThreatScan,
        Update,
        Activate,
        ShowActivationResult,
        SilentActivationFailure,
        ShowNotification,
    }

    public partial class Assistant
    {

        /// <summary>
        /// Filled in by ConnectToService before the switch in ExecuteCommand; every handler that
        /// reads it depends on that call having come first.
        /// </summary>
        private IMBAMServiceControllerX _solsalixServiceController;
        private readonly AssistantHelper _assistantHelper;


        /// <summary>
        /// With exactly one further argument, this command name makes ProcessCommand read that
        /// argument as a URI whose prefix is removed before splitting on slashes.
        /// </summary>
        private const string URI_COMMAND = "uri";
        private const string URI_PREFIX = "draberia://";

        public Assistant(AssistantHelper assistantHelper)
        {
            _assistantHelper = assistantHelper;
        }

        public ExitCode ExecuteCommand(string[] args)
        {
            // Checks run in order: no arguments gives -1, a first argument without a dash gives
            // -2, and an unrecognised name gives -3.
            if (args.Length == 0)
            {
                AssistantHelper.Log("No command line arguments");
                return ExitCode.EmptyCommandLine;
            }

            if (!args[0].StartsWith("-"))
            {
                AssistantHelper.Log("Invalid command argument");
                return ExitCode.InvalidCommand;
            }

            var (command, parameter) = ProcessCommand(args);
            // For example, "-showsettings" becomes "showsettings", which matches "ShowSettings"; a
            // URI with no non-blank segment yields a null command, which matches no name and ends
            // as UnknownCommand.
            var normalCommandName = Enum.GetNames(typeof(NormalCommand)).FirstOrDefault(element => element.Equals(command, StringComparison.InvariantCultureIgnoreCase));
            if (normalCommandName == null)
            {
                AssistantHelper.Log($"Unknown command '{command}'");
                return ExitCode.UnknownCommand;
            }
            if (!Enum.TryParse(normalCommandName, out NormalCommand normalCommand))
            {
                AssistantHelper.Log($"Unable to parse command '{normalCommandName}'");
                return ExitCode.UnknownCommand;
            }

            // The connection comes before every command, so even commands that only talk to the
            // application end with ServiceNotFound when the service can't be reached.
            _assistantHelper.ConnectToService(ref _solsalixServiceController);
            switch (normalCommand)
            {
                //   /****** Protection  ******/
                case NormalCommand.EnableAe:
                    EnableAe();
                    break;

                case NormalCommand.EnableRtp:
                    EnableRtp();
                    break;

                case NormalCommand.EnableRw:
                    EnableRw();
                    break;

                case NormalCommand.EnableWebProtection:
                    EnableWebProtection();
                    break;

                //   /****** Exclusions  ******/
                case NormalCommand.AddExclusion:
                    SendAutomationCommand(NormalCommand.AddExclusion);
                    break;

                //   /****** Scanning  ******/
                case NormalCommand.ContextScan:
                    // The scan and logging cases return their handler's own ExitCode; every other
                    // case breaks out to Success once its handler returns.
                    return ContextScan(args);

                case NormalCommand.HyperScan:
                    return HyperScan();

                //   /****** Schedule Scans  ******/
                case NormalCommand.AddScheduledScan:
                    SendAutomationCommand(NormalCommand.AddScheduledScan);
                    break;

                //   /****** UI  ******/
                case NormalCommand.ShowActivation:
                case NormalCommand.ShowDashboard:
                case NormalCommand.ShowExclusions:
                case NormalCommand.ShowGlobalStats:
                case NormalCommand.ShowInAppCart:
                case NormalCommand.ShowIrisPopupFromTray:
                case NormalCommand.ShowProtection:
                case NormalCommand.ShowQuarantine:
                case NormalCommand.ShowReports:
                case NormalCommand.ShowResults:
                case NormalCommand.ShowScanPage:
                case NormalCommand.ShowSettings:
                case NormalCommand.ShowSummary:
                case NormalCommand.ShowTrialSummary:
                case NormalCommand.ThreatScan:
                    SendAutomationCommand(normalCommand);
                    break;

                case NormalCommand.ShowNotification:
                    // The text is the URI's parameter, or the second argument of the plain form (whose
                    // parameter is empty); without either, the notification is sent with no text.
                    SendAutomationCommand(normalCommand, parameter == string.Empty && args.Length > 1 ? args[1] : parameter);
                    break;

                //   /****** Configuration  ******/
                case NormalCommand.LogEnhanced:
                    return EnhancedLogging(true);

                case NormalCommand.LogNormal:
                    return EnhancedLogging(false);

                //   /****** Update  ******/
                case NormalCommand.Update:
                    Update();
                    break;

                //   /****** Activation  ******/
                case NormalCommand.Activate:
                    // The parameter is the second URI segment, null when the URI has only one
                    // segment, and string.Empty in the plain dash form.
                    Activate(parameter);
                    break;
            }

            // ShowActivationResult and SilentActivationFailure land here having done nothing
            // beyond connecting to the service.
            return ExitCode.Success;
        }

        /// <summary>
        /// Each of the four Enable methods calls StartProtection on one component controller of the
        /// connected service with no prior state check, and ExecuteCommand then reports Success.
        /// </summary>
        private void EnableAe()
        {
            _solsalixServiceController.AeController.StartProtection();
        }

        private void EnableRtp()
        {
            _solsalixServiceController.RTPController.StartProtection();
        }

        private void EnableRw()
        {
            _solsalixServiceController.ArwController.StartProtection();
        }

        private void EnableWebProtection()
        {
            _solsalixServiceController.MWACController.StartProtection();
        }

        /// <summary>
        /// Expects args[1] to name a text file listing one file or folder per line; a third
        /// argument of exactly UnitTest suppresses the busy message box. Returns an error code
        /// before any scan starts, or Success once the scan is started and the application told.
        /// </summary>
        private ExitCode ContextScan(string[] args)
        {
            IScanController scanController = _solsalixServiceController.ScanController;
            try
            {
                // Give the user a warning message if a scan is already running. If the active scanner is started or
                // paused, or is starting, stopping or initialising with progress greater than 0 and no auto-clean,
                // show the message box and abort the context scan.
                IScanner lastScanner = scanController.GetLastActiveScanner();
                if (lastScanner != null)
                {
                    lastScanner.GetScanState(out _ScanState lastScannerState);
                    lastScanner.GetScanDetails(out _ScanPhase phase, out int items, out int curId, out long sessionId);

                    bool isStartedOrPaused = lastScannerState == _ScanState.kStarted || lastScannerState == _ScanState.kPaused;
                    // For example, state kStarting with curId 5 and AutoClean off blocks the new
                    // scan, while curId 0 or AutoClean on lets it proceed.
                    bool isBusyInTransition = (lastScannerState == _ScanState.kStarting || lastScannerState == _ScanState.kStopping || lastScannerState == _ScanState.kInitialising) &&
                     (curId > 0) && !lastScanner.GetActiveScanParams().AutoClean;

                    if (isStartedOrPaused || isBusyInTransition)
                    {
                        if (args.Length < 3 || args[2] != "UnitTest")
                        {
                            MessageBox.Show("Cannot start a scan while another one is already in progress.", "Draberia",
                                MessageBoxButton.OK, MessageBoxImage.Information);
                        }

                        return ExitCode.InvalidStateForCommand;
                    }
                }
            }
            catch (COMException)
            {
            }

            // A COMException while reading the active scanner's state is swallowed, so the code
            // reaches here as if no scan were running; the name is reused in the logs and as the
            // final command to the application.
            var command = NormalCommand.ContextScan.ToString();
            if (args.Length < 2)
            {
                AssistantHelper.Log($"{command} - the second argument with the path to the target paths file is missing");
                return ExitCode.InvalidCommand;
            }

            var targetPathsFile = args[1];
            if (!File.Exists(targetPathsFile))
            {
                AssistantHelper.Log($"{command} - the target paths file '{targetPathsFile}' does not exist");
                return ExitCode.InvalidTargetPathsFile;
            }

            // Existence is checked first, since IsBinaryFile opens the file with a StreamReader,
            // which throws on a missing path.
            if (IsBinaryFile(targetPathsFile))
            {
                AssistantHelper.Log($"{command} - the target paths file '{targetPathsFile}' is not a valid text file");
                return ExitCode.InvalidTargetPathsFile;
            }

            var validPaths = new List<string>();
            // Lines are used untrimmed; a blank line or a missing path fails both checks and is
            // only logged, so the remaining paths are still scanned.
            var lines = File.ReadAllLines(targetPathsFile);
            for (int index = 0; index < lines.Length; index++)
            {
                string path = lines[index];
                if (Directory.Exists(path))
                {
                    validPaths.Add(path);
                }
                else if (File.Exists(path))
                {
                    validPaths.Add(path);
                }
                else
                {
                    AssistantHelper.Log($"ERROR: path '{path}' doesn't exist or can't be opened");
                }
            }

            // For example, a file with three lines of which two exist scans those two; if none
            // exist the command returns InvalidTargetPathsFile.
            if (validPaths.Count == 0)
            {
                AssistantHelper.Log("No valid pathnames to scan, exiting");
                return ExitCode.InvalidTargetPathsFile;
            }

            // fire scan engine from here directly, injecting scan arguments
            var scanParameters = scanController.CreateScanParameters(_ScanType.kScanTypeCustom);

            // Setting params
            scanParameters.ScanMemory = false;
            // With memory, file system, registry, rootkit and startup off, only the archive and
            // extra options stay on alongside the custom paths added below.
            scanParameters.ScanFileSystem = false;
            scanParameters.ScanArchives = true;
            scanParameters.ScanExtra = true;
            scanParameters.ScanRegistry = false;
            scanParameters.ScanRootkit = false;
            scanParameters.ScanStartup = false;

            // Set paths to scan
            foreach (var path in validPaths)
            {
                scanParameters.AddCustomScanPath(path);
            }

            // The scan is started before the application is checked, so it has already begun when
            // VerifyDraberiaIsRunning may exit the process with InternalError; the application
            // then receives only the bare ContextScan name, without paths.
            scanController.CreateScanner().StartScan(scanParameters, "Draberia", _ClientType.kClientSOLSALIX);

            _assistantHelper.VerifyDraberiaIsRunning();
            _assistantHelper.SendDraberiaAutomationCommand(command);

            return ExitCode.Success;
        }

        /// <summary>
        /// Decodes up to 8000 characters, not bytes, and calls the file binary at the first NUL
        /// character; an empty file counts as text, so it passes here and then fails for having no
        /// valid paths.
        /// </summary>
        private bool IsBinaryFile(string pathName)
        {
            bool isBinaryFile = false;
            using (var reader = new StreamReader(pathName))
            {
                for (var index = 0; index < 8000; ++index)
                {
                    if (reader.EndOfStream)
                    {
                        break;
                    }

                    if (reader.Read() == 0)
                    {
                        isBinaryFile = true;
                        break;
                    }
                }

                return isBinaryFile;
            }
        }

        private ExitCode EnhancedLogging(bool enable)
        {
            // LogEnhanced passes true, selecting kSCLogLevelExp; LogNormal passes false, selecting
            // kSCLogLevelDef.
            _solsalixServiceController.LogLevel = enable ? _SCLogLevel.kSCLogLevelExp : _SCLogLevel.kSCLogLevelDef;

            return ExitCode.Success;
        }

        private ExitCode HyperScan()
        {
            // The four listed license states refuse the scan with InvalidCommand; any other state
            // sends HyperScan to the application.
            switch (_solsalixServiceController.LicenseController.LicenseState)
            {
                case _LicenseStateEnum.kLicenseExpiredError:
                case _LicenseStateEnum.kLicenseOffline:
                case _LicenseStateEnum.kLicenseLocked:
                case _LicenseStateEnum.kLicenseNotInstalled:
                    AssistantHelper.Log("Hyper Scan allowed only in trial or premium.");
                    return ExitCode.InvalidCommand;

                default:
                    SendAutomationCommand(NormalCommand.HyperScan);
                    break;
            }

            return ExitCode.Success;
        }

        /// <summary>
        /// A null or empty parameter sends the bare name; otherwise name and parameter are joined
        /// by a space, so ShowNotification with Done becomes "ShowNotification Done" and is
        /// launched as "--ShowNotification Done".
        /// </summary>
        private void SendAutomationCommand(NormalCommand command, string parameter = null)
        {
            _assistantHelper.VerifyDraberiaIsRunning();

            var automationCommand = string.IsNullOrEmpty(parameter) ? command.ToString() : $"{command} {parameter}";
            _assistantHelper.SendDraberiaAutomationCommand(automationCommand);
        }

        private void Update()
        {
            // An update is started only when none is running; otherwise nothing happens and the
            // command still returns Success.
            if (_solsalixServiceController.UpdateController.UpdatePhase == _UpdatePhase.kUpdatePhaseNotRunning)
            {
                _solsalixServiceController.UpdateController.Update(true, true, true, true, out var _);
            }
        }

        private void Activate(string licenseKey)
        {
            // The activation result only picks which command the application receives;
            // ExecuteCommand returns Success either way.
            var activated = _solsalixServiceController.LicenseController.ActivateLicense(licenseKey);
            SendAutomationCommand(activated ? NormalCommand.ShowActivationResult : NormalCommand.SilentActivationFailure);
        }

        /// <summary>
        /// Returns the command name and its parameter; the parameter is string.Empty for the plain
        /// form and can be null for the URI form.
        /// </summary>
        private (string, string) ProcessCommand(string[] args)
        {
            var command = args[0].TrimStart('-');
            // Any command other than uri, or uri without exactly one further argument, is returned
            // as written with its dashes stripped, so a stray uri ends as UnknownCommand.
            if (!string.Equals(command, URI_COMMAND, StringComparison.InvariantCultureIgnoreCase) || args.Length != 2)
            {
                return (command, string.Empty);
            }

            var uri = args[1];
            // A missing or wrongly prefixed URI likewise returns uri itself, which is then
            // reported as unknown.
            if (string.IsNullOrEmpty(uri) || !uri.StartsWith(URI_PREFIX))
            {
                return (command, string.Empty);
            }

            // Blank segments are dropped and the rest trimmed; for example, the prefix followed by
            // "/Activate/ KEY /x" gives the parts Activate, KEY and x.
            var uriParts = uri.Replace(URI_PREFIX, string.Empty).Split('/').Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).ToList();
            // Only the first two parts count: the example above yields command Activate and
            // parameter KEY, with x ignored.
            return (uriParts.FirstOrDefault(), uriParts.Skip(1).FirstOrDefault());
        }
    }
}
