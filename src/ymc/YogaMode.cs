/*
 * Windows service that first checks two helper DLLs beside its executable. It then starts
 * ModeControl, runs a HiddenForm message loop on a worker thread, and listens for display power
 * changes. If either trust check fails, m_modeControl stays null and OnStart, OnStop and
 * OnShutdown return at once, leaving the service running with nothing to do. OnStart registers
 * ServiceControlHandler as the control handler through RegisterServiceCtrlHandlerEx and subscribes
 * it to the display-state power setting. ServiceControlHandler sends power events to
 * PowerEventHandler and sends stop or shutdown to Stop. Display-off releases the sensor, and the
 * next display-on triggers one ModeControl resume.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace ymc
{
    public class YogaMode : ServiceBase
    {
        /// <summary>
        /// Win32 service control codes that ServiceControlHandler compares against its control
        /// argument.
        /// </summary>
        public const int SERVICE_CONTROL_STOP = 0x00000001;
        public const int SERVICE_CONTROL_DEVICEEVENT = 0x0000000b;
        public const int SERVICE_CONTROL_SHUTDOWN = 0x00000005;
        public const int SERVICE_CONTROL_POWEREVENT = 0x0000000d;
        public const int SERVICE_CONTROL_SESSIONCHANGE = 0x0000000e;
        public const int SERVICE_START = 0x00002711;

        /// <summary>
        /// Event type a power event carries when a registered power setting changes. It is the only
        /// event PowerEventHandler acts on.
        /// </summary>
        public const int PBT_POWERSETTINGCHANGE = 0x8013;

        /// <summary>
        /// Managed view of a power-setting notification. The native structure ends in a
        /// variable-length byte array that cannot be marshaled directly, so
        /// ConvertUnmanagedPtrtoPwrBroadcastSetting fills Data by hand.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct POWERBROADCAST_SETTING
        {
            public Guid PowerSetting;
            public Int32 DataLength;
            public Byte[] Data;
        }

        /// <summary>
        /// Fixed header only: a 16-byte GUID and a 4-byte length, 20 bytes with Pack 4. It is read
        /// first to learn DataLength before the payload is copied.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct POWERBROADCAST_SETTING_PARTIAL
        {
            public Guid PowerSetting;
            public Int32 DataLength;
        }

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool SetDefaultDllDirectories(int DirectoryFlags);
        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();
        [DllImport("User32", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        public static extern IntPtr RegisterPowerSettingNotification(IntPtr hRecipient, ref Guid PowerSettingGuid, Int32 Flags);
        [DllImport("User32", CallingConvention = CallingConvention.StdCall)]
        private static extern bool UnregisterPowerSettingNotification(IntPtr handle);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern IntPtr RegisterServiceCtrlHandlerEx(string lpServiceName, ServiceControlHandlerEx cbex, IntPtr context);

        /// <summary>
        /// Event types delivered with SERVICE_CONTROL_SESSIONCHANGE and matched in
        /// SessionChangeHandler.
        /// </summary>
        public const int WTS_CONSOLE_CONNECT = 1;
        public const int WTS_CONSOLE_DISCONNECT = 2;
        public const int WTS_REMOTE_CONNECT = 3;
        public const int WTS_REMOTE_DISCONNECT = 4;
        public const int WTS_SESSION_LOGON = 5;
        public const int WTS_SESSION_LOGOFF = 6;
        public const int WTS_SESSION_LOCK = 7;
        public const int WTS_SESSION_UNLOCK = 8;
        public const int WTS_SESSION_REMOTE_CONTROL = 0x9;

        /// <summary>
        /// Null when either DLL trust check in the constructor fails. OnStart, OnStop and
        /// OnShutdown test it before using it.
        /// </summary>
        ModeControl m_modeControl;
        public delegate int ServiceControlHandlerEx(int control, int eventType, IntPtr eventData, IntPtr context);

        /// <summary>
        /// Kept in a field so the delegate stays reachable while native code holds the callback
        /// pointer. If it were collected, the next control callback would call into freed memory.
        /// </summary>
        public ServiceControlHandlerEx _svcCtrlCallback;

        private IContainer components;

        public YogaMode()
        {
            InitializeComponent();
            CanHandleSessionChangeEvent = true;
            CanShutdown = true;
            CanStop = true;

            // Folder of the entry assembly, found by cutting the path at its last backslash; for
            // example C:\svc\ymc.exe gives C:\svc.
            var entryAssembly = System.Reflection.Assembly.GetEntryAssembly().Location;
            var serviceFolder = entryAssembly.Substring(0, entryAssembly.LastIndexOf('\\'));
            m_modeControl = null;

            // Both DLLs must report FileTrusted. The first one that does not is traced, and the
            // constructor returns with m_modeControl still null.
            var dptfVerifyResult = Evritra.CertificateValidation.FileValidator.GetTrustStatus(serviceFolder.ToString() + "\\dptf.dll");
            if (dptfVerifyResult != Evritra.CertificateValidation.FileValidator.TrustStatus.FileTrusted)
            {
                System.Diagnostics.Trace.WriteLine("[Failed]" + "VerifyResult:dptf.dll");
                return;
            }
            var sensorAndLocationVerifyResult = Evritra.CertificateValidation.FileValidator.GetTrustStatus(serviceFolder.ToString() + "\\Windows7.SensorAndLocation.dll");
            if (sensorAndLocationVerifyResult != Evritra.CertificateValidation.FileValidator.TrustStatus.FileTrusted)
            {
                System.Diagnostics.Trace.WriteLine("[Failed]" + "VerifyResult:Windows7.SensorAndLocation.dll");
                return;
            }

            m_modeControl = new ModeControl();
        }

        protected override void OnStart(string[] args)
        {
            if (m_modeControl == null)
            {
                return;
            }
            if (!m_modeControl.Start())
            {
                // Throwing from OnStart makes ServiceBase report the start as failed.
                throw new System.ApplicationException();
            }

            // The form's message loop runs on a pool thread so OnStart can return to the service
            // manager. Application.Exit in OnStop ends that loop.
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                System.Windows.Forms.Application.Run(new HiddenForm(m_modeControl));
            });
            // Registered only after ModeControl has started, so power events reach a running
            // controller.
            InstallRegisterPowerSetting();
        }

        protected override void OnStop()
        {
            if (m_modeControl == null)
            {
                return;
            }
            UninstallRegisterPowerSetting();
            m_modeControl.Stop();
            System.Windows.Forms.Application.Exit();
        }

        protected override void OnShutdown()
        {
            if (m_modeControl == null)
            {
                return;
            }
            // Shutdown stops the controller but, unlike OnStop, does not end the form's message
            // loop.
            m_modeControl.Stop();
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            WTSGetActiveConsoleSessionId();

            switch (changeDescription.Reason)
            {
                case SessionChangeReason.RemoteConnect:
                    break;
                case SessionChangeReason.RemoteDisconnect:
                    break;
                case SessionChangeReason.SessionLogon:
                    break;
                case SessionChangeReason.SessionLogoff:
                    break;
                case SessionChangeReason.SessionLock:
                    break;
                case SessionChangeReason.SessionUnlock:
                    break;
                default:
                    break;
            }
        }
        protected override void OnPause()
        {
        }

        protected override void OnContinue()
        {
        }

        public void InstallRegisterPowerSetting()
        {
            Guid[] GUID_POWER_SETTING_consts = new Guid[1] {
                new Guid("6fe69556-704a-47a0-8f24-c28d936fda47")    // System Display State
            };

            // Registering a handler under ServiceName makes ServiceControlHandler receive the
            // service's control requests from here on.
            _svcCtrlCallback = new ServiceControlHandlerEx(ServiceControlHandler);
            var _svcStatusHandle = RegisterServiceCtrlHandlerEx(this.ServiceName, _svcCtrlCallback, IntPtr.Zero);
            for (int i = 0; i < GUID_POWER_SETTING_consts.Length; ++i)
            {
                // Flag 1 is DEVICE_NOTIFY_SERVICE_HANDLE. The first argument is then a service
                // status handle, and changes arrive as SERVICE_CONTROL_POWEREVENT with
                // PBT_POWERSETTINGCHANGE.
                RegisterPowerSettingNotification(_svcStatusHandle, ref GUID_POWER_SETTING_consts[i], 1);
            }
        }

        public void UninstallRegisterPowerSetting()
        {
        }
        /// <summary>
        /// Reads the 20-byte header, copies the header plus DataLength bytes, then slices off the
        /// payload. Example: DataLength 4 copies 24 bytes and Data holds bytes 20 to 23; DataLength
        /// 0 gives an empty Data.
        /// </summary>
        static POWERBROADCAST_SETTING ConvertUnmanagedPtrtoPwrBroadcastSetting(IntPtr unmanagedPtr)
        {
            POWERBROADCAST_SETTING powerSetting = new POWERBROADCAST_SETTING();

            POWERBROADCAST_SETTING_PARTIAL powerSettingPart = (POWERBROADCAST_SETTING_PARTIAL)Marshal.PtrToStructure(unmanagedPtr, typeof(POWERBROADCAST_SETTING_PARTIAL));
            powerSetting.DataLength = powerSettingPart.DataLength;
            powerSetting.PowerSetting = powerSettingPart.PowerSetting;
            byte[] rawData = new byte[(powerSettingPart.DataLength) + Marshal.SizeOf(powerSettingPart)];

            Marshal.Copy(unmanagedPtr, rawData, 0, powerSettingPart.DataLength + Marshal.SizeOf(powerSettingPart));
            byte[] data = new byte[powerSettingPart.DataLength];

            Array.Copy(rawData, Marshal.SizeOf(powerSettingPart), data, 0, powerSettingPart.DataLength);
            powerSetting.Data = data;

            return powerSetting;
        }

        private void SessionChangeHandler(int eventType, IntPtr eventData)
        {
            switch (eventType)
            {
                case WTS_CONSOLE_CONNECT:
                    break;
                case WTS_CONSOLE_DISCONNECT:
                    break;
                case WTS_REMOTE_CONNECT:
                    break;
                case WTS_REMOTE_DISCONNECT:
                    break;
                case WTS_SESSION_LOGON:
                    break;
                case WTS_SESSION_LOGOFF:
                    break;
                case WTS_SESSION_LOCK:
                    break;
                case WTS_SESSION_UNLOCK:
                    break;
                case WTS_SESSION_REMOTE_CONTROL:
                    break;
            }
        }

        /// <summary>
        /// Only setting-change events are decoded. The GUID picks which setting changed and Data[0]
        /// gives its new value; each branch traces the values it recognizes.
        /// </summary>
        private void PowerEventHandler(int eventType, IntPtr eventData)
        {
            switch (eventType)
            {
                case PBT_POWERSETTINGCHANGE:
                    {
                        POWERBROADCAST_SETTING ps = ConvertUnmanagedPtrtoPwrBroadcastSetting(eventData);
                        if (ps.PowerSetting.Equals(new Guid("02731015-4510-4526-99e6-e5a17ebd1aea")))
                        {
                            if (ps.Data[0] == 0)
                            {
                                System.Diagnostics.Trace.WriteLine("Ymc:Monitor off");
                            }
                            else if (ps.Data[0] == 1)
                            {
                                System.Diagnostics.Trace.WriteLine("Ymc:Monitor on");
                            }
                        }
                        else if (ps.PowerSetting.Equals(new Guid("5d3e9a59-e9D5-4b00-a6bd-ff34ff516548")))
                        {
                            if (ps.Data[0] == 0)
                            {
                                System.Diagnostics.Trace.WriteLine("Ymc:AC Power");
                            }
                            else if (ps.Data[0] == 1)
                            {
                                System.Diagnostics.Trace.WriteLine("Ymc:DC Power");
                            }
                            else if (ps.Data[0] == 2)
                            {
                                System.Diagnostics.Trace.WriteLine("Ymc:PoHot Power");
                            }
                        }
                        else if (ps.PowerSetting.Equals(new Guid("6fe69556-704a-47a0-8f24-c28d936fda47")))
                        {
                            // Display-state setting, the one InstallRegisterPowerSetting
                            // subscribes to: 0 is off, 1 is on, 2 is dimmed.
                            if (ps.Data[0] == 0)
                            {
                                System.Diagnostics.Trace.WriteLine("Ymc:Display off");
                                // Clearing the flag on display-off lets the next display-on call
                                // OnResume again.
                                m_modeControl.SetResumeStatus(false);

                                if (m_modeControl != null)
                                {
                                    m_modeControl.ReleaseSensor();
                                }
                            }
                            else if (ps.Data[0] == 1)
                            {
                                System.Diagnostics.Trace.WriteLine("Ymc:Display on");
                                if (m_modeControl != null)
                                {
                                    // Example: display-off sets the flag to false. The next
                                    // display-on finds it false, calls OnResume and sets it to
                                    // true. A repeated display-on with no display-off in between
                                    // skips OnResume.
                                    bool IsExitIdle = false;
                                    m_modeControl.GetResumeStatus(ref IsExitIdle);
                                    if (!IsExitIdle)
                                        m_modeControl.OnResume();
                                    m_modeControl.SetResumeStatus(true);
                                }
                            }
                            else if (ps.Data[0] == 2)
                            {
                                System.Diagnostics.Trace.WriteLine("Ymc:Display dimmed");
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns 0 (NO_ERROR) for every control. Stop and shutdown go through ServiceBase.Stop,
        /// which runs OnStop.
        /// </summary>
        int ServiceControlHandler(int control, int eventType, IntPtr eventData, IntPtr context)
        {
            // 13 是 SERVICE_CONTROL_POWEREVENT
            if (control == SERVICE_CONTROL_POWEREVENT)
            {
                PowerEventHandler(eventType, eventData);
            }
            else if (control == SERVICE_CONTROL_SESSIONCHANGE)
            {
                SessionChangeHandler(eventType, eventData);
            }
            else if (control == SERVICE_CONTROL_STOP || control == SERVICE_CONTROL_SHUTDOWN)
            {
                Stop();
            }
            return 0;
        }
        /// <summary>
        /// Releases the component container only on explicit disposal, then lets ServiceBase clean
        /// up.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// ServiceName must match the installed service, because RegisterServiceCtrlHandlerEx looks
        /// the service up by this name.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "EvritraYogaMode";
        }
    }
}
