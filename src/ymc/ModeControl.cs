namespace ymc
{
    using System;
    using System.Diagnostics;

    /// <summary>
    /// Joins the hinge sensor to the drivers. Each angle report is turned into a mode, and a mode
    /// that differs from the last one sent goes to the EC together with the matching keyboard,
    /// touch and lid settings.
    /// </summary>
    internal class ModeControl
    {
        // Sent to the EC through SendModeToEC; none collides with the input and lid commands
        // 8 to 0xB. MODE_NONE is only the starting value, before any mode was sent.
        internal const uint MODE_NONE = 0;
        internal const uint MODE_LAPTOP = 1;
        internal const uint MODE_TABLET = 2;
        internal const uint MODE_STAND = 3;
        internal const uint MODE_TENT = 4;

        private DeviceControl m_deviceControl = new DeviceControl();
        private AngleSensor m_angleSensor = new AngleSensor();
        private uint m_lastMode = MODE_NONE;
        private bool m_resumeStatus = false;

        /// <summary>
        /// False when the EnergyDrv device cannot be opened; the sensor is then left alone.
        /// </summary>
        public bool Start()
        {
            if (!m_deviceControl.Initialize())
            {
                Trace.WriteLine("ymc: DeviceControl Initialize failed");
                return false;
            }
            m_angleSensor.AngleChanged += OnAngleChanged;
            m_angleSensor.Initialize();
            // Sets the mode from the current hinge position without waiting for it to move.
            m_angleSensor.GetCurrentAngle();
            return true;
        }

        /// <summary>
        /// Leaves the machine usable as a laptop, whatever mode was sent before.
        /// </summary>
        public void Stop()
        {
            m_angleSensor.AngleChanged -= OnAngleChanged;
            m_angleSensor.Deinitialize();
            ApplyMode(MODE_LAPTOP);
            m_deviceControl.DeInitialize();
        }

        public void SetResumeStatus(bool resumed)
        {
            m_resumeStatus = resumed;
        }

        public void GetResumeStatus(ref bool resumed)
        {
            resumed = m_resumeStatus;
        }

        /// <summary>
        /// Display off.
        /// </summary>
        public void ReleaseSensor()
        {
            m_angleSensor.Deinitialize();
        }

        /// <summary>
        /// Display on: attaches the sensor again and reads the hinge position at once.
        /// </summary>
        public void OnResume()
        {
            m_angleSensor.OnResume();
            m_angleSensor.GetCurrentAngle();
        }

        /// <summary>
        /// AngleS2B runs from 0 (closed) to 360 (folded flat back). Between laptop and tablet the
        /// sign of AccelX tells stand (0 or more) from tent (below 0).
        /// </summary>
        internal static uint GetMode(int angleS2B, float accelX)
        {
            if (angleS2B < 190)
            {
                return MODE_LAPTOP;
            }
            if (angleS2B > 340)
            {
                return MODE_TABLET;
            }
            return accelX >= 0 ? MODE_STAND : MODE_TENT;
        }

        private void OnAngleChanged(object sender, EventArgs e)
        {
            uint mode = GetMode(m_angleSensor.AngleS2B, m_angleSensor.AccelX);
            if (mode != m_lastMode)
            {
                ApplyMode(mode);
            }
        }

        private void ApplyMode(uint mode)
        {
            Trace.WriteLine("ymc mode:" + mode);
            m_lastMode = mode;
            m_deviceControl.SendModeToEC(mode);
            m_deviceControl.ConfigCFaceInput(mode == MODE_LAPTOP);
            m_deviceControl.BlockTouch(mode != MODE_LAPTOP);
            m_deviceControl.ConfigLid2Switch(mode != MODE_TABLET);
        }
    }
}
