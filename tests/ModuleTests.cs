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
            Assert.NotNull(Plugins.Host);
            DeviceInfo info;
            int number = 0;
            while (HBModule.HBGetDeviceInfo(number, out info) && info.m_szDeviceName != "Weather")
            {
                number++;
            }
            Assert.Equal("Weather", info.m_szDeviceName);
            Assert.Equal(eDeviceType.dtSoftware, info.m_eDeviceType);
            Assert.Equal(eDeviceFlags.dfHelpNOTSupported, info.m_dfFlags);
        }
    }
}
