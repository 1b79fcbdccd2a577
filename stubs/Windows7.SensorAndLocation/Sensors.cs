// Stand-in for the Windows sensor API wrapper (Windows7.SensorAndLocation.dll), which these
// machines lack. It holds only what AngleSensor calls, plus SensorManager.Connect and
// Sensor.Deliver, with which a run plays the hardware: no sensor or value is built in.
namespace Windows7.Sensors
{
    using System;
    using System.Collections.Generic;

    public delegate void SensorEnterEventHandler(Sensor sensor, SensorState state);

    public delegate void DataReportChangedEventHandler(Sensor sensor, SensorDataReport newData);

    public enum SensorState
    {
        Ready
    }

    /// <summary>
    /// Identifies one data field of a report; two keys are equal when both parts are.
    /// </summary>
    public struct PropertyKey
    {
        private readonly Guid m_formatId;
        private readonly int m_propertyId;

        private PropertyKey(Guid formatId, int propertyId)
        {
            m_formatId = formatId;
            m_propertyId = propertyId;
        }

        public static PropertyKey Create(Guid formatId, int propertyId)
        {
            return new PropertyKey(formatId, propertyId);
        }
    }

    public class SensorDataReport
    {
        private readonly Dictionary<PropertyKey, object> m_fields;

        internal SensorDataReport(IDictionary<PropertyKey, object> fields)
        {
            m_fields = new Dictionary<PropertyKey, object>(fields);
        }

        /// <summary>
        /// Null for a field the report lacks.
        /// </summary>
        public object GetDataField(PropertyKey key)
        {
            object value;
            return m_fields.TryGetValue(key, out value) ? value : null;
        }
    }

    public class Sensor : IDisposable
    {
        private SensorDataReport m_latestReport;
        private bool m_eventSinkEnabled = true;
        private bool m_disposed;

        public Sensor(Guid typeId, string sensorModel, string friendlyName)
        {
            TypeID = typeId;
            SensorModel = sensorModel;
            FriendlyName = friendlyName;
        }

        public Guid TypeID { get; private set; }
        public string SensorModel { get; private set; }
        public string FriendlyName { get; private set; }
        public int ReportInterval { get; set; }

        public event DataReportChangedEventHandler DataUpdated;

        /// <summary>
        /// The latest report that the sensor delivered, or null before the first one.
        /// </summary>
        public SensorDataReport GetDataReport()
        {
            ThrowIfDisposed();
            return m_latestReport;
        }

        /// <summary>
        /// Plays the hardware: keeps a report with these field values as the latest and raises
        /// DataUpdated with it, unless the event sink is disabled.
        /// </summary>
        public void Deliver(IDictionary<PropertyKey, object> fields)
        {
            ThrowIfDisposed();
            m_latestReport = new SensorDataReport(fields);
            var handler = DataUpdated;
            if (m_eventSinkEnabled && handler != null)
            {
                handler(this, m_latestReport);
            }
        }

        public void DisableEventSink()
        {
            m_eventSinkEnabled = false;
        }

        public void Dispose()
        {
            m_disposed = true;
        }

        private void ThrowIfDisposed()
        {
            if (m_disposed)
            {
                throw new ObjectDisposedException(FriendlyName);
            }
        }
    }

    public static class SensorManager
    {
        private static readonly List<Sensor> s_sensors = new List<Sensor>();

        public static event SensorEnterEventHandler SensorEnter;

        public static Sensor[] GetSensorsByType(Guid typeId)
        {
            lock (s_sensors)
            {
                return s_sensors.FindAll(sensor => sensor.TypeID == typeId).ToArray();
            }
        }

        /// <summary>
        /// Plays the hardware: the sensor is listed from now on and announced through SensorEnter.
        /// </summary>
        public static void Connect(Sensor sensor)
        {
            lock (s_sensors)
            {
                s_sensors.Add(sensor);
            }
            var handler = SensorEnter;
            if (handler != null)
            {
                handler(sensor, SensorState.Ready);
            }
        }
    }
}
