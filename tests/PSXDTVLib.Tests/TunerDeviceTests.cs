using System;
using System.IO;
using daldenia.PSXDTVLib;
using Xunit;

namespace daldenia.PSXDTVLib.Tests
{
    public class TunerDeviceTests
    {
        const string Tuners = "{4d36e96c-e325-11ce-bfc1-08002be10318}";

        // The stand-in's device list: class GUID, device id, status flags (hex), problem code.
        // DN_STARTED is 0x8 and DN_HAS_PROBLEM 0x400.
        public TunerDeviceTests()
        {
            string path = Path.Combine(Path.GetTempPath(), "psxdtvlib-devices.txt");
            // 180A has 0x8 set and 0x400 clear, so it is OK. 1C0A has 0x400 set and 1802 lacks
            // 0x8, so both are Disabled. The first entry belongs to another class.
            File.WriteAllLines(path, new[]
            {
                "{4d36e972-e325-11ce-bfc1-08002be10318} USB\\VID_0BDA&PID_2838\\9 180A 0",
                Tuners + " USB\\VID_0BDA&PID_2832\\1 1C0A 28",
                Tuners + " USB\\VID_0BDA&PID_2839\\1 1802 0",
                Tuners + " USB\\VID_0BDA&PID_2838\\1 180A 0",
            });
            Environment.SetEnvironmentVariable("PSXDTVLIB_DEVICES", path);
        }

        [Fact]
        public void GetStatusReportsTheFirstMatchingDeviceOfTheClass()
        {
            Assert.Equal(DeviceStatus.OK, TunerDevice.GetStatus(Tuners, "usb\\vid_0bda&pid_2838"));
            Assert.Equal(DeviceStatus.Disabled, TunerDevice.GetStatus(Tuners, "USB\\VID_0BDA&PID_2832"));
            Assert.Equal(DeviceStatus.Disabled, TunerDevice.GetStatus(Tuners, "USB\\VID_0BDA&PID_2839"));
            // The bare vendor prefix first matches the Disabled 2832 entry, so only the first
            // match counts.
            Assert.Equal(DeviceStatus.Disabled, TunerDevice.GetStatus(Tuners.ToUpperInvariant(), "USB\\VID_0BDA"));
        }

        [Fact]
        public void GetStatusIsNotFoundedForNoMatchOrMalformedGuid()
        {
            Assert.Equal(DeviceStatus.NotFounded, TunerDevice.GetStatus(Tuners, "USB\\VID_0BDA&PID_2838\\9"));
            // A GUID without braces is rejected.
            Assert.Equal(DeviceStatus.NotFounded, TunerDevice.GetStatus(Tuners.Trim('{', '}'), "USB\\"));
        }
    }
}
