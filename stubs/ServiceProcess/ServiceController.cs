// Stand-in for Windows' service manager, for machines without one (see the README). A service is
// the registry key HKLM\SYSTEM\CurrentControlSet\Services\<name>, as Windows keeps it: Start (the
// start type) and DisplayName, plus a value of this stand-in's own, Status, for what the service
// manager would know of a running service.
using System;

using Microsoft.Win32;

namespace System.ServiceProcess
{
    public enum ServiceStartMode
    {
        Automatic = 2,
        Manual = 3,
        Disabled = 4
    }

    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        Running = 4
    }

    public class ServiceController : IDisposable
    {
        readonly string name;

        public ServiceController(string name)
        {
            this.name = name;
        }

        RegistryKey Open(bool writable)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + name, writable);
            if (key == null)
                throw new InvalidOperationException(string.Format("Service {0} was not found on computer '.'.", name));
            return key;
        }

        int Read(string value, int defaultValue)
        {
            using (RegistryKey key = Open(false))
                return (key.GetValue(value) is int) ? (int)key.GetValue(value) : defaultValue;
        }

        public ServiceControllerStatus Status
        {
            get { return (ServiceControllerStatus)Read("Status", (int)ServiceControllerStatus.Stopped); }
        }

        public ServiceStartMode StartType
        {
            get { return (ServiceStartMode)Read("Start", (int)ServiceStartMode.Manual); }
        }

        public string DisplayName
        {
            get
            {
                using (RegistryKey key = Open(false))
                    return (key.GetValue("DisplayName") as string) ?? name;
            }
        }

        /// <summary>
        /// A disabled service cannot be started, as with Windows' service manager.
        /// </summary>
        public void Start()
        {
            if (StartType == ServiceStartMode.Disabled)
                throw new InvalidOperationException(string.Format("Cannot start service {0} on computer '.'.", name));
            SetStatus(ServiceControllerStatus.Running);
        }

        public void Stop()
        {
            SetStatus(ServiceControllerStatus.Stopped);
        }

        void SetStatus(ServiceControllerStatus status)
        {
            using (RegistryKey key = Open(true))
                key.SetValue("Status", (int)status, RegistryValueKind.DWord);
        }

        public void Dispose()
        {
        }
    }
}
