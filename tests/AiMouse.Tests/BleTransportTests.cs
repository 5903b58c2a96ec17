using System;
using System.Collections.Generic;
using System.Linq;
using AiMouseKeyTest;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using Xunit;

namespace AiMouse.Tests
{
    public class BleTransportTests
    {
        /// <summary>
        /// StaticLog is static, so every call replaces the sink. Passing no list clears it, so
        /// lines stop reaching a list left over from an earlier test.
        /// </summary>
        static BleTransport Open(string target, List<string> log = null)
        {
            // The sink locks the list because lines may arrive on other threads while Open runs.
            BleTransport.StaticLog = log == null ? (Action<string>)null : s => { lock (log) log.Add(s); };
            return BleTransport.Open(target, 5000);
        }

        [Fact]
        public void ConnectsByNameFromTheListByAddressAndByScan()
        {
            Sim.Use();
            using (var mouse = Open("yun"))
            {
                Assert.True(mouse.Connected);
                Assert.Equal("YUN Mouse", mouse.DeviceName);
            }
            // With the mouse left out of the device list, an address target must be tried directly
            // and a null target must find it by scanning adverts. The log lines show which path
            // ran.
            Sim.Use("listed=false");
            var log = new List<string>();
            using (var mouse = Open("C0:DE:00:00:12:34", log))
                Assert.Equal("C0:DE:00:00:12:34", mouse.AddressText);
            Assert.Contains("按指定地址尝试 C0:DE:00:00:12:34", log);
            using (var mouse = Open(null, log))
                Assert.True(mouse.Connected);
            Assert.Contains(log, l => l.StartsWith("广播匹配：C0:DE:00:00:12:34"));
        }

        [Fact]
        public void NoDeviceGivesNull()
        {
            // Clearing AIMOUSE_SIM drops the simulated mouse. Open must then return null rather
            // than throw.
            Environment.SetEnvironmentVariable("AIMOUSE_SIM", null);
            Assert.Null(Open("YUN"));
        }

        [Fact]
        public void ReadsTheBattery()
        {
            Sim.Use("battery=64");
            using (var mouse = Open(null))
            {
                int changed = -1;
                // The handler is added after Open, so BatteryChanged has to fire from ReadBattery
                // itself.
                mouse.BatteryChanged += p => changed = p;
                Assert.Equal(64, mouse.LastBattery);
                Assert.Equal(64, mouse.ReadBattery());
                Assert.Equal(64, changed);
            }
        }

        [Fact]
        public void BatteryAbove100IsAFailedRead()
        {
            // A reading over 100 is not a percentage, so both the cached value and a fresh read
            // report -1.
            Sim.Use("battery=150");
            using (var mouse = Open(null))
            {
                Assert.Equal(-1, mouse.LastBattery);
                Assert.Equal(-1, mouse.ReadBattery());
            }
        }

        [Fact]
        public void WritesAndReadsTheDpi()
        {
            Sim.Use("dpi=3");
            using (var mouse = Open(null))
            {
                int reported = -1;
                mouse.DpiReported += d => reported = d;
                Assert.True(mouse.WriteDpi(7));
                Assert.Equal(7, mouse.ReadDpi());
                Assert.Equal(7, reported);
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task PairsAnUnpairedMouse()
        {
            Sim.Use("paired=false");
            // Single fails unless the selector finds exactly one device. IsPaired is checked
            // afterwards on the same DeviceInformation that was passed to TryPair.
            DeviceInformation info = (await DeviceInformation.FindAllAsync(BluetoothLEDevice.GetDeviceSelector()).AsTask()).Single();
            var log = new List<string>();
            Assert.True(BleTransport.TryPair(info, log));
            Assert.Contains("配对结果：Paired", log);
            Assert.True(info.Pairing.IsPaired);
        }
    }
}
