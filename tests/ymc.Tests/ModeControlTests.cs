namespace ymc.Tests
{
    using System;
    using System.IO;
    using Windows7.Sensors;
    using Xunit;

    /// <summary>
    /// Runs ModeControl against the stand-ins: the drivers are files in a folder of the test's
    /// own, and sensors are connected by hand. Under the test runner GetEntryAssembly is null,
    /// which AngleSensor reads before it handles a report, so sensors are connected only after
    /// Start and deliver no report.
    /// </summary>
    public class ModeControlTests : IDisposable
    {
        private static readonly Guid SENSOR_TYPE_CUSTOM =
            new Guid(0xe83af229, 0x8640, 0x4d18, 0xa2, 0x13, 0xe2, 0x26, 0x75, 0xeb, 0xb2, 0xc3);

        private readonly string m_devices;
        private readonly string m_energyDrv;
        private readonly string m_leymc;

        public ModeControlTests()
        {
            m_devices = Path.Combine(Path.GetTempPath(), "ymc-devices-" + Guid.NewGuid());
            m_energyDrv = Path.Combine(m_devices, "EnergyDrv");
            m_leymc = Path.Combine(m_devices, "leymc");
            Directory.CreateDirectory(m_devices);
            Environment.SetEnvironmentVariable("YMC_DEVICES", m_devices);
        }

        public void Dispose()
        {
            Directory.Delete(m_devices, true);
        }

        [Fact]
        public void ModeFollowsHingeAngleBoundsAndAccelSign()
        {
            Assert.Equal(ModeControl.MODE_LAPTOP, ModeControl.GetMode(189, -1));
            Assert.Equal(ModeControl.MODE_STAND, ModeControl.GetMode(190, 0));
            Assert.Equal(ModeControl.MODE_TENT, ModeControl.GetMode(340, -1));
            Assert.Equal(ModeControl.MODE_TABLET, ModeControl.GetMode(341, 1));
        }

        [Fact]
        public void StartAttachesHotPluggedAngleSensorAndStopLeavesLaptopMode()
        {
            File.WriteAllText(m_energyDrv, "");
            File.WriteAllText(m_leymc, "");
            var modeControl = new ModeControl();
            Assert.True(modeControl.Start());

            var angleSensor = new Sensor(SENSOR_TYPE_CUSTOM, "Evritra Yoga Transition Angle", "hinge");
            var otherSensor = new Sensor(SENSOR_TYPE_CUSTOM, "Other Custom", "other");
            SensorManager.Connect(angleSensor);
            SensorManager.Connect(otherSensor);
            Assert.Equal(80, angleSensor.ReportInterval);
            Assert.Throws<ObjectDisposedException>(() => otherSensor.GetDataReport());

            modeControl.Stop();
            // CONTROL_DATA: type 0x0C, count 1, then laptop mode, input on and lid2 on.
            Assert.Equal(new[]
            {
                "831020C0 0C0000000100000001000000",
                "831020C0 0C0000000100000009000000",
                "831020C0 0C000000010000000B000000"
            }, File.ReadAllLines(m_energyDrv));
            Assert.Equal(new[] { "832020C7" }, File.ReadAllLines(m_leymc));
        }

        [Fact]
        public void StartFailsWithoutEnergyDrv()
        {
            File.WriteAllText(m_leymc, "");
            Assert.False(new ModeControl().Start());
        }
    }
}
