/*
 * Talks to two kernel drivers through device handles. A long-lived handle to the energy driver
 * carries mode and switch commands, and a short-lived handle to a second device blocks or unblocks
 * touch input. Initialize must run before any energy-driver command, because every one goes
 * through DeviceWrite and the shared m_hDevice; DeInitialize closes that handle. Each
 * energy-driver command is a 12-byte CONTROL_DATA packet sent with the buffered control code.
 * CTL_CODE builds every control code from device type, function, method and access bits.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Diagnostics;

namespace ymc
{
    internal class DeviceControl
    {
        const string LEYMC_NAME = @"\\.\leymc";
        private const string VPC_NAME = @"\\.\EnergyDrv";
        const uint FILE_DEVICE_ENERGYDRV = 0x8310;
        const uint IOCTL_BASE = 0x830;
        /// <summary>
        /// These values are sent as CONTROL_DATA.Data. SendModeToEC uses the same field for any
        /// mode number.
        /// </summary>
        const uint DEVICE_CMD_ENABLE_INPUT = 0x9;
        const uint DEVICE_CMD_DISABLE_INPUT = 0x8;
        const uint DEVICE_CMD_DISABLE_LID2_SWITCH = 0xA;
        const uint DEVICE_CMD_ENABLE_LID2_SWITCH = 0xB;

        const uint METHOD_BUFFERED = 0;
        const uint METHOD_NEITHER = 3;

        /// <summary>
        /// Control codes here use FILE_ANY_ACCESS, so a handle opened with zero desired access is
        /// enough to send them.
        /// </summary>
        const uint FILE_ANY_ACCESS = 0;
        const uint FILE_GENERIC_READ = 0x80000000;
        const uint FILE_GENERIC_WRITE = 0x40000000;
        const uint FILE_SHARE_READ = 1;
        const uint FILE_SHARE_WRITE = 2;
        const uint FILE_CREATE_NEW = 1;
        const uint FILE_CREATE_ALWAYS = 2;
        const uint FILE_OPEN_EXISTING = 3;

        /// <summary>
        /// Shared energy-driver handle. It is null until Initialize runs, and every DeviceWrite
        /// depends on it.
        /// </summary>
        private SafeFileHandle m_hDevice = null;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern SafeFileHandle CreateFile(string lpFileName,
                                                        uint dwDesiredAccess,
                                                        uint dwShareMode,
                                                        IntPtr SecurityAttributes,
                                                        uint dwCreationDisposition,
                                                        uint dwFlagsAndAttributes,
                                                        IntPtr hTemplateFile);

        /// <summary>
        /// This overload marshals a CONTROL_DATA by reference as the input buffer. The overload
        /// below takes raw pointers and is called with no buffers at all.
        /// </summary>
        [DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool DeviceIoControl([In] SafeFileHandle hDevice,
                                                   uint dwIoControlCode,
                                                   [In] ref CONTROL_DATA InBuffer,
                                                   Int32 nInBufferSize,
                                                   IntPtr OutBuffer,
                                                   Int32 nOutBufferSize,
                                                   out UInt32 pBytesReturned,
                                                   IntPtr lpOverlapped);

        [DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool DeviceIoControl([In] SafeFileHandle hDevice,
                                                   uint dwIoControlCode,
                                                   IntPtr InBuffer,
                                                   Int32 nInBufferSize,
                                                   IntPtr OutBuffer,
                                                   Int32 nOutBufferSize,
                                                   out UInt32 pBytesReturned,
                                                   IntPtr lpOverlapped);
        /// <summary>
        /// Worked values: device type 0x8320, functions 0x830 and 0x831, METHOD_NEITHER give
        /// 0x832020C3 to block and 0x832020C7 to unblock.
        /// </summary>
        static uint IOCTL_LEYMC_BLOCK_INPUT = CTL_CODE(0x8320, IOCTL_BASE, METHOD_NEITHER, FILE_ANY_ACCESS);
        static uint IOCTL_LEYMC_UNBLOCK_INPUT = CTL_CODE(0x8320, IOCTL_BASE + 1, METHOD_NEITHER, FILE_ANY_ACCESS);

        enum E_ControlType
        {
            e_Control_YogaMode = 0x0C
        };

        /// <summary>
        /// Packet read by the energy driver. Default sequential layout makes it 12 bytes (a 4-byte
        /// enum and two uints), which is the size DeviceWrite passes.
        /// </summary>
        struct CONTROL_DATA
        {
            public E_ControlType ControlType;
            public uint DataCount;
            public uint Data;
        };

        /// <summary>
        /// Worked value: (0x8310 &lt;&lt; 16) | (0 &lt;&lt; 14) | (0x830 &lt;&lt; 2) | 0 =
        /// 0x831020C0.
        /// </summary>
        static uint IOCTL_ENERGYDRV_CONTROL = CTL_CODE(FILE_DEVICE_ENERGYDRV, IOCTL_BASE, METHOD_BUFFERED, FILE_ANY_ACCESS);

        public bool Initialize()
        {
            // We can't open the device exclusively because the SDLC-Driver is probably already using it
            m_hDevice = CreateFile(VPC_NAME,
                                     0,
                                     FILE_SHARE_READ | FILE_SHARE_WRITE,
                                     IntPtr.Zero,
                                     FILE_CREATE_ALWAYS,
                                     0,
                                     IntPtr.Zero);
            // Returns false on failure but keeps the handle. DeviceWrite checks IsInvalid on every
            // call.
            return !m_hDevice.IsInvalid;
        }

        public void DeInitialize()
        {
            if (m_hDevice != null)
            {
                m_hDevice.Close();
            }
        }

        public void ConfigCFaceInput(bool enable)
        {
            if (enable == true)
                DeviceWrite(DEVICE_CMD_ENABLE_INPUT);
            else
                DeviceWrite(DEVICE_CMD_DISABLE_INPUT);
        }

        /// <summary>
        /// Sends the mode number as the packet's data value, with no retry, and discards the write
        /// result.
        /// </summary>
        public void SendModeToEC(uint Mode)
        {
            DeviceWrite(Mode);
        }

        public void ConfigLid2Switch(bool enable)
        {
            // Makes up to five attempts, 200 ms apart, and stops at the first accepted write.
            // After five failures about one second has been spent sleeping, and the trace line is
            // the only signal because the method returns nothing.
            for (int i = 0; i < 5; ++i)
            {
                if (enable == true)
                {
                    if (true == DeviceWrite(DEVICE_CMD_ENABLE_LID2_SWITCH))
                        return;
                }
                else
                {
                    if (true == DeviceWrite(DEVICE_CMD_DISABLE_LID2_SWITCH))
                        return;
                }
                
                Thread.Sleep(200);
            }
            Trace.WriteLine("ymc: ConfigLid2Switch failed");
        }

        public void BlockTouch(bool blockIt)
        {
            // Opens its own handle on each call instead of using m_hDevice, so it does not depend
            // on Initialize. If the device cannot be opened, the request is silently dropped.
            SafeFileHandle hDevice = CreateFile(LEYMC_NAME,
                                        0,
                                        FILE_SHARE_READ | FILE_SHARE_WRITE,
                                        IntPtr.Zero,
                                        FILE_CREATE_ALWAYS,
                                        0,
                                        IntPtr.Zero);
            if (hDevice.IsInvalid)
            {
                return;
            }

            uint returnByteCount = 0;
            // No input or output buffer is passed; the control code alone selects block or
            // unblock. The call's result is not checked.
            DeviceIoControl(hDevice,
                                   blockIt ? IOCTL_LEYMC_BLOCK_INPUT : IOCTL_LEYMC_UNBLOCK_INPUT,
                                   IntPtr.Zero,
                                   0,
                                   IntPtr.Zero,
                                   0,
                                   out returnByteCount,
                                   IntPtr.Zero);
            hDevice.Close();
        }

        private bool DeviceWrite(uint data)
        {
            // Returns false instead of sending when the shared handle failed to open.
            // ConfigLid2Switch counts that as a failed attempt and retries.
            if (m_hDevice.IsInvalid)
            {
                return false;
            }

            CONTROL_DATA controlData = new CONTROL_DATA();
            uint returnByteCount = 0;
            controlData.ControlType = E_ControlType.e_Control_YogaMode;
            controlData.DataCount = 1;
            controlData.Data = data;
            Trace.WriteLine("ymc DeviceWrite ControlType:" + (int)controlData.ControlType + " DataCount "+ controlData.DataCount +" Data "+ controlData.Data);

            // Returns the success flag of the control call; the driver gives no output data.
            return DeviceIoControl(m_hDevice,
                                   IOCTL_ENERGYDRV_CONTROL,
                                   ref controlData,
                                   Marshal.SizeOf(controlData),
                                   IntPtr.Zero,
                                   0,
                                   out returnByteCount,
                                   IntPtr.Zero);
        }

        /// <summary>
        /// Packs a Windows I/O control code: device type in bits 16-31, access in bits 14-15,
        /// function in bits 2-13 and transfer method in bits 0-1. Example: 0x8320, 0x831, 3, 0
        /// gives 0x83200000 | 0x20C4 | 3 = 0x832020C7.
        /// </summary>
        private static uint CTL_CODE(uint deviceType, uint function, uint method, uint access)
        {
            return (deviceType << 16) | (access << 14) | (function << 2) | method;
        }
    }
}
