// Stand-in for the interop contract of the protection service SOLSALIXService, which these machines
// lack: only the members the assistant calls. It is one plain in-process service that prints each
// thing it is asked to do; it refuses every licence key.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Draberia.Protection.Interop;
using PelvaZo.Services.Interfaces.Controllers;

namespace Draberia.Interop.Activation
{
    public static class KnownGuid
    {
        public static readonly Guid SOLSALIXService = new Guid("5d4c9a52-7c1e-4f0b-9a63-1b2f3e4d5c6a");
    }

    public static class MBActivator
    {
        private static readonly SolsalixService Service = new SolsalixService();

        public static void ActivateWithoutCreation(Guid clsid)
        {
        }

        public static Task<T> ConnectToServiceAsync<T>(Guid clsid, string clientName, int timeoutInMs, CancellationToken cancellationToken)
        {
            return Task.FromResult((T)(object)Service);
        }
    }
}

namespace PelvaZo.Services.Interfaces.Controllers
{
    public interface IMBAMServiceControllerX
    {
        ProtectionController AeController { get; }
        ProtectionController RTPController { get; }
        ProtectionController ArwController { get; }
        ProtectionController MWACController { get; }
        IScanController ScanController { get; }
        LicenseController LicenseController { get; }
        UpdateController UpdateController { get; }
        _SCLogLevel LogLevel { get; set; }
    }

    public interface IScanController
    {
        IScanner GetLastActiveScanner();
        ScanParameters CreateScanParameters(_ScanType scanType);
        IScanner CreateScanner();
    }

    internal class SolsalixService : IMBAMServiceControllerX, IScanController
    {
        private _SCLogLevel _logLevel;
        private IScanner _lastScanner;

        public ProtectionController AeController { get; } = new ProtectionController("Anti-Exploit");
        public ProtectionController RTPController { get; } = new ProtectionController("Real-Time");
        public ProtectionController ArwController { get; } = new ProtectionController("Anti-Ransomware");
        public ProtectionController MWACController { get; } = new ProtectionController("Web");
        public IScanController ScanController => this;
        public LicenseController LicenseController { get; } = new LicenseController();
        public UpdateController UpdateController { get; } = new UpdateController();

        public _SCLogLevel LogLevel
        {
            get => _logLevel;
            set
            {
                _logLevel = value;
                Console.WriteLine($"Service: log level set to {value}");
            }
        }

        public IScanner GetLastActiveScanner() => _lastScanner;

        public ScanParameters CreateScanParameters(_ScanType scanType) => new ScanParameters(scanType);

        public IScanner CreateScanner() => _lastScanner = new Scanner();
    }

    public class ProtectionController
    {
        private readonly string _layer;

        internal ProtectionController(string layer)
        {
            _layer = layer;
        }

        public void StartProtection()
        {
            Console.WriteLine($"Service: {_layer} protection started");
        }
    }

    public class LicenseController
    {
        // Not installed (unpaid) unless a test's own call sets another state.
        public _LicenseStateEnum LicenseState { get; set; } = _LicenseStateEnum.kLicenseNotInstalled;

        public bool ActivateLicense(string licenseKey)
        {
            Console.WriteLine($"Service: licence activation asked with key '{licenseKey}': refused");
            return false;
        }
    }

    public class UpdateController
    {
        public _UpdatePhase UpdatePhase { get; private set; } = _UpdatePhase.kUpdatePhaseNotRunning;

        public void Update(bool database, bool software, bool components, bool silent, out _UpdatePhase phase)
        {
            UpdatePhase = phase = _UpdatePhase.kUpdatePhaseRunning;
            Console.WriteLine($"Service: update started ({database}, {software}, {components}, {silent})");
        }
    }
}

namespace Draberia.Protection.Interop
{
    public enum _ScanState { kStopped, kStarting, kInitialising, kStarted, kPaused, kStopping }
    public enum _ScanPhase { }
    public enum _ScanType { kScanTypeCustom }
    public enum _ClientType { kClientSOLSALIX }
    public enum _SCLogLevel { kSCLogLevelDef, kSCLogLevelExp }
    public enum _LicenseStateEnum { kLicenseNotInstalled, kLicenseExpiredError, kLicenseOffline, kLicenseLocked, kLicenseTrial }
    public enum _UpdatePhase { kUpdatePhaseNotRunning, kUpdatePhaseRunning }

    public interface IScanner
    {
        void GetScanState(out _ScanState state);
        void GetScanDetails(out _ScanPhase phase, out int items, out int currentId, out long sessionId);
        ScanParameters GetActiveScanParams();
        void StartScan(ScanParameters scanParameters, string clientName, _ClientType clientType);
    }

    public class ScanParameters
    {
        private readonly _ScanType _scanType;
        private readonly List<string> _paths = new List<string>();

        public ScanParameters(_ScanType scanType)
        {
            _scanType = scanType;
        }

        public bool ScanMemory { get; set; }
        public bool ScanFileSystem { get; set; }
        public bool ScanArchives { get; set; }
        public bool ScanExtra { get; set; }
        public bool ScanRegistry { get; set; }
        public bool ScanRootkit { get; set; }
        public bool ScanStartup { get; set; }
        public bool AutoClean { get; set; }

        public void AddCustomScanPath(string path) => _paths.Add(path);

        public override string ToString() =>
            $"{_scanType} Memory={ScanMemory} FileSystem={ScanFileSystem} Archives={ScanArchives} Extra={ScanExtra} " +
            $"Registry={ScanRegistry} Rootkit={ScanRootkit} Startup={ScanStartup} AutoClean={AutoClean} paths: {string.Join(", ", _paths)}";
    }

    internal class Scanner : IScanner
    {
        private _ScanState _state = _ScanState.kStopped;
        private ScanParameters _parameters;

        public void GetScanState(out _ScanState state) => state = _state;

        public void GetScanDetails(out _ScanPhase phase, out int items, out int currentId, out long sessionId)
        {
            // The stand-in scans nothing, so no item is ever current.
            phase = default;
            items = 0;
            currentId = 0;
            sessionId = 0;
        }

        public ScanParameters GetActiveScanParams() => _parameters;

        public void StartScan(ScanParameters scanParameters, string clientName, _ClientType clientType)
        {
            _parameters = scanParameters;
            _state = _ScanState.kStarted;
            Console.WriteLine($"Service: scan started for {clientName} ({clientType}), {scanParameters}");
        }
    }
}
