/*
 * Runs a diagnostic checklist of the Windows smart card (PC/SC) subsystem and returns the most
 * severe ResultE it met, together with one closing piece of advice. Run drives every step in a
 * fixed order. It logs machine details, downloads the published versions into a dictionary, then
 * inspects USB devices, installed drivers and Windows services, comparing the versions it finds
 * against the published ones. It then opens PC/SC contexts in the USER, TERMINAL and SYSTEM scopes
 * and, when vendor readers are listed, runs a transmit test and a control test on worker threads
 * that are terminated if they freeze. Every finding goes through Tell, which logs it and forwards
 * it to the optional Teller callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceProcess;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

using Microsoft.Win32;

using VeldaNix.LibCs;
using VeldaNix.LibCs.Windows;
using VeldaNix.PCSC;

namespace PcscCheck
{
    /// <summary>
    /// Per-instance state is shared by all the checks: Teller and IsElevated are set by the caller,
    /// and publishedVersions is rebuilt by each call of Run. The P/Invoke declarations, PC/SC
    /// constants and nested helper types are static or nested, so they hold no per-run data.
    /// </summary>
    public class PcscChecklist
    {
        #region Message passing

        /// <summary>
        /// Severity of one reported message. Tell maps it to a Logger level, and None goes to trace
        /// output only. It is independent of ResultE, so a message can be reported as an Error
        /// without changing the checklist result.
        /// </summary>
        public enum GravityE
        {
            None = 0,
            Info = 1,
            Warning = 2,
            Error = 3
        }

        /// <summary>
        /// The numeric values are ordered by severity, and Run only ever raises its result with "if
        /// (result &lt; X) result = X". The final value is therefore the most severe one reached.
        /// For example, Warning followed later by Unconclusive stays Warning, because 1 &lt; 2.
        /// </summary>
        public enum ResultE
        {
            Success = 0,
            Unconclusive = 1,
            Warning = 2,
            Error = 3
        }

        /// <summary>
        /// Receives each message after it has been logged, with the same three arguments. Advices
        /// is null when Tell was called with the caption only, not an empty array.
        /// </summary>
        public delegate void TellerCB(PcscChecklist.GravityE Gravity, string Caption, string[] Advices);
        /// <summary>
        /// Optional. When it is null, messages are only written to the Logger.
        /// </summary>
        public TellerCB Teller;
        /// <summary>
        /// Set by the caller before Run. It only chooses the wording and gravity of the first
        /// message (Info when elevated, None otherwise); no check below depends on it.
        /// </summary>
        public bool IsElevated;

        /// <summary>
        /// Caption-only form: it forwards a null advice array, so loggers and Teller see no advice
        /// lines at all.
        /// </summary>
        void Tell(GravityE Gravity, string Caption)
        {
            Tell(Gravity, Caption, (string[])(null));
        }

        /// <summary>
        /// Wraps the single advice in a one-element array so that the main overload handles every
        /// case.
        /// </summary>
        void Tell(GravityE Gravity, string Caption, string Advice)
        {
            Tell(Gravity, Caption, new string[] { Advice });
        }

        /// <summary>
        /// Error, Warning and Info captions go to the Logger level of the same name, and their
        /// advice lines always go to Info. None, or any other value, sends both caption and advices
        /// to Trace. For example, a Warning with two advices produces one Logger.Warning line, then
        /// two Logger.Info lines, then one Teller call.
        /// </summary>
        void Tell(GravityE Gravity, string Caption, string[] Advices)
        {
            switch (Gravity)
            {
                case GravityE.Error:
                    Logger.Error(Caption);
                    if (Advices != null)
                    {
                        foreach (string advice in Advices)
                            Logger.Info(advice);
                    }
                    break;
                case GravityE.Warning:
                    Logger.Warning(Caption);
                    if (Advices != null)
                    {
                        foreach (string advice in Advices)
                            Logger.Info(advice);
                    }
                    break;
                case GravityE.Info:
                    Logger.Info(Caption);
                    if (Advices != null)
                    {
                        foreach (string advice in Advices)
                            Logger.Info(advice);
                    }
                    break;
                default:
                    Logger.Trace(Caption);
                    if (Advices != null)
                    {
                        foreach (string advice in Advices)
                            Logger.Trace(advice);
                    }
                    break;
            }

            // Teller is invoked after logging, so the log already holds the message when the
            // callback runs. An exception thrown by the callback propagates into the check that
            // called Tell.
            if (Teller != null)
                Teller(Gravity, Caption, Advices);
        }

        #endregion

        #region PC/SC API wrapper

        /// <summary>
        /// These three kernel32 imports are used only by KillThread to stop a worker thread stuck
        /// inside a PC/SC call.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern IntPtr OpenThread(uint dwDesiredAccess, bool bInheritHandle, uint dwThreadId);

        [DllImport("kernel32.dll")]
        static extern bool TerminateThread(IntPtr hThread, uint dwExitCode);

        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Return codes compared with the values returned by the SCARD wrapper. A sharing violation
        /// is mapped to Unconclusive in TestPcscOnReader, and "no readers available" is treated as
        /// an empty reader list rather than as a failure.
        /// </summary>
        const uint SCARD_S_SUCCESS = 0x00000000;
        const uint SCARD_E_SHARING_VIOLATION = 0x8010000B;
        const uint SCARD_E_NO_READERS_AVAILABLE = 0x8010002E;

        /// <summary>
        /// Scope values passed to SCARD.EstablishContext. Run tries all three in this order, and
        /// ScopeString turns them into names for the log.
        /// </summary>
        const uint SCARD_SCOPE_USER = 0;
        const uint SCARD_SCOPE_TERMINAL = 1;
        const uint SCARD_SCOPE_SYSTEM = 2;

        /// <summary>
        /// SHARED is used by the Transmit test, so other applications can keep using the card.
        /// DIRECT is used by the Control test, which talks to the reader itself and so can connect
        /// without a card.
        /// </summary>
        const uint SCARD_SHARE_SHARED = 2;
        const uint SCARD_SHARE_DIRECT = 3;

        /// <summary>
        /// NONE goes with the direct connection. The T0|T1 mask used for the shared connection lets
        /// the resource manager pick whichever protocol the card supports.
        /// </summary>
        const uint SCARD_PROTOCOL_NONE = 0;
        const uint SCARD_PROTOCOL_T0 = 1;
        const uint SCARD_PROTOCOL_T1 = 2;

        /// <summary>
        /// Every SCARD.Disconnect call in this class passes LEAVE_CARD, so the card is neither
        /// reset nor powered down by the tests.
        /// </summary>
        const uint SCARD_LEAVE_CARD = 0;

        /// <summary>
        /// Bits tested against dwEventState after SCARD.GetStatusChange. INUSE together with
        /// EXCLUSIVE marks a reader or card held exclusively by another application, and both tests
        /// report that case as Unconclusive.
        /// </summary>
        const uint SCARD_STATE_EMPTY = 0x00000010;
        const uint SCARD_STATE_PRESENT = 0x00000020;
        const uint SCARD_STATE_EXCLUSIVE = 0x00000080;
        const uint SCARD_STATE_INUSE = 0x00000100;
        const uint SCARD_STATE_MUTE = 0x00000200;

        /// <summary>
        /// Control code passed to SCARD.Control by the Control test, together with the command
        /// bytes built in TestPcscOnReader.
        /// </summary>
        const uint IOCTL_CCID_ESCAPE = 0x003136B0;

        /// <summary>
        /// Reader group name passed to SCARD.ListReaders. The two trailing NUL characters terminate
        /// it as a multi-string, which is the form the group argument expects.
        /// </summary>
        const string SCARD_ALL_READERS = "SCard$AllReaders\0\0";

        /// <summary>
        /// Chooses which branch of TestPcscOnReader runs: a card APDU through SCARD.Transmit, or a
        /// reader command through SCARD.Control.
        /// </summary>
        enum TestPcscMethod
        {
            Transmit = 0,
            Control = 1
        }

        /// <summary>
        /// Carries the inputs to a worker thread and its result back. The worker writes Result,
        /// then sets Event, and the launching thread reads Result only after WaitOne has returned
        /// true. A null ReaderName makes TestPcscProc test all readers, in which case hContext is
        /// left at zero and the worker opens its own context.
        /// </summary>
        class TestPcscParameters
        {
            public uint dwScope;
            public IntPtr hContext;
            public string ReaderName;
            public TestPcscMethod Method;

            public ManualResetEvent Event;
            public ResultE Result;

            /// <summary>
            /// The worker's thread id as the OS knows it, which KillThread looks for.
            /// </summary>
            public int ThreadId;
        }

        #endregion

        #region Test driver

        /// <summary>
        /// Runs every check in order and returns the most severe result raised. FinalAdvice is null
        /// unless a check assigns it, and each later assignment replaces the earlier one. For
        /// example, an outdated-tool advice is overwritten by the insert-a-card advice when the
        /// transmit test is Unconclusive. The PC/SC tests only run when the Smart Card service is
        /// reported as running.
        /// </summary>
        public ResultE Run(out string FinalAdvice)
        {
            FinalAdvice = null;
            // Only the explicit raises below change this value. The outdated-version warnings, the
            // interference warnings for CertPropSvc and ScDeviceEnum, and the informational
            // messages are reported but leave it as it is.
            ResultE result = ResultE.Success;

            /* Give information about the current computer */

            List<string> info = new List<string>();
            info.Add(string.Format("Computer: {0}", System.Environment.MachineName));
            info.Add(string.Format("OperatingSystem: {0} {1} ({2} bits)", SysInfo.OperatingSystem, SysInfo.OSVersion, SysInfo.SystemIs64Bit ? 64 : 32));
            info.Add(string.Format("Processor: {0}, {1} core(s)", SysInfo.ProcessorArchitecture, SysInfo.ProcessorCount));
            info.Add(string.Format("Memory: {0}", SysInfo.PhysicalMemory));
            info.Add(string.Format("User: {0}", System.Environment.UserName));
            info.Add(string.Format("Domain: {0}", System.Environment.UserDomainName));

            // The info list is passed as advices, so the machine details appear as separate Info
            // or Trace lines under the caption.
            if (IsElevated)
                Tell(GravityE.Info, "Running the PcscCheck tests with admin priviledges (elevated mode)", info.ToArray());
            else
                Tell(GravityE.None, "Running the PcscCheck tests without admin priviledges", info.ToArray());

            Tell(GravityE.None, string.Format("Current version of {0} is {1}", AppInfo.ExecutableName, AppInfo.FullVersion));

            // Dirty!
            // The outcome of this USER-scope call is thrown away. It only adds the list of PC/SC
            // readers to the log before the version checks. The same test is run again later, and
            // that run decides the result.
            TestPcscContextAndReaders(SCARD_SCOPE_USER, out _);

            // Must run before any GetPublishedVersion call. Otherwise publishedVersions is still
            // null and every lookup returns false, which silently turns each version comparison
            // into a plain "Version is ..." message.
            GetPublishedVersions();

            /* Is PcscCheck up to date ? */

            string publishedVersion;
            // When the entry is missing (server unreachable, reply unparsable or key absent) the
            // tool version check is skipped, and only a trace line is left.
            if (GetPublishedVersion("pcsccheck", out publishedVersion))
            {
                Logger.Trace("Last release of PcscCheck is {0}", publishedVersion);

                // A positive CompareVersions result is treated as "outdated". The driver and
                // service checks below use the same argument order and the same test.
                if (AppInfo.CompareVersions(AppInfo.FullVersion, publishedVersion) > 0)
                {
                    Tell(GravityE.Warning, "PcscCheck is outdated", new string[] {
                        string.Format("Version running: {0}", AppInfo.FullVersion),
                        string.Format("Recommended version: {0}", publishedVersion),
                        string.Format("Please download and run the latest release from https://files.vendor.example/pub/{0}", AppInfo.ExecutableName)
                    });
                    FinalAdvice = "Please use the latest version of PcscCheck.";
                }
            }

            /* Is there a VeldaNix USB PC/SC coupler connected? */

            bool VeldaNixUsbPcscDeviceFound;
            // The flag is used twice later: to warn when a USB device is present without its
            // driver, and to flag an empty reader list as incoherent.
            ExploreUsb(out VeldaNixUsbPcscDeviceFound);
            if (VeldaNixUsbPcscDeviceFound)
                Tell(GravityE.None, "At least one VeldaNix PC/SC coupler has been found");
            else
                Tell(GravityE.None, "No VeldaNix PC/SC coupler found");

            /* Are the two VeldaNix PC/SC drivers installed? */

            Drivers.DriverInfo VeldaNixUsbPcscDriverInfo;
            Drivers.DriverInfo VeldaNixNetPcscDriverInfo;

            ExploreDrivers(out VeldaNixUsbPcscDriverInfo, out VeldaNixNetPcscDriverInfo);

            // The warning needs both conditions: a USB coupler seen in PC/SC mode and no matching
            // driver package. A driver installed with no device attached raises nothing.
            if (VeldaNixUsbPcscDeviceFound && VeldaNixUsbPcscDriverInfo == null)
            {
                // We have a VeldaNix coupler, but the USB driver is not installed
                Tell(GravityE.Warning, "You should install the PC/SC driver for VeldaNix USB couplers", new string[] {
                    "Thanks to their compliance with the CCID standard, VeldaNix USB PC/SC couplers are supported by the default driver supplied by Microsoft with Windows.",
                    "Unfortunately, this default driver has a lot of limitations (single slot only, no SCardControl, ...).",
                    "Please install VeldaNix SD16055 driver package from https://www.vendor.example/fr/download/find/file/sd16055"
                });
                if (result < ResultE.Warning)
                    result = ResultE.Warning;
            }

            string expectedVersion;

            if (VeldaNixUsbPcscDriverInfo != null)
            {
                Logger.Trace("Installed version of USB PC/SC driver is {0}", VeldaNixUsbPcscDriverInfo.Version);

                string publishedVersionName;

                // Chosen by the operating system's bitness, not the process's. On 64-bit Windows
                // the key is "pcsc-driver/usb64", which GetPublishedVersions builds from a
                // subsystem named pcsc-driver and an entry key such as usb64version once "version"
                // is removed.
                if (Environment.Is64BitOperatingSystem)
                    publishedVersionName = "pcsc-driver/usb64";
                else
                    publishedVersionName = "pcsc-driver/usb32";

                if (GetPublishedVersion(publishedVersionName, out expectedVersion))
                {
                    Logger.Trace("Last release of USB PC/SC driver is {0}", expectedVersion);

                    if (AppInfo.CompareVersions(VeldaNixUsbPcscDriverInfo.Version, expectedVersion) > 0)
                    {
                        Tell(GravityE.Warning, "The PC/SC driver for VeldaNix USB couplers is outdated", new string[] {
                        string.Format("Version found on this computer: {0}", VeldaNixUsbPcscDriverInfo.Version),
                        string.Format("Recommended version: {0}", expectedVersion),
                        "Please install the latest release of VeldaNix SD16055 package from https://www.vendor.example/fr/download/find/file/sd16055"
                    });
                    }
                    else
                        Tell(GravityE.None, string.Format("Version of USB PC/SC driver is {0} (OK)", VeldaNixUsbPcscDriverInfo.Version));
                }
                else
                    Tell(GravityE.None, string.Format("Version of USB PC/SC driver is {0}", VeldaNixUsbPcscDriverInfo.Version));
            }

            if (VeldaNixNetPcscDriverInfo != null)
            {
                Logger.Trace("Installed version of PC/SC Bridge driver is {0}", VeldaNixNetPcscDriverInfo.Version);

                string publishedVersionName;

                // Same bitness rule as the USB driver, looking up the bridge entries instead.
                if (Environment.Is64BitOperatingSystem)
                    publishedVersionName = "pcsc-driver/bridge64";
                else
                    publishedVersionName = "pcsc-driver/bridge32";

                if (GetPublishedVersion(publishedVersionName, out expectedVersion))
                {
                    Logger.Trace("Last release of PC/SC Bridge driver is {0}", expectedVersion);

                    if (AppInfo.CompareVersions(VeldaNixNetPcscDriverInfo.Version, expectedVersion) > 0)
                    {
                        Tell(GravityE.Warning, "The PC/SC Bridge driver is outdated", new string[] {
                        string.Format("Version found on this computer: {0}", VeldaNixNetPcscDriverInfo.Version),
                        string.Format("Recommended version: {0}", expectedVersion),
                        "Please install the latest release of VeldaNix SD20191 package from https://www.vendor.example/fr/download/find/file/sd20191"
                    });
                    }
                    else
                        Tell(GravityE.None, string.Format("Version of PC/SC Bridge driver is {0} (OK)", VeldaNixNetPcscDriverInfo.Version));
                }
                else
                    Tell(GravityE.None, string.Format("Version of PC/SC Bridge driver is {0}", VeldaNixNetPcscDriverInfo.Version));
            }

            /* Is the SCardSvr PC/SC service running? */

            bool scardSvrExists, scardSvrRunning;
            ServiceStartMode scardSvrStartType;

            // When the service does not exist, GetServiceServiceState leaves start type Disabled
            // and running false. The PC/SC tests further down are therefore skipped as well.
            GetPcscServiceState(out scardSvrExists, out scardSvrStartType, out scardSvrRunning);

            if (!scardSvrExists)
            {
                Tell(GravityE.Error, "The Smart Card Service is not installed", new string[] {
                    "The Smart Card Service (SCardSvr.exe) is Windows' PC/SC middleware, the central component of the smart card subsystem.",
                    "It seems that this Service is not installed on this computer, which totally prevents using any smart card coupler.",
                    "Please verify with your system administrator or with Microsoft support that your system has been correctly installed."
                });
                if (result < ResultE.Error)
                    result = ResultE.Error;
            }
            else
            {
                // Automatic is silent, Manual raises a Warning, and every other start mode
                // (Disabled, Boot, System) raises an Error.
                if (scardSvrStartType == ServiceStartMode.Automatic)
                    Tell(GravityE.None, "The Smart Card Service is configured to start automatically");
                else if (scardSvrStartType == ServiceStartMode.Manual)
                {
                    Tell(GravityE.Warning, "The Smart Card Service is not configured to start automatically", new string[] {
                        "The Smart Card Service (SCardSvr.exe) is Windows' PC/SC middleware, the central component of the smart card subsystem.",
                        "This service is not configured to start automatically when the computer starts up.",
                        "For correct operation, please launch SERVICES.MSC, locate the Smart Card service and set its startup type to to 'Automatic'.",
                        "You may also use the 'Smart Card service: set startup type to Automatic' link in the Admin mode/Advanced panel."
                    });
                    if (result < ResultE.Warning)
                        result = ResultE.Warning;
                }
                else
                {
                    Tell(GravityE.Error, "The Smart Card Service is disabled or its configuration is invalid", new string[] {
                        "The Smart Card Service (SCardSvr.exe) is Windows' PC/SC middleware, the central component of the smart card subsystem.",
                        "This service's startup type shall be either 'Manual' (recommended by VeldaNix) or 'Automatic' (Windows' default).",
                        "For correct operation, please launch SERVICES.MSC, locate the Smart Card service and set appropriate startup type.",
                        "You may also use the 'Smart Card Service: set startup type to Automatic' link in the Admin mode/Advanced panel."
                    });
                    // A disabled or invalid start type raises the result to Error. A service that
                    // is not running then adds no message of its own, because the check that
                    // follows covers only Automatic and Manual.
                    if (result < ResultE.Error)
                        result = ResultE.Error;
                }

                // Error only for Automatic or Manual services. For other start modes the Error
                // above has already been raised.
                if (!scardSvrRunning)
                {
                    if (scardSvrStartType == ServiceStartMode.Automatic || scardSvrStartType == ServiceStartMode.Manual)
                    {
                        Tell(GravityE.Error, "The Smart Card Service is not running", new string[] {
                            "The Smart Card Service (SCardSvr) is Windows' PC/SC middleware, the central component of the smart card subsystem.",
                            "This service is currently not running. This totally prevents using any smart card coupler.",
                            "Please launch SERVICES.MSC, locate the Smart Card Service and start it before running this check-up again."
                        });
                        if (result < ResultE.Error)
                            result = ResultE.Error;
                    }
                }
            }

            /* Does the default CertPropSvc service interfere with us? */

            bool certpropSvcExists;
            ServiceStartMode certpropSvcStartType;

            GetCertificatePropagationServiceState(out certpropSvcExists, out certpropSvcStartType);

            // A missing service is also reported as Disabled by GetServiceServiceState, so both
            // tests are needed only for clarity. An enabled service is reported as a Warning
            // without raising result.
            if (certpropSvcExists && (certpropSvcStartType != ServiceStartMode.Disabled))
            {
                Tell(GravityE.Warning, "The Certificate Propagation Service is enabled", new string[] {
                    "The Certificate Propagation Service (CertPropSvc) is a component of the Windows operating system, that enables smart card sign-in and smart card-based digital signature.",
                    "This service is known to interfere with the operation of all PC/SC couplers, which can lead to conflicts with other smart card-aware applications.",
                    "Unless you or your company is actually using PKI smart cards for sign-in, SSO or digital signature, you may safely disable this service.",
                    "To do so, launch SERVICES.MSC, locate the Certificate Propagation Service and set its startup type to 'Disabled'.",
                    "You may also use the 'Certificate Propagation Service: set startup type to Disabled' link in the Admin mode/Advanced panel."
                });
            }

            /* There can be issue with ScDeviceEnum, too */

            bool scdeviceenumSvcExists;
            ServiceStartMode scdeviceenumSvcStartType;

            GetSmartCardDeviceEnumerationServiceState(out scdeviceenumSvcExists, out scdeviceenumSvcStartType);

            if (scdeviceenumSvcExists && (scdeviceenumSvcStartType != ServiceStartMode.Disabled))
            {
                Tell(GravityE.Warning, "The Smart Card Device Enumeration Service is enabled", new string[] {
                    "The Smart Card Device Enumeration service (ScDeviceEnum) is a component of the Windows operating system, that allows the WinRT subsystem to enumerate smart card readers.",
                    "This service is known to interfere with the operation of all PC/SC couplers, which can lead to conflicts with other smart card-aware applications.",
                    "Unless you or your company is actually running WinRT applications, you may safely disable this service.",
                    "To do so, launch SERVICES.MSC, locate the Smart Card Device Enumeration Service and set its startup type to 'Disabled'.",
                    "You may also use the 'Smart Card Device Enumeration Service: set startup type to Disabled' link in the Admin mode/Advanced panel."
                });
            }

            /* Look for the bridge and companion services */

            bool bridgeSvcExists;
            FileVersionInfo bridgeSvcVersionInfo;

            // Only the file version is used here. The start type and running state of the bridge
            // and companion services are logged inside GetServiceServiceState and not checked.
            GetBridgeServiceState(out bridgeSvcExists, out bridgeSvcVersionInfo);

            if (!bridgeSvcExists)
                Tell(GravityE.None, "VeldaNix PC/SC Bridge service is not installed");
            else
                Tell(GravityE.None, "VeldaNix PC/SC Bridge service is installed");

            if (bridgeSvcVersionInfo != null)
            {
                Logger.Trace("Installed version of VeldaNix PC/SC Bridge is {0}", bridgeSvcVersionInfo.FileVersion);

                // The more specific key is tried first, and || short-circuits, so the plain
                // "pcsc-bridge" key is looked up only when "pcsc-bridge/service" is absent. Either
                // way, expectedVersion receives the value found.
                if (GetPublishedVersion("pcsc-bridge/service", out expectedVersion) || GetPublishedVersion("pcsc-bridge", out expectedVersion))
                {
                    Logger.Trace("Last release of VeldaNix PC/SC Bridge service is {0}", expectedVersion);

                    if (AppInfo.CompareVersions(bridgeSvcVersionInfo.FileVersion, expectedVersion) > 0)
                    {
                        Tell(GravityE.Warning, "The VeldaNix PC/SC Bridge service is outdated", new string[] {
                        string.Format("Version found on this computer: {0}", bridgeSvcVersionInfo.FileVersion),
                        string.Format("Recommended version: {0}", expectedVersion),
                        "Please install the latest release of VeldaNix SD20191 package from https://www.vendor.example/fr/download/find/file/sd20191"
                    });
                    }
                    else
                        Tell(GravityE.None, string.Format("Version of PC/SC Bridge service is {0} (OK)", bridgeSvcVersionInfo.FileVersion));
                }
                else
                    Tell(GravityE.None, string.Format("Version of PC/SC Bridge service is {0}", bridgeSvcVersionInfo.FileVersion));
            }

            bool companionSvcExists;
            FileVersionInfo companionSvcVersionInfo;

            GetCompanionServiceState(out companionSvcExists, out companionSvcVersionInfo);

            if (!companionSvcExists)
                Tell(GravityE.None, "VeldaNix Companion service is not installed");
            else
                Tell(GravityE.None, "VeldaNix Companion service is installed");

            if (companionSvcVersionInfo != null)
            {
                Logger.Trace("Installed version of VeldaNix Companion service is {0}", companionSvcVersionInfo.FileVersion);

                // Same two-step lookup as for the bridge: "companion-service/service" first, then
                // "companion-service".
                if (GetPublishedVersion("companion-service/service", out expectedVersion) || GetPublishedVersion("companion-service", out expectedVersion))
                {
                    Logger.Trace("Last release of VeldaNix Companion service is {0}", expectedVersion);

                    if (AppInfo.CompareVersions(companionSvcVersionInfo.FileVersion, expectedVersion) > 0)
                    {
                        Tell(GravityE.Warning, "The VeldaNix Companion service is outdated", new string[] {
                        string.Format("Version found on this computer: {0}", companionSvcVersionInfo.FileVersion),
                        string.Format("Recommended version: {0}", expectedVersion),
                        "Please install the latest release of VeldaNix SN20030 package from https://www.vendor.example/fr/download/find/file/sn20030"
                    });
                    }
                    else
                        Tell(GravityE.None, string.Format("Version of VeldaNix Companion service is {0} (OK)", companionSvcVersionInfo.FileVersion));
                }
                else
                    Tell(GravityE.None, string.Format("Version of VeldaNix Companion service is {0}", companionSvcVersionInfo.FileVersion));
            }

            /* If the SCardSvr Service is not running, PC/SC is not usable. We can finish the check-up here */

            if (!scardSvrRunning)
            {
                // This covers both a stopped service and a missing one, because a missing service
                // is reported as not running. result keeps whatever the service checks already
                // raised.
                Tell(GravityE.Info, "Skipping further PC/SC tests since the Smart Card service is not running");
            }
            else
            {
                // Launch the PC/SC testing threads... They can freeze, if the PC/SC subsystem blocks execution
                // We must clean up thing ourselves in case of freeze...

                bool SuccessUser;
                // This second USER-scope test is the one whose outcome counts. A failure here is
                // an Error, and it also stops the reader tests below.
                TestPcscContextAndReaders(SCARD_SCOPE_USER, out SuccessUser);
                if (!SuccessUser)
                {
                    Tell(GravityE.Error, "Impossible to instantiate WINSCARD.DLL with the USER scope", new string[] {
                        "WINSCARD.DLL is Windows' API to access the PC/SC middleware, the central component of the smart card subsystem.",
                        "A basic connexion test shows that the connexion to the PC/SC middleware has been denied or is not working as expected.",
                        "Please contact your system administrator, and make sure to disable all company policies or access control restrictions that prevent using smart card couplers."
                    });
                    if (result < ResultE.Error)
                        result = ResultE.Error;
                }

                bool SuccessTerminal;
                TestPcscContextAndReaders(SCARD_SCOPE_TERMINAL, out SuccessTerminal);
                // A TERMINAL failure matters only inside a Terminal Server session. Outside one it
                // is logged at None when USER worked, and at Info when USER also failed. Inside
                // one, the full Error and its result raise happen only when USER worked; otherwise
                // a short Error refers back to the USER failure, which has already raised result
                // to Error.
                if (!SuccessTerminal)
                {
                    if (SuccessUser)
                    {
                        if (SystemInformation.TerminalServerSession)
                        {
                            Tell(GravityE.Error, "Impossible to instantiate WINSCARD.DLL with the TERMINAL scope", new string[] {
                                "WINSCARD.DLL is Windows' API to access the PC/SC middleware, the central component of the smart card subsystem.",
                                "A basic connexion test shows that the connexion to the PC/SC middleware has been denied or is not working as expected.",
                                "Please contact your system administrator, and make sure to disable all company policies or access control restrictions that prevent using smart card couplers."
                            });
                            if (result < ResultE.Error)
                                result = ResultE.Error;
                        }
                        else
                        {
                            Tell(GravityE.None, "Impossible to instantiate WINSCARD.DLL with the TERMINAL scope", new string[] {
                                "This is not an issue when running out of a Terminal Server session."
                            });
                        }
                    }
                    else
                    {
                        if (SystemInformation.TerminalServerSession)
                            Tell(GravityE.Error, "Impossible to instantiate WINSCARD.DLL with the TERMINAL scope", "(Same problem as above)");
                        else
                            Tell(GravityE.Info, "Impossible to instantiate WINSCARD.DLL with the TERMINAL scope", "(Same problem as above)");
                    }
                }

                bool SuccessSystem;
                TestPcscContextAndReaders(SCARD_SCOPE_SYSTEM, out SuccessSystem);
                if (!SuccessSystem)
                {
                    if (SystemInformation.TerminalServerSession)
                    {
                        // Both flags are already computed, so the non-short-circuit | gives the
                        // same value as ||.
                        if (SuccessUser | SuccessTerminal)
                        {
                            Tell(GravityE.Info, "Impossible to instantiate WINSCARD.DLL with the SYSTEM scope", new string[] {
                                "This is generally not an issue when running inside a Terminal Server session.",
                                "Anyway, only the application written or configured to access the card with the USER scope will work correctly given this restriction."
                            });
                        }
                        else
                            Tell(GravityE.Info, "Impossible to instantiate WINSCARD.DLL with the SYSTEM scope", "(Same problem as above)");
                    }
                    else
                    {
                        // Outside a Terminal Server session, a SYSTEM failure after a working USER
                        // scope is a Warning. When USER also failed, the Error raised for USER
                        // already covers it.
                        if (SuccessUser)
                        {
                            Tell(GravityE.Warning, "Impossible to instantiate WINSCARD.DLL with the SYSTEM scope", new string[] {
                                "WINSCARD.DLL is Windows' API to access the PC/SC middleware, the central component of the smart card subsystem.",
                                "A basic connexion test shows that the connexion to the PC/SC middleware with the SYSTEM scope has been denied.",
                                "Only the application written or configured to access the card with the USER scope will work correctly given this restriction."
                            });
                            if (result < ResultE.Warning)
                                result = ResultE.Warning;
                        }
                        else
                            Tell(GravityE.Info, "Impossible to instantiate WINSCARD.DLL with the SYSTEM scope", "(Same problem as above)");
                    }
                }

                if (!SuccessUser)
                {
                    Tell(GravityE.Info, "Skipping further PC/SC tests since WINSCARD.DLL is not usable with the USER scope");
                    if (result < ResultE.Unconclusive)
                        result = ResultE.Unconclusive;
                }
                else
                {
                    // The last scope that worked wins, with SYSTEM preferred over TERMINAL over
                    // USER. For example, USER and TERMINAL working with SYSTEM failing selects
                    // TERMINAL; USER and SYSTEM working selects SYSTEM.
                    uint scope = SCARD_SCOPE_USER;
                    if (SuccessTerminal)
                        scope = SCARD_SCOPE_TERMINAL;
                    if (SuccessSystem)
                        scope = SCARD_SCOPE_SYSTEM;

                    int NumVeldaNixReaders, NumCustomerReaders;
                    // Returns false only when establishing, listing or releasing the context
                    // fails. An empty reader list returns true with both counts at zero.
                    if (!CountVeldaNixPcscReaders(scope, out NumVeldaNixReaders, out NumCustomerReaders))
                    {
                        Tell(GravityE.Error, "Failed to enumerate the PC/SC readers", new string[]
                        {
                            "Please run the test again.",
                            "If the problem persists, contact VeldaNix Support."
                        });
                        if (result < ResultE.Error)
                            result = ResultE.Error;
                    }
                    else if ((NumVeldaNixReaders + NumCustomerReaders) == 0)
                    {
                        // No listed reader while a USB coupler was seen in PC/SC mode means the
                        // device list and the PC/SC list disagree, so this is treated as an Error.
                        if (VeldaNixUsbPcscDeviceFound)
                        {
                            Tell(GravityE.Error, "The list of PC/SC readers is incoherent", new string[] {
                                "There's at least one VeldaNix USB PC/SC coupler connected to the system, but SCardListReader's didn't return any.",
                                "Please review the detailed execution log to understand the issue, and run the test again.",
                                "If the problem persists, contact VeldaNix Support."
                            });
                            if (result < ResultE.Error)
                                result = ResultE.Error;
                        }
                        else
                        {
                            Tell(GravityE.Info, "Skipping further PC/SC tests since there's no VeldaNix reader available");
                            if (result < ResultE.Unconclusive)
                                result = ResultE.Unconclusive;
                            FinalAdvice = "Connect a VeldaNix PC/SC reader to the computer, and run the test again.";
                        }
                    }
                    else if (NumVeldaNixReaders == 0)
                    {
                        // Readers from the other listed prefixes exist but none carry the vendor
                        // prefix. The transmit and control tests only address vendor readers, so
                        // they are skipped.
                        Tell(GravityE.Info, "Skipping further PC/SC tests since there's no VeldaNix reader available");
                        if (result < ResultE.Unconclusive)
                            result = ResultE.Unconclusive;
                        FinalAdvice = "Connect a VeldaNix PC/SC reader to the computer, and run the test again.";
                    }
                    else
                    {
                        /* WINSCARD.DLL has a context in the USER scope. Let's try to access the smart cards. */

                        switch (TestPcscVeldaNixTransmit(scope))
                        {
                            // Unconclusive comes back when no vendor reader produced Success or
                            // Error, for example when every reader is empty, holds a mute card or
                            // is held exclusively. It also comes back when the worker could not
                            // open a context or list readers.
                            case ResultE.Unconclusive:
                                Tell(GravityE.Info, "Unable to run SCardTransmit test", new string[] {
                                    "To verify that WINSCARD.DLL's SCardTransmit is working OK, please insert a smart card in any of the VeldaNix couplers (or place a contactless smart card on any VeldaNix NFC/RFID coupler) and run the diagnostic again.",
                                    "You may also have to disable any other application that takes an exclusive access to the smart cards."
                                });
                                if (result < ResultE.Unconclusive)
                                    result = ResultE.Unconclusive;
                                FinalAdvice = "Insert a smart card in any of the VeldaNix PC/SC readers, and run the test again.";
                                break;
                            // Warning is handled like Error. A timeout of the outer 10000 ms
                            // worker also arrives here as Error.
                            case ResultE.Warning:
                            case ResultE.Error:
                                Tell(GravityE.Error, "SCardTransmit is not working", new string[] {
                                    "WINSCARD.DLL's SCardTransmit has failed.",
                                    "Please review the detailed execution log to understand the issue, and run the test again.",
                                    "If the problem persists, contact VeldaNix Support "
                                });
                                if (result < ResultE.Error)
                                    result = ResultE.Error;
                                break;
                            case ResultE.Success:
                                Tell(GravityE.Info, "SCardTransmit is working correctly");
                                break;
                        }

                        switch (TestPcscVeldaNixControl(scope))
                        {
                            case ResultE.Unconclusive:
                                Tell(GravityE.Info, "Unable to run SCardControl test", new string[] {
                                    "To verify that WINSCARD.DLL's SCardControl is working OK, please insert a smart card in any of the VeldaNix couplers (or place a contactless smart card on any VeldaNix NFC/RFID coupler) and run the diagnostic again.",
                                    "You may also have to disable any other application that takes an exclusive access to the smart cards."
                                });
                                if (result < ResultE.Unconclusive)
                                    result = ResultE.Unconclusive;
                                FinalAdvice = "Insert a smart card in any of the VeldaNix PC/SC readers, and run the test again.";
                                break;
                            case ResultE.Warning:
                            case ResultE.Error:
                                // Without the vendor USB driver the coupler runs on the default
                                // CCID driver, so a control failure is reported as a known
                                // limitation (Warning). With the driver present it is an Error.
                                if (VeldaNixUsbPcscDriverInfo == null)
                                {
                                    Tell(GravityE.Warning, "SCardControl is not supported", new string[] {
                                        "This is a known issue of the default CCID driver supplied by Microsoft with Windows.",
                                        "Please install VeldaNix SD16055 driver package for correct operation."
                                    });
                                    if (result < ResultE.Warning)
                                        result = ResultE.Warning;
                                }
                                else
                                {
                                    Tell(GravityE.Error, "SCardControl is not working", new string[] {
                                        "WINSCARD.DLL's SCardControl has failed.",
                                        "Please review the detailed execution log to understand the issue, and run the test again.",
                                        "If the problem persists, contact VeldaNix Support "
                                    });
                                    if (result < ResultE.Error)
                                        result = ResultE.Error;
                                }
                                break;
                            case ResultE.Success:
                                Tell(GravityE.Info, "SCardControl is working correctly");
                                break;
                        }
                    }
                }
            }

            /* All is done */

            switch (result)
            {
                // The result is logged once more at a level that matches it, after all the
                // individual messages.
                case ResultE.Success:
                    Logger.Info("Checklist result is: Passed");
                    break;
                case ResultE.Unconclusive:
                    Logger.Warning("Checklist is unconclusive - Some tests were not run");
                    break;
                case ResultE.Warning:
                    Logger.Warning("Checklist result is: Warning");
                    break;
                case ResultE.Error:
                    Logger.Error("Checklist result is: Error");
                    break;
            }

            return result;
        }

        #endregion

        #region Published version retrieval

        /// <summary>
        /// Null until GetPublishedVersions runs and after a parse failure; empty when the server
        /// could not be reached. Keys are "subsystem" or "subsystem/entry", as built in
        /// GetPublishedVersions.
        /// </summary>
        Dictionary<string, string> publishedVersions;

        /// <summary>
        /// Returns true with the stored string only when the dictionary exists and holds Entry. Any
        /// exception, such as a null Entry making ContainsKey throw, is swallowed and yields false
        /// with Version set to null.
        /// </summary>
        bool GetPublishedVersion(string Entry, out string Version)
        {
            try
            {
                if ((publishedVersions != null) && publishedVersions.ContainsKey(Entry))
                {
                    Version = publishedVersions[Entry];
                    return true;
                }
            }
            catch { }

            Version = null;
            return false;
        }

        /// <summary>
        /// Fetches a JSON object of subsystems, each holding named version strings, and flattens it
        /// into publishedVersions. Network and parse failures are logged at Info and never thrown,
        /// so Run continues without published versions.
        /// </summary>
        void GetPublishedVersions()
        {
            publishedVersions = new Dictionary<string, string>();

            Logger.Info("Retrieving the list of software and driver versions from VeldaNix's server...");

            JSONObject json = null;

            // Any exception from the request or from logging the reply leaves json null. The
            // dictionary then stays empty rather than null.
            try
            {
                RestClient rest = new RestClient();
                Logger.Trace("Querying https://files.vendor.example/versions/ ...");
                json = rest.GET_Json("https://files.vendor.example/versions/");
                Logger.Trace("Got a response from the server: {0}", json.ToString());
            }
            catch
            {
                Logger.Info("Unable to get the versions from https://files.vendor.example/versions/");
            }

            if (json != null)
            {

                try
                {
                    // If the reply or a subsystem value is not an object, the outer catch discards
                    // the whole dictionary by setting it to null. A single entry that fails, such
                    // as a value that cannot be cast to string, is skipped by the inner catch.
                    foreach (var subsystem in json.ObjectValue)
                    {
                        foreach (var entry in subsystem.Value.ObjectValue)
                        {
                            try
                            {
                                string entryname = entry.Key;
                                // Every occurrence of "version" is removed. An entry key that is
                                // exactly "version" under subsystem "pcsccheck" becomes the key
                                // "pcsccheck". An entry key "usb64version" under "pcsc-driver"
                                // becomes "pcsc-driver/usb64".
                                entryname = entryname.Replace("version", "");

                                if (string.IsNullOrEmpty(entryname))
                                    entryname = subsystem.Key;
                                else
                                    entryname = string.Format("{0}/{1}", subsystem.Key, entryname);

                                string entryversion = (string)entry.Value;
                                // The indexer overwrites, so if two entries flatten to the same
                                // key the later one wins.
                                publishedVersions[entryname] = entryversion;
                            }
                            catch { }
                        }
                    }
                }
                catch
                {
                    Logger.Info("Unable to parse the versions received from https://files.vendor.example/versions/");
                    publishedVersions = null;
                }

                if ((publishedVersions != null) && (publishedVersions.Count > 0))
                {
                    Logger.Trace("Expected versions:");
                    foreach (var entry in publishedVersions)
                        Logger.Trace("\t{0}={1}", entry.Key, entry.Value);
                }
            }
        }

        #endregion

        #region Device and driver detection

        /* Constants: services names for USB PC/SC drivers */

        const string VeldaNixUsbPcscDriverService = "VeldaNixUsbPcsc";
        const string VeldaNixPcscDriverService = "VeldaNixPcsc";

        /* Exploration of USB devices */

        void ExploreUsb(out bool VeldaNixUsbPcscDeviceFound)
        {
            VeldaNixUsbPcscDeviceFound = false;

            Logger.Info("Exploring USB devices...");
            List<USB.DeviceInfo> usbDevices = VeldaNix.LibCs.Windows.USB.EnumDevices();
            foreach (USB.DeviceInfo device in usbDevices)
            {
                // Only devices with this vendor id are logged at all. Every other USB device is
                // ignored.
                if (device.wVendorId == 0x1C34)
                {
                    Logger.Trace("Found a VeldaNix device VID={0} PID={1} SerialNumber={2}", device.VendorId, device.ProductId, device.SerialNumber);
                    Logger.Trace("\tService={0}", device.Service);
                    Logger.Trace("\tName={0}", device.FriendlyName);
                    if (device.Mode.ToLower() == "pc/sc")
                        VeldaNixUsbPcscDeviceFound = true;
                }
            }
            if (VeldaNixUsbPcscDeviceFound)
                Logger.Info("We've found at least one VeldaNix USB PC/SC device");
        }

        /* Exploration of Windows drivers. */

        void ExploreDrivers(out Drivers.DriverInfo UsbPcscDriverInfo, out Drivers.DriverInfo NetPcscDriverInfo)
        {
            UsbPcscDriverInfo = null;
            NetPcscDriverInfo = null;

            Logger.Info("Exploring installed drivers...");
            Drivers.DriverInfo[] driversList = VeldaNix.LibCs.Windows.Drivers.EnumDrivers().ToArray();
            foreach (Drivers.DriverInfo driverInfo in driversList)
            {
                if (driverInfo.Provider.ToLower() == "veldanix")
                {
                    Logger.Trace("Found {0} version {1} in {2}, catalog={3}", driverInfo.Name, driverInfo.Version, driverInfo.InfAlias, driverInfo.CatalogFile);
                    Logger.Trace("\tActual INF is {0}", driverInfo.InfFileName);
                    if (driverInfo.Name.ToLower() == VeldaNixUsbPcscDriverService.ToLower())
                    {
                        // The kept entry is replaced when CompareVersions(kept, candidate) is
                        // positive, which is the same test Run uses to call an installed version
                        // outdated. The first match is always taken.
                        if (UsbPcscDriverInfo == null || (AppInfo.CompareVersions(UsbPcscDriverInfo.Version, driverInfo.Version) > 0))
                            UsbPcscDriverInfo = driverInfo;
                    }
                    else if (driverInfo.Name.ToLower() == VeldaNixPcscDriverService.ToLower())
                    {
                        if (NetPcscDriverInfo == null || (AppInfo.CompareVersions(NetPcscDriverInfo.Version, driverInfo.Version) > 0))
                            NetPcscDriverInfo = driverInfo;
                    }
                }
            }
            if (UsbPcscDriverInfo != null)
                Logger.Info("Driver {0} has version {1} ({2})", UsbPcscDriverInfo.Name, UsbPcscDriverInfo.Version, UsbPcscDriverInfo.Date);
            if (NetPcscDriverInfo != null)
                Logger.Info("Driver {0} has version {1} ({2})", NetPcscDriverInfo.Name, NetPcscDriverInfo.Version, NetPcscDriverInfo.Date);
        }

        #endregion        

        #region Service query

        /// <summary>
        /// Service names for the Windows smart card, certificate propagation and device enumeration
        /// services, queried through GetServiceServiceState.
        /// </summary>
        public const string SCardSvr = "SCardSvr";
        public const string CertPropSvc = "CertPropSvc";
        public const string ScDeviceEnumSvc = "ScDeviceEnum";

        /// <summary>
        /// These thin wrappers discard, through out _, the outputs of GetServiceServiceState that
        /// each check does not use.
        /// </summary>
        void GetPcscServiceState(out bool ServiceInstalled, out ServiceStartMode ServiceStartType, out bool ServiceRunning)
        {
            GetServiceServiceState(SCardSvr, out ServiceInstalled, out _, out ServiceStartType, out ServiceRunning);
        }

        void GetCertificatePropagationServiceState(out bool ServiceInstalled, out ServiceStartMode ServiceStartType)
        {
            GetServiceServiceState(CertPropSvc, out ServiceInstalled, out _, out ServiceStartType, out _);
        }

        void GetSmartCardDeviceEnumerationServiceState(out bool ServiceInstalled, out ServiceStartMode ServiceStartType)
        {
            GetServiceServiceState(ScDeviceEnumSvc, out ServiceInstalled, out _, out ServiceStartType, out _);
        }

        void GetBridgeServiceState(out bool ServiceInstalled, out FileVersionInfo ServiceVersion)
        {
            GetServiceServiceState("VeldaNixPcscBridge", out ServiceInstalled, out ServiceVersion, out _, out _);
        }

        void GetCompanionServiceState(out bool ServiceInstalled, out FileVersionInfo ServiceVersion)
        {
            GetServiceServiceState("VeldaNixCompanionSvc", out ServiceInstalled, out ServiceVersion, out _, out _);
        }

        /// <summary>
        /// Reads the ImagePath value of the service's key under
        /// HKLM\SYSTEM\CurrentControlSet\Services. Returns null when the value is absent, and
        /// otherwise returns its text unchanged, including any quotes.
        /// </summary>
        static string GetServiceInstallPath(string ServiceName)
        {
            using (RegistryKey Key = Registry.LocalMachine.OpenSubKey(string.Format("SYSTEM\\CurrentControlSet\\Services\\{0}", ServiceName)))
            {
                if (Key.GetValue("ImagePath") == null)
                    return null;

                return Key.GetValue("ImagePath").ToString();
            }
        }

        /// <summary>
        /// Fills four outputs for one service name, starting from "not installed, no version,
        /// Disabled, not running". ServiceController is created, then Status and StartType are
        /// read, then the executable's file version is looked up through the registry. The
        /// controller is disposed on every path.
        /// </summary>
        void GetServiceServiceState(string ServiceName, out bool ServiceInstalled, out FileVersionInfo ServiceVersion, out ServiceStartMode ServiceStartType, out bool ServiceRunning)
        {
            ServiceInstalled = false;
            ServiceVersion = null;
            ServiceStartType = ServiceStartMode.Disabled;
            ServiceRunning = false;

            ServiceController Srv = null;
            try
            {
                Srv = new ServiceController(ServiceName);
                // Status is read first because it is what throws InvalidOperationException for a
                // service that does not exist. The catch below uses that exception type to tell
                // "not installed" apart from other failures.
                ServiceControllerStatus ServiceStatus = Srv.Status;
                ServiceStartType = Srv.StartType;

                Logger.Info("Service {0} is installed ({1})", ServiceName, Srv.DisplayName);
                Logger.Info("\tStart type={0}, current status={1}", ServiceStartType.ToString(), ServiceStatus.ToString());
                string ServicePath = GetServiceInstallPath(ServiceName);
                if (ServicePath != null)
                {
                    // Only a path that is wrapped in quotes at both ends is unquoted. For example,
                    // "\"C:\\svc.exe\"" becomes C:\svc.exe before File.Exists is called.
                    if (ServicePath.StartsWith("\"") && ServicePath.EndsWith("\""))
                        ServicePath = ServicePath.Substring(1, ServicePath.Length - 2);
                    Logger.Info("\tExecutable={0}", ServicePath);
                    if (System.IO.File.Exists(ServicePath))
                    {
                        ServiceVersion = FileVersionInfo.GetVersionInfo(ServicePath);
                        if (ServiceVersion != null)
                            Logger.Info("\tVersion={0}", ServiceVersion.FileVersion);
                    }
                }

                // Set only after the path and version lookup. An exception thrown there leaves
                // ServiceInstalled false even though StartType has already been read.
                ServiceInstalled = true;
                if (ServiceStatus == ServiceControllerStatus.Running)
                    ServiceRunning = true;
            }
            catch (Exception ex)
            {
                // InvalidOperationException is logged at Info as "not installed". Any other
                // exception is logged as a Warning, and the outputs keep their defaults either
                // way.
                if (!(ex is InvalidOperationException))
                    Logger.Warning("Exception {0} while trying to access service {1}", ex.Message, ServiceName);
                else
                    Logger.Info("Service {0} is not installed", ServiceName);
            }
            finally
            {
                // Dispose runs in finally, so the controller is released whether the query
                // succeeded or threw.
                if (Srv != null)
                    Srv.Dispose();
            }
        }

        #endregion

        #region PC/SC Test

        /* Count the readers in a PC/SC context */

        static string ScopeString(uint dwScope)
        {
            // Names the three known scopes. Any other value is printed as eight hex digits, so 5
            // gives "Unknown (00000005)".
            switch (dwScope)
            {
                case SCARD_SCOPE_USER: return "USER";
                case SCARD_SCOPE_TERMINAL: return "TERMINAL";
                case SCARD_SCOPE_SYSTEM: return "SYSTEM";
            }
            return string.Format("Unknown ({0:X08})", dwScope);
        }

        /// <summary>
        /// Success becomes true only when a context opens, the reader list is read (an empty list
        /// counts), the context is released and the list is not null. The readers are only logged;
        /// the count does not affect the outcome.
        /// </summary>
        void TestPcscContextAndReaders(uint dwScope, out bool Success)
        {
            Success = false;

            Logger.Info("Testing PC/SC operation, scope={0}", ScopeString(dwScope));

            IntPtr hContext;
            uint Code;

            Code = SCARD.EstablishContext(dwScope, IntPtr.Zero, IntPtr.Zero, out hContext);
            if (Code != SCARD_S_SUCCESS)
            {
                Logger.Error("SCardEstablishContext(scope={0:X08}) failed with error {1} ({1:X08})", dwScope, Code);
                return;
            }

            string[] Readers;
            Code = SCARD.ListReaders(hContext, SCARD_ALL_READERS, out Readers);
            // No readers is a normal state, so it is turned into an empty array and the test can
            // still succeed.
            if (Code == SCARD_E_NO_READERS_AVAILABLE)
            {
                Readers = new string[0];
            }
            else if (Code != SCARD_S_SUCCESS)
            {
                Logger.Error("SCardListReaders(scope={0:X08}) failed with error {1} ({1:X08})", dwScope, Code);
                // The context is released before leaving on a listing failure. Its own return code
                // is not checked, since the test has already failed.
                SCARD.ReleaseContext(hContext);
                return;
            }

            Code = SCARD.ReleaseContext(hContext);
            if (Code != SCARD_S_SUCCESS)
            {
                Logger.Error("SCardReleaseContext(scope={0:X08}) failed with error {1} ({1:X08})", dwScope, Code);
                return;
            }

            // This check runs after the release, so a null list never leaves a context open.
            if (Readers == null)
            {
                Logger.Error("SCardListReaders has returned a null pointer");
                return;

            }
            if (Readers.Length == 0)
            {
                Logger.Trace("No PC/SC reader");
            }
            else
            {
                Logger.Trace("{0} PC/SC reader(s)", Readers.Length);
                foreach (string reader in Readers)
                    Logger.Trace("\t{0}", reader);
            }

            Success = true;
        }

        /// <summary>
        /// Opens and releases its own context in the given scope, then sorts the listed names by
        /// prefix. Returns false only on a PC/SC call failure, with both counts left at zero.
        /// </summary>
        bool CountVeldaNixPcscReaders(uint dwScope, out int VeldaNixReaders, out int CustomerReaders)
        {
            VeldaNixReaders = 0;
            CustomerReaders = 0;

            IntPtr hContext;
            uint Code;

            Code = SCARD.EstablishContext(dwScope, IntPtr.Zero, IntPtr.Zero, out hContext);
            if (Code != SCARD_S_SUCCESS)
            {
                Logger.Error("SCardEstablishContext(scope={0:X08}) failed with error {1} ({1:X08})", dwScope, Code);
                return false;
            }

            string[] Readers;
            Code = SCARD.ListReaders(hContext, SCARD_ALL_READERS, out Readers);
            if (Code == SCARD_E_NO_READERS_AVAILABLE)
            {
                Readers = new string[0];
            }
            else if (Code != SCARD_S_SUCCESS)
            {
                Logger.Error("SCardListReaders(scope={0:X08}) failed with error {1} ({1:X08})", dwScope, Code);
                SCARD.ReleaseContext(hContext);
                return false;
            }

            Code = SCARD.ReleaseContext(hContext);
            if (Code != SCARD_S_SUCCESS)
            {
                Logger.Error("SCardReleaseContext(scope={0:X08}) failed with error {1} ({1:X08})", dwScope, Code);
                return false;
            }

            // Names are lowered, then matched by their start. The vendor prefix counts as a vendor
            // reader, a fixed set of other prefixes counts as customer readers, and every other
            // reader is ignored. For example, a list of one vendor reader and one unrelated reader
            // gives 1 and 0.
            if ((Readers != null) && (Readers.Length > 0))
            {
                Logger.Trace("Counting VeldaNix PC/SC readers among a total of {0} reader(s)", Readers.Length);
                foreach (string reader in Readers)
                {
                    string readername = reader.ToLower();
                    if (readername.StartsWith("veldanix"))
                        VeldaNixReaders++;
                    else if (readername.StartsWith("socket mobile"))
                        CustomerReaders++;
                    else if (readername.StartsWith("belnotix"))
                        CustomerReaders++;
                    else if (readername.StartsWith("calvara") || readername.StartsWith("af care"))
                        CustomerReaders++;
                    else if (readername.StartsWith("mellatec") || readername.StartsWith("abc smartcard"))
                        CustomerReaders++;
                }
            }

            if (VeldaNixReaders > 0)
                Logger.Trace("{0} VeldaNix PC/SC reader(s)", VeldaNixReaders);
            else
                Logger.Trace("No VeldaNix PC/SC reader");

            if (CustomerReaders > 0)
                Logger.Trace("{0} PC/SC reader(s) powered by VeldaNix", CustomerReaders);

            return true;
        }

        /* Looks at a PC/SC reader. Tries to access the card over the reader. */

        ResultE TestPcscOnReader(uint dwScope, IntPtr hContext, string ReaderName, TestPcscMethod Method)
        {
            // Runs on a worker thread, using a context owned by the caller. It returns Success,
            // Unconclusive or Error, and it always disconnects a card handle it opened before
            // returning.
            Logger.Trace("Processing reader {0}", ReaderName);

            /* Get reader status */

            SCARD.READERSTATE[] rgscState = new SCARD.READERSTATE[1];
            // One entry with dwCurrentState 0 (unaware) and a timeout of 0 makes GetStatusChange
            // report the current state immediately instead of waiting for a change.
            rgscState[0].szReader = ReaderName;
            rgscState[0].pvUserData = IntPtr.Zero;
            rgscState[0].dwCurrentState = 0;
            rgscState[0].dwEventState = 0;
            rgscState[0].cbAtr = 0;
            rgscState[0].rgbAtr = null;

            uint Code = SCARD.GetStatusChange(hContext, 0, rgscState, 1);
            if (Code != SCARD_S_SUCCESS)
            {
                Logger.Error("SCardGetStatusChange(scope={0:X08}, {1}) failed with error {2} ({2:X08})", dwScope, ReaderName, Code);
                return ResultE.Error;
            }

            Logger.Trace("\tReader state is {0:X08}", rgscState[0].dwEventState);

            // The Control test does not need a card. It only gives up when the reader is held
            // exclusively, since a direct connection would then be refused.
            if (Method == TestPcscMethod.Control)
            {
                if (((rgscState[0].dwEventState & SCARD_STATE_INUSE) != 0) && ((rgscState[0].dwEventState & SCARD_STATE_EXCLUSIVE) != 0))
                {
                    Logger.Trace("\tThe reader is already in (exclusive) use by another application");
                    return ResultE.Unconclusive;
                }

                IntPtr hCard;
                uint ActiveProtocol;
                // DIRECT with no protocol opens a handle to the reader itself. A sharing violation
                // here means another application holds the reader, so the test is Unconclusive
                // rather than an Error.
                Code = SCARD.Connect(hContext, ReaderName, SCARD_SHARE_DIRECT, SCARD_PROTOCOL_NONE, out hCard, out ActiveProtocol);
                if (Code != SCARD_S_SUCCESS)
                {
                    if (Code == SCARD_E_SHARING_VIOLATION)
                    {
                        Logger.Warning("\tConnexion failed (sharing violation)");
                        return ResultE.Unconclusive;
                    }
                    else
                    {
                        Logger.Error("SCardConnect(scope={0:X08}, DIRECT, {1}) failed with error {2} ({2:X08})", dwScope, ReaderName, Code);
                        return ResultE.Error;
                    }
                }

                byte[] CCmd = new byte[] { 0x58, 0x20, 0x03 };
                // The response buffer holds 258 bytes, and RRspLen receives the number actually
                // returned, which limits the hex dump below.
                byte[] RRsp = new byte[258];
                uint RRspLen;

                Logger.Trace("\tControl Command: {0}", VeldaNix.LibCs.BinConvert.ToHex(CCmd));

                Code = SCARD.Control(hCard, IOCTL_CCID_ESCAPE, CCmd, (uint)CCmd.Length, RRsp, (uint)(RRsp.Length), out RRspLen);
                if (Code != SCARD_S_SUCCESS)
                {
                    Logger.Error("SCardControl(scope={0:X08}, {1}) failed with error {2} ({2:X08})", dwScope, ReaderName, Code);
                    // The card handle is released before returning Error. The Disconnect code is
                    // ignored because the test has already failed.
                    SCARD.Disconnect(hCard, SCARD_LEAVE_CARD);
                    return ResultE.Error;
                }

                Logger.Trace("\tControl Response: {0}", VeldaNix.LibCs.BinConvert.ToHex(RRsp, RRspLen));

                Code = SCARD.Disconnect(hCard, SCARD_LEAVE_CARD);
                if (Code != SCARD_S_SUCCESS)
                {
                    Logger.Error("SCardDisconnect(scope={0:X08}, DIRECT, {1}) failed with error {2} ({2:X08})", dwScope, ReaderName, Code);
                    return ResultE.Error;
                }
            }
            else if (Method == TestPcscMethod.Transmit)
            {
                // The checks run in order: empty reader gives Unconclusive, no present-card bit
                // gives Error, mute card gives Unconclusive, exclusive use gives Unconclusive.
                // Only a present, responsive, non-exclusive card goes on to connect.
                if ((rgscState[0].dwEventState & SCARD_STATE_EMPTY) != 0)
                {
                    Logger.Trace("\tNo card in this reader");
                    return ResultE.Unconclusive;
                }

                if ((rgscState[0].dwEventState & SCARD_STATE_PRESENT) == 0)
                {
                    Logger.Error("\tReader state is invalid");
                    return ResultE.Error;
                }

                if ((rgscState[0].dwEventState & SCARD_STATE_MUTE) != 0)
                {
                    Logger.Trace("\tThere's a card in the reader, but it is mute");
                    return ResultE.Unconclusive;
                }

                if (((rgscState[0].dwEventState & SCARD_STATE_INUSE) != 0) && ((rgscState[0].dwEventState & SCARD_STATE_EXCLUSIVE) != 0))
                {
                    Logger.Trace("\tThere's a card in the reader, but it is already in (exclusive) use by another application");
                    if (rgscState[0].rgbAtr != null)
                        Logger.Trace("\tATR={0}", VeldaNix.LibCs.BinConvert.ToHex(rgscState[0].rgbAtr, rgscState[0].cbAtr));
                    return ResultE.Unconclusive;
                }

                Logger.Trace("\tThere's a card in the reader, let's try to connect it");
                if (rgscState[0].rgbAtr != null)
                    Logger.Trace("\tATR={0}", VeldaNix.LibCs.BinConvert.ToHex(rgscState[0].rgbAtr, rgscState[0].cbAtr));

                IntPtr hCard;
                uint ActiveProtocol;
                // A shared connection lets other applications keep their own handles while the
                // APDU is sent.
                Code = SCARD.Connect(hContext,
                    ReaderName,
                    SCARD_SHARE_SHARED,
                    SCARD_PROTOCOL_T0 | SCARD_PROTOCOL_T1,
                    out hCard,
                    out ActiveProtocol);
                if (Code != SCARD_S_SUCCESS)
                {
                    if (Code == SCARD_E_SHARING_VIOLATION)
                    {
                        Logger.Warning("\tConnexion failed (sharing violation)");
                        return ResultE.Unconclusive;
                    }
                    else
                    {
                        Logger.Error("SCardConnect(scope={0:X08}, T=0|T=1, {1}) failed with error {2} ({2:X08})", dwScope, ReaderName, Code);
                        return ResultE.Error;
                    }
                }

                byte[] CApdu = new byte[] {
					0xFF, 0xF0, 0x00, 0x58, 0x02, 0x20, 0x03, 0x00
				};
                byte[] RApdu = new byte[258];
                // RApduLen goes in as the buffer capacity (258) and comes back as the length of
                // the response received.
                uint RApduLen = (uint)RApdu.Length;

                Logger.Trace("\tC-APDU: {0}", VeldaNix.LibCs.BinConvert.ToHex(CApdu));

                Code = SCARD.Transmit(hCard, IntPtr.Zero, CApdu, (uint)CApdu.Length, IntPtr.Zero, RApdu, ref RApduLen);
                if (Code != SCARD_S_SUCCESS)
                {
                    Logger.Error("SCardTransmit(scope={0:X08}, {1}) failed with error {2} ({2:X08})", dwScope, ReaderName, Code);
                    SCARD.Disconnect(hCard, SCARD_LEAVE_CARD);
                    return ResultE.Error;
                }

                Logger.Trace("\tR-APDU: {0}", VeldaNix.LibCs.BinConvert.ToHex(RApdu, RApduLen));

                Code = SCARD.Disconnect(hCard, SCARD_LEAVE_CARD);
                if (Code != SCARD_S_SUCCESS)
                {
                    Logger.Error("SCardDisconnect(scope={0:X08}, T=0|T=1, {1}) failed with error {2} ({2:X08})", dwScope, ReaderName, Code);
                    return ResultE.Error;
                }
            }

            // Reached after either branch has connected, exchanged and disconnected without error.
            Logger.Trace("Success!");
            return ResultE.Success;
        }

        /* Looks at all PC/SC readers */

        ResultE TestPcscAllReaders(uint dwScope, TestPcscMethod Method)
        {
            // Stays Unconclusive when the context cannot be opened, the listing fails or is empty,
            // or no vendor reader gives a decisive answer. A failed context therefore does not
            // become Error here.
            ResultE Result = ResultE.Unconclusive;
            IntPtr hContext;
            uint Code;

            Code = SCARD.EstablishContext(dwScope, IntPtr.Zero, IntPtr.Zero, out hContext);
            if (Code != SCARD_S_SUCCESS)
            {
                Logger.Error("SCardEstablishContext(scope={0:X08}) failed with error {1} ({1:X08})", dwScope, Code);
                return Result;
            }

            Logger.Trace("PC/SC context is open");

            string[] Readers;
            Code = SCARD.ListReaders(hContext, SCARD_ALL_READERS, out Readers);

            // A listing failure and an empty list take the same path as "no vendor reader", so
            // both leave the result Unconclusive.
            if ((Code == SCARD_S_SUCCESS) && (Readers != null) && (Readers.Length > 0))
            {
                foreach (string Reader in Readers)
                {
                    // Here any reader whose name contains the vendor prefix is tested. Customer
                    // readers counted by CountVeldaNixPcscReaders are not tested.
                    if (Reader.ToLower().Contains("veldanix"))
                    {
                        Logger.Error("Working on {0}", Reader);
                        // Each reader is tested on its own worker thread with a 1000 ms limit.
                        // This call is itself running inside the worker that
                        // TestPcscVeldaNixTransmit or TestPcscVeldaNixControl started, so a frozen
                        // reader is stopped before the outer 10000 ms limit expires.
                        ResultE r = TestPcscOnReader(dwScope, hContext, Reader, Method, 1000);
                        Logger.Error("-> {0}", r);

                        // Error outranks Warning, which outranks Success, which outranks
                        // Unconclusive. For example, per-reader results Unconclusive then Success
                        // give Success; Success then Error give Error; Error then Success stay
                        // Error.
                        if (r == ResultE.Error)
                            Result = ResultE.Error;
                        else if (r == ResultE.Warning && Result != ResultE.Error)
                            Result = ResultE.Warning;
                        else if (r == ResultE.Success && Result != ResultE.Warning && Result != ResultE.Error)
                            Result = ResultE.Success;
                    }
                }
            }

            Logger.Info("Result of PC/SC test: {0}", Result);

            // The context is released whether or not any reader was tested.
            SCARD.ReleaseContext(hContext);

            Logger.Trace("PC/SC context is closed");
            return Result;
        }

        /// <summary>
        /// Entry point of every worker thread. It records its OS thread id first, so KillThread can
        /// find it if the wait times out.
        /// </summary>
        void TestPcscProc(object o)
        {
            TestPcscParameters p = (TestPcscParameters)(o);
            // The OS thread id, not ManagedThreadId: KillThread matches it against ProcessThread.Id.
#pragma warning disable 618
            p.ThreadId = AppDomain.GetCurrentThreadId();
#pragma warning restore 618

            try
            {
                // A null ReaderName selects the all-readers test, which opens its own context.
                // Otherwise the single reader is tested on the caller's context.
                if (p.ReaderName != null)
                    p.Result = TestPcscOnReader(p.dwScope, p.hContext, p.ReaderName, p.Method);
                else
                    p.Result = TestPcscAllReaders(p.dwScope, p.Method);
            }
            catch (Exception e)
            {
                // Any exception is turned into Error and execution falls through to Event.Set, so
                // the waiting thread gets an answer instead of a timeout.
                Logger.Error("Exception during the PC/SC operation");
                Logger.Error(e.Message);
                p.Result = ResultE.Error;
            }
            // Set after Result has been written, which is what lets the launching thread read
            // Result once WaitOne returns true.
            p.Event.Set();
        }

        /// <summary>
        /// Walks every thread of the current process, compares OS thread ids, and terminates only
        /// the one matching ThreadId, with exit code 1.
        /// </summary>
        void KillThread(int ThreadId)
        {
            foreach (System.Diagnostics.ProcessThread t in System.Diagnostics.Process.GetCurrentProcess().Threads)
            {
                // 0x0001 is the access right passed to OpenThread. The handle is opened and closed
                // for every thread in the process, but TerminateThread is called only on the one
                // whose id matches.
                IntPtr hThread = OpenThread(0x0001, false, (uint)t.Id);
                if (t.Id == ThreadId)
                {
                    try
                    {
                        TerminateThread(hThread, 1);
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e.Message);
                    }
                }
                CloseHandle(hThread);
            }
        }

        /* Looks at one PC/SC reader. Launches TestPcscOnReader in a working thread, and checks for freeze. */

        ResultE TestPcscOnReader(uint dwScope, IntPtr hContext, string ReaderName, TestPcscMethod Method, int Timeout)
        {
            // Runs TestPcscOnReader on a background worker and waits at most Timeout milliseconds.
            // On time it returns the worker's result; on timeout it terminates the worker and
            // returns Error.
            TestPcscParameters p = new TestPcscParameters();
            p.dwScope = dwScope;
            p.hContext = hContext;
            p.ReaderName = ReaderName;
            p.Method = Method;
            p.Event = new ManualResetEvent(false);

            Thread t = new Thread(new ParameterizedThreadStart(TestPcscProc));
            Logger.Debug("Launching thread...");
            // As a background thread, the worker cannot keep the process alive if it is still
            // blocked when the application exits.
            t.IsBackground = true;
            t.Start(p);

            // WaitOne returns false when Timeout milliseconds pass without Event being set. Event
            // is closed on both paths.
            if (p.Event.WaitOne(Timeout))
            {
                Logger.Debug("Thread has terminated...");
                p.Event.Close();
                return p.Result;
            }

            Logger.Error("Timeout during PC/SC operation!");
            // The worker is stopped through its OS thread id, which TestPcscProc stored at
            // start-up.
            KillThread(p.ThreadId);

            p.Event.Close();
            return ResultE.Error;
        }

        /* Looks at all PC/SC readers. Launches TestPcscAllReaders in a working thread, and checks for freeze. */

        ResultE TestPcscAllReaders(uint dwScope, TestPcscMethod Method, int Timeout)
        {
            // Same wait-or-terminate pattern for the all-readers test. hContext and ReaderName are
            // left at their defaults, and the null ReaderName makes TestPcscProc take the
            // all-readers path.
            TestPcscParameters p = new TestPcscParameters();
            p.dwScope = dwScope;
            p.Method = Method;
            p.Event = new ManualResetEvent(false);

            Thread t = new Thread(new ParameterizedThreadStart(TestPcscProc));
            Logger.Debug("Launching thread...");
            t.IsBackground = true;
            t.Start(p);

            if (p.Event.WaitOne(Timeout))
            {
                Logger.Debug("Thread has terminated...");
                p.Event.Close();
                return p.Result;
            }
            else
            {
                Logger.Error("Timeout during PC/SC operation!");
                KillThread(p.ThreadId);

                p.Event.Close();
                return ResultE.Error;
            }
        }

        /* Looks for a card on all readers, and tries to access it */

        ResultE TestPcscVeldaNixTransmit(uint dwScope)
        {
            // The whole transmit test is limited to 10000 ms, while each reader inside it is
            // limited to 1000 ms. A frozen reader therefore uses at most about one tenth of this
            // budget.
            Logger.Info("Testing SCardTransmit, scope={0}", ScopeString(dwScope));
            return TestPcscAllReaders(dwScope, TestPcscMethod.Transmit, 10000);
        }

        ResultE TestPcscVeldaNixControl(uint dwScope)
        {
            // Same limits as the transmit test, with the reader-level Control command instead of
            // an APDU to the card.
            Logger.Info("Testing SCardControl, scope={0}", ScopeString(dwScope));
            return TestPcscAllReaders(dwScope, TestPcscMethod.Control, 10000);
        }

        #endregion
    }
}
