/*
 * Follows one custom hinge sensor through the Windows7.Sensors wrapper and turns its data reports
 * into AngleS2B, AngleScreen and AccelX, raising AngleChanged after each usable report. The sensor
 * is found either by Initialize enumerating sensors of the custom type or by the static
 * SensorEnter event. Either path hooks OnDataUpdated and applies the report interval, which a
 * two-minute timer keeps re-applying. A report whose read throws starts a 30-second one-shot
 * timer, and a good report stops it. If the timer fires, the sensor reference is dropped and, once
 * per re-arm, dptf.dll is asked to reset the device. Every path requires FileValidator to trust
 * dptf.dll first.
 */
namespace ymc
{
    using System;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using Windows7.Sensors;
    using System.Timers;
    using System.Diagnostics;
    using Evritra.CertificateValidation;  
    /// <summary>
    /// Tracks one hinge sensor. It attaches the sensor, reads the two angles and AccelX from each
    /// report, and raises AngleChanged. After failed reads it resets the device through dptf.dll,
    /// but only once the library's signature checks out.
    /// </summary>
    internal class AngleSensor
    {
        /// Constants
        //
        private static readonly Guid SENSOR_TYPE_CUSTOM =
            new Guid(0xe83af229, 0x8640, 0x4d18, 0xa2, 0x13, 0xe2, 0x26, 0x75, 0xeb, 0xb2, 0xc3);

        private static readonly PropertyKey SENSOR_DATA_TYPE_CUSTOM_VALUE1 =
            PropertyKey.Create(new Guid(0xb14c764f, 0x7cf, 0x41e8, 0x9d, 0x82, 0xeb, 0xe3, 0xd0, 0x77, 0x6a, 0x6f), 7);

        private static readonly PropertyKey SENSOR_DATA_TYPE_CUSTOM_VALUE2 =
            PropertyKey.Create(new Guid(0xb14c764f, 0x7cf, 0x41e8, 0x9d, 0x82, 0xeb, 0xe3, 0xd0, 0x77, 0x6a, 0x6f), 8);

        private static readonly PropertyKey SENSOR_DATA_TYPE_CUSTOM_VALUE3 =
            PropertyKey.Create(new Guid(0xb14c764f, 0x7cf, 0x41e8, 0x9d, 0x82, 0xeb, 0xe3, 0xd0, 0x77, 0x6a, 0x6f), 9);

        //
        // Constants used to access Custom sensor data
        //

        //
        // Angle between the top of the base and the screen with the keyboard and touchpad facing up.
        //
        private static readonly PropertyKey SENSOR_DATA_TYPE_CUSTOM_VALUE5 =
        PropertyKey.Create(new Guid(0xb14c764f, 0x7cf, 0x41e8, 0x9d, 0x82, 0xeb, 0xe3, 0xd0, 0x77, 0x6a, 0x6f), 11);

        //
        // Angle between the top of the base and the screen with the keyboard and touchpad facing down.
        //
        private static readonly PropertyKey SENSOR_DATA_TYPE_CUSTOM_VALUE6 =
        PropertyKey.Create(new Guid(0xb14c764f, 0x7cf, 0x41e8, 0x9d, 0x82, 0xeb, 0xe3, 0xd0, 0x77, 0x6a, 0x6f), 12);

        /// <summary>
        /// Milliseconds between reports requested from the sensor, applied on every attach and on
        /// each wake-timer tick.
        /// </summary>
        private const int REPORT_INTERVAL = 80;
        private const string ANGLE_SENSOR_MODEL_OLD = "Evritra Yoga";
        private const string ANGLE_SENSOR_MODEL     = "Transition Angle";

        /// <summary>
        /// Gets the angle between the base's and display's top edges when viewing the screen normally with
        /// the keyboard and touch pad facing up.
        /// </summary>
        /// 
        public int AngleS2B { get; private set; }

        /// <summary>
        /// Gets the angle between the base's and display's top edges when viewing the screen flipped over
        /// with the keyboard and touch pad facing down.
        /// </summary>
        /// 
        public int AngleScreen { get; private set; }
        /// <summary>
        /// A whole-number value stored as a float, because the reading passes through
        /// Convert.ToInt32 first.
        /// </summary>
        public float AccelX { get; private set; }

        /// <summary>
        /// Raised on whichever thread delivered the report; nothing here marshals it to a UI
        /// thread.
        /// </summary>
        public event EventHandler AngleChanged;

        // Instance data
        private Sensor m_sensor;
        /// <summary>
        /// One-shot, 30 s. It is started after a failed read, stopped by a good report, a new
        /// sensor or OnResume, and when it fires it triggers the reset path.
        /// </summary>
        private System.Timers.Timer m_timerDataError;
        private System.Timers.Timer m_timerWakeSensor;

        /// <summary>
        /// Lets TimerElapsed reset the device once. It is cleared there and set again only by the
        /// constructor and by Initialize when it finds the sensor.
        /// </summary>
        private bool m_allowReset;
        /// <summary>
        /// Every sensor of the custom type from the last enumeration, kept so Deinitialize can
        /// dispose all of them, not only the one in use.
        /// </summary>
        private Sensor[] sensorCollection;
        /// <summary>
        /// Subscribes to the static SensorEnter event, so this instance stays reachable while
        /// subscribed. Both timers are created stopped.
        /// </summary>
        public AngleSensor()
        {
            SensorManager.SensorEnter += OnSensorEnter;
            m_allowReset = true;

            m_timerDataError = new System.Timers.Timer(30000);
            m_timerDataError.AutoReset = false;
            m_timerDataError.Elapsed += TimerElapsed;

            m_timerWakeSensor = new System.Timers.Timer(120000);
            m_timerWakeSensor.AutoReset = true;
            m_timerWakeSensor.Elapsed += TimerWakeSensorElapsed;
        }

        private void TimerWakeSensorElapsed(object sender, ElapsedEventArgs e)
        {            
            SetReportInterval();
        }
        /// <summary>
        /// Runs on a thread-pool thread. The gate is cleared first so a second expiry cannot reset
        /// again. m_sensor is dropped, so GetCurrentAngle and SetReportInterval do nothing until a
        /// sensor attaches again.
        /// </summary>
        private void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            if (!m_allowReset)
            {
                return;
            }

            m_allowReset = false;
            m_timerDataError.Stop();
            m_sensor = null;
            // Cuts the entry executable's path at its last backslash: a path ending in
            // \App\ymc.exe gives ...\App, so the file checked is ...\App\dptf.dll.
            string path = System.Reflection.Assembly.GetEntryAssembly().Location;
            string filePath = path.Substring(0, path.LastIndexOf('\\'));

            if (FileValidator.GetTrustStatus(filePath + "\\" + "dptf.dll") == FileValidator.TrustStatus.FileTrusted)
            {
                System.Diagnostics.Trace.WriteLine("[Pass]VerifyResult:dptf.dll");
                ResetSensorDevice();
            }
        }

        /// <summary>
        /// Resolved by name through the standard DLL search. The trust check is made on the copy in
        /// the executable's directory, the first place that search looks.
        /// </summary>
        [DllImport("dptf.dll", EntryPoint = "ResetSensorDevice")]
        private static extern void ResetSensorDevice();

        /// <summary>
        /// Deinitialize any modules that need to be shutdown prior to application quit.
        /// </summary>
        public void Deinitialize()
        {
            System.Diagnostics.Trace.WriteLine("DeInitialize");
            try
            {
                // Disposes every enumerated sensor, including the one in use. m_sensor still
                // refers to it afterwards; OnResume clears it.
                if (sensorCollection != null && sensorCollection.Length > 0)
                {
                    foreach (var sensor in sensorCollection)
                    {
                        if (sensor != null)
                        {
                            sensor.DisableEventSink();
                            sensor.Dispose();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Takes the first non-null sensor whose model starts with the old model name, hooks its
        /// reports and re-arms the reset gate; later matches are ignored. Exceptions are swallowed,
        /// so a failure shows only as m_sensor staying null.
        /// </summary>
        public void Initialize()
        {
            System.Diagnostics.Trace.WriteLine("Initialize");
            try
            {
                sensorCollection = SensorManager.GetSensorsByType(SENSOR_TYPE_CUSTOM);                           
                foreach (var sensor in sensorCollection)
                {
                    if (sensor == null)
                    {
                        System.Diagnostics.Trace.WriteLine("ymc sensor is null and we continue.");
                        continue;
                    }
                    if (sensor.SensorModel.StartsWith(ANGLE_SENSOR_MODEL_OLD))
                    {
                        System.Diagnostics.Trace.WriteLine(sensor.FriendlyName);
                        m_allowReset = true;
                        m_timerWakeSensor.Start();
                        m_sensor = sensor;
                        m_sensor.DataUpdated += OnDataUpdated;
                        SetReportInterval();
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Drops the current sensor, its handler and any pending reset, releases the last
        /// enumeration, then enumerates again.
        /// </summary>
        public void OnResume()
        {
            // Stopped first so a pending reset cannot fire while the sensor is being replaced.
            m_timerDataError.Stop();
            Sensor sensor = m_sensor;
            if (sensor != null)
            {
                // Unhooked before disposal so the old sensor stops calling into this object.
                sensor.DataUpdated -= OnDataUpdated;
            }
            Deinitialize();
            m_sensor = null;
            Initialize();
        }

        public void GetCurrentAngle()
        {
            System.Diagnostics.Trace.WriteLine("[ymc]:GetCurrentAngle");
            // Read once: the reset timer may drop m_sensor on a pool thread meanwhile.
            Sensor sensor = m_sensor;
            if (sensor == null)
            {
                System.Diagnostics.Trace.WriteLine("[ymc]:mxl-3- ohohohoho hahahahah");
                return;
            }
            // Pulls a report synchronously and runs it through the same checks as a pushed update.
            GetDataUpdated(sensor, sensor.GetDataReport());
        }

        // SensorEnter event handler
        // ------------------------------------------
        private void OnSensorEnter(Sensor sensor, SensorState state)
        {
            try
            {
                // A sensor of another type or model is disposed at once and never stored.
                if (SENSOR_TYPE_CUSTOM != sensor.TypeID || !sensor.SensorModel.StartsWith(ANGLE_SENSOR_MODEL_OLD))
                {
                    sensor.DisableEventSink();
                    sensor.Dispose();
                    return;
                }

                // A new sensor cancels any pending reset but, unlike Initialize, does not set
                // m_allowReset again.
                m_timerDataError.Stop();
                m_timerWakeSensor.Start();
                m_sensor = sensor;
                m_sensor.DataUpdated += OnDataUpdated;
                SetReportInterval();
            }
            catch (Exception)
            {
            }
        }

        // Private methods
        // ------------------------------------------
        private void SetReportInterval()
        {
            try
            {
                // m_sensor is null after a reset or a failed attach, and the wake timer then ticks
                // without effect. Errors from the device are swallowed.
                if (m_sensor != null)
                {
                    m_sensor.ReportInterval = REPORT_INTERVAL;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same steps as OnDataUpdated, with extra tracing. The dptf.dll check, including a native
        /// signature verification, runs on every report before any field is read. A failed check
        /// drops the report without touching the error timer.
        /// </summary>
        private void GetDataUpdated(Sensor sensor, SensorDataReport newData)
        {
            string path = System.Reflection.Assembly.GetEntryAssembly().Location;
            string filePath = path.Substring(0, path.LastIndexOf('\\'));
            if (FileValidator.GetTrustStatus(filePath + "\\" + "dptf.dll") != FileValidator.TrustStatus.FileTrusted)
            {
                System.Diagnostics.Trace.WriteLine("[Failed]VerifyResult:dptf.dll");
                return;
            }
            bool bExc = true;
            try
            {
                // The properties are assigned before the zero test, so an all-zero report still
                // overwrites them even though no event is raised.
                AngleS2B = GetDataAngleScreenToBase(newData);
                AngleScreen = GetDataAngleScreen(newData);
                AccelX = GetDataAccelX(newData);

                // data error
                if (AngleS2B == 0 && AngleScreen == 0 && AccelX == 0)
                {
                    System.Diagnostics.Trace.WriteLine("ymc s2b=0.");
                    // Returns from the method and skips the bExc check below, so an all-zero
                    // report neither starts nor stops the error timer.
                    return;
                }

                // Reached only when all three reads succeed and at least one value is non-zero.
                // For example, 180, 0, 0 counts as good and stops the timer.
                bExc = false;
                m_timerDataError.Stop();
                if (AngleChanged != null)
                {
                    AngleChanged(this, EventArgs.Empty);
                }
                else
                {
                    System.Diagnostics.Trace.WriteLine("ymc AngleChanged=null");
                }
            }
            catch (Exception)
            {
            }
            // True only when a read or conversion threw. An exception from an AngleChanged handler
            // is swallowed with bExc already false, so it does not start the timer.
            if (bExc)
            {
                System.Diagnostics.Trace.WriteLine("ymc ===data error ,on resume reset.");
                m_timerDataError.Start();
            }
        }
        /// <summary>
        /// Handler for pushed reports; it performs the same checks as GetDataUpdated but traces
        /// only on failure.
        /// </summary>
        private void OnDataUpdated(Sensor sensor, SensorDataReport newData)
        {
            string path = System.Reflection.Assembly.GetEntryAssembly().Location;
            string filePath = path.Substring(0, path.LastIndexOf('\\'));
            if (FileValidator.GetTrustStatus(filePath + "\\" + "dptf.dll") != FileValidator.TrustStatus.FileTrusted)
            {
                System.Diagnostics.Trace.WriteLine("[Failed]VerifyResult:dptf.dll");
                return;
            }
            bool bExc = true;
            try
            {
                AngleS2B = GetDataAngleScreenToBase(newData);
                AngleScreen = GetDataAngleScreen(newData);
                AccelX = GetDataAccelX(newData);

                // data error
                if (AngleS2B == 0 && AngleScreen == 0 && AccelX == 0)
                {
                    return;
                }

                bExc = false;
                m_timerDataError.Stop();
                if (AngleChanged != null)
                {
                    AngleChanged(this, EventArgs.Empty);
                }
            }
            catch (Exception)
            {
            }
            if (bExc)
            {
                System.Diagnostics.Trace.WriteLine("ymc ===data error ,reset dataerror");
                m_timerDataError.Start();
            }
        }
        private int GetDataAngleScreenToBase(SensorDataReport newData)
        {
            // Reads the key with property index 12, while AngleScreen below reads index 11.
            return Convert.ToInt32(newData.GetDataField(SENSOR_DATA_TYPE_CUSTOM_VALUE6));
        }

        private int GetDataAngleScreen(SensorDataReport newData)
        {
            return Convert.ToInt32(newData.GetDataField(SENSOR_DATA_TYPE_CUSTOM_VALUE5));
        }

        // Get the Acceleration data as measured by the lid's accelerometer in the X, Y, and Z axis
        private float GetDataAccelX(SensorDataReport newData)
        {
            // Convert.ToInt32 rounds to the nearest whole number, halves to even, before widening
            // to float: 3.7 becomes 4 and 2.5 becomes 2.
            return Convert.ToInt32(newData.GetDataField(SENSOR_DATA_TYPE_CUSTOM_VALUE1));
        }

        private float GetDataAccelY(SensorDataReport newData)
        {
            return Convert.ToInt32(newData.GetDataField(SENSOR_DATA_TYPE_CUSTOM_VALUE2));
        }

        private float GetDataAccelZ(SensorDataReport newData)
        {
            return Convert.ToInt32(newData.GetDataField(SENSOR_DATA_TYPE_CUSTOM_VALUE3));
        }
    }
}
