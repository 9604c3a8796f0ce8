/*
 * Each test runs Assistant.ExecuteCommand through Run, which captures console output and returns
 * it with the exit code; the interop service's printed lines show what the assistant asked of it.
 * Commands passed on to Draberia are checked by polling Draberia.log in the output folder, which
 * the Draberia program appends each argument line to. MBActivator holds one static service, so its
 * licence state, update phase and last scanner persist from one Run to the next.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Draberia.Interop.Activation;
using Draberia.Protection.Interop;
using PelvaZo.Services.Interfaces.Controllers;
using PelvaZo.Tools;
using Xunit;

// One class, so that the capture of Console.Out never interleaves.
public class AssistantTests : IDisposable
{
    private readonly TextWriter _console = Console.Out;
    private readonly string _log;

    public AssistantTests()
    {
        // Run from the output folder, as the start does, where the interface stand-in lies.
        Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
        _log = Path.Combine(Environment.CurrentDirectory, "Draberia.log");
        // xUnit builds a new instance for each test, so every test starts without the log and
        // cannot match a line written by an earlier test.
        File.Delete(_log);
    }

    public void Dispose() => Console.SetOut(_console);

    /// <summary>
    /// Console.Out stays redirected to this run's StringWriter until the next Run or Dispose, so
    /// the returned text holds only what this command printed.
    /// </summary>
    private static (ExitCode, string) Run(params string[] args)
    {
        var output = new StringWriter();
        Console.SetOut(output);
        var exitCode = new Assistant(new AssistantHelper()).ExecuteCommand(args);
        return (exitCode, output.ToString());
    }

    private void AssertHandedToDraberia(string line)
    {
        line += Environment.NewLine;
        // Appending the newline makes the match end where the logged line ends, so
        // "--ShowNotification" alone does not match "--ShowNotification Scan done". It checks once
        // a second for up to 20 seconds because the line may land after Run returns, then asserts
        // once more so a miss fails with the log's contents.
        for (int second = 0; second < 20 && !(File.Exists(_log) && File.ReadAllText(_log).Contains(line)); second++)
        {
            Thread.Sleep(1000);
        }

        Assert.Contains(line, File.ReadAllText(_log));
    }

    [Fact]
    public void CommandLineIsChecked()
    {
        Assert.Equal(ExitCode.EmptyCommandLine, Run().Item1);
        Assert.Equal(ExitCode.InvalidCommand, Run("ShowDashboard").Item1);
        // The reported name drops the leading dash.
        Assert.Equal((ExitCode.UnknownCommand, "Unknown command 'Nope'" + Environment.NewLine), Run("-Nope"));
        // An argument after the uri makes the whole command unknown.
        Assert.Equal(ExitCode.UnknownCommand, Run("-uri", "draberia://EnableRtp", "extra").Item1);
    }

    [Fact]
    public void EnableRtpStartsRealTimeProtection()
    {
        Assert.Equal((ExitCode.Success, "Service: Real-Time protection started" + Environment.NewLine), Run("-enablertp"));
    }

    [Fact]
    public void ShowDashboardIsHandedToDraberia()
    {
        Assert.Equal(ExitCode.Success, Run("-ShowDashboard").Item1);
        AssertHandedToDraberia("--ShowDashboard");
    }

    [Fact]
    public void ShowNotificationHandsItsText()
    {
        Assert.Equal(ExitCode.Success, Run("-ShowNotification", "Scan done").Item1);
        AssertHandedToDraberia("--ShowNotification Scan done");
        // The uri form yields the same logged line as the switch form.
        Assert.Equal(ExitCode.Success, Run("-uri", "draberia://ShowNotification/Update done").Item1);
        AssertHandedToDraberia("--ShowNotification Update done");
        Assert.Equal(ExitCode.Success, Run("-ShowNotification").Item1);
        AssertHandedToDraberia("--ShowNotification");
    }

    [Fact]
    public void ContextScanScansExistingPathsOnce()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        var file = Path.Combine(folder, "file.txt");
        var missing = Path.Combine(folder, "missing");
        var paths = Path.Combine(folder, "paths.txt");
        var binary = Path.Combine(folder, "binary.bin");
        File.WriteAllText(file, "text");
        File.WriteAllBytes(binary, new byte[] { 47, 0, 1 });

        // With no paths file the command is invalid; a missing file, a binary file, or a file that
        // lists only missing paths is rejected as an invalid paths file.
        Assert.Equal(ExitCode.InvalidCommand, Run("-ContextScan").Item1);
        Assert.Equal(ExitCode.InvalidTargetPathsFile, Run("-ContextScan", missing).Item1);
        Assert.Equal(ExitCode.InvalidTargetPathsFile, Run("-ContextScan", binary).Item1);
        File.WriteAllLines(paths, new[] { missing });
        Assert.Equal(ExitCode.InvalidTargetPathsFile, Run("-ContextScan", paths).Item1);

        File.WriteAllLines(paths, new[] { folder, missing, file });
        // "UnitTest" does not appear in the scan line, whose client name is Draberia.
        var (exitCode, output) = Run("-ContextScan", paths, "UnitTest");
        Assert.Equal(ExitCode.Success, exitCode);
        Assert.Contains($"ERROR: path '{missing}' doesn't exist", output);
        // The missing path is skipped with an error, and the other paths keep their listed order.
        Assert.Contains("Service: scan started for Draberia (kClientSOLSALIX), kScanTypeCustom Memory=False FileSystem=False " +
            $"Archives=True Extra=True Registry=False Rootkit=False Startup=False AutoClean=False paths: {folder}, {file}", output);
        AssertHandedToDraberia("--ContextScan");

        // The shared scanner still reports kStarted from the run above, since it never reverts, so
        // a second scan is refused and nothing is printed.
        Assert.Equal((ExitCode.InvalidStateForCommand, ""), Run("-ContextScan", paths, "UnitTest"));
    }

    [Fact]
    public async Task HyperScanNeedsTrialOrPremium()
    {
        Assert.Equal(ExitCode.InvalidCommand, Run("-HyperScan").Item1);

        // This returns the same static service the assistant uses, so setting the licence state
        // here changes what the next Run sees.
        var service = await MBActivator.ConnectToServiceAsync<IMBAMServiceControllerX>(KnownGuid.SOLSALIXService, "test", 0, default);
        service.LicenseController.LicenseState = _LicenseStateEnum.kLicenseTrial;
        try
        {
            Assert.Equal(ExitCode.Success, Run("-HyperScan").Item1);
            AssertHandedToDraberia("--HyperScan");
        }
        finally
        {
            // Restored so that other tests see the unpaid default again.
            service.LicenseController.LicenseState = _LicenseStateEnum.kLicenseNotInstalled;
        }
    }

    [Fact]
    public void LogCommandsSetTheLogLevel()
    {
        Assert.Equal((ExitCode.Success, "Service: log level set to kSCLogLevelExp" + Environment.NewLine), Run("-LogEnhanced"));
        Assert.Equal((ExitCode.Success, "Service: log level set to kSCLogLevelDef" + Environment.NewLine), Run("-LogNormal"));
    }

    [Fact]
    public void UpdateStartsOnlyWhenNoneRuns()
    {
        // The double-dash, lowercase form is accepted; it leaves the shared update phase running.
        Assert.Contains("Service: update started", Run("--update").Item2);
        // Because that phase is still running, the second update starts nothing and prints
        // nothing.
        Assert.Equal((ExitCode.Success, ""), Run("-Update"));
    }

    [Fact]
    public void UriActivatesAKeyThatTheServiceRefuses()
    {
        var (exitCode, output) = Run("-uri", "draberia://Activate/ABCD-1234");
        Assert.Equal(ExitCode.Success, exitCode);
        Assert.Contains("licence activation asked with key 'ABCD-1234'", output);
        // The key is refused, yet the command still succeeds and hands the failure to Draberia.
        AssertHandedToDraberia("--SilentActivationFailure");
    }
}
