using System;
using HBDotNet;
using Xunit;

namespace Tests
{
    public class ModuleTests
    {
        [Fact]
        public void ModuleInitFindsWeather()
        {
            Assert.True(HBModule.HBDeviceModuleInit(IntPtr.Zero, "1", typeof(HBModule).Assembly.Location));
            DeviceInfo info;
            Assert.True(HBModule.HBGetDeviceInfo(0, out info));
            Assert.Equal("Weather", info.m_szDeviceName);
            Assert.Equal(eDeviceFlags.dfHelpNOTSupported, info.m_dfFlags);
            Assert.False(HBModule.HBGetDeviceInfo(1, out info));
        }
    }
}
