/*
 * Exercises HBDotNet's module entry points through the shared Plugins fixture and its HostProgram:
 * device enumeration, property registration, enabling, change requests, shutdown, help and about,
 * and notifications. Tests reach the devices in two ways: by typing commands into Plugins.Host, or
 * by calling HBModule entry points directly. The host queues a change request, and a device thread
 * answers it after Command has returned. So tests that expect printed output read Plugins.Printed
 * first and pass it to WaitFor. All tests share the one Probe device, so counters are read before
 * acting and only their growth is asserted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using HBDotNet;
using Xunit;

namespace Tests
{
    public class ModuleTests
    {
        [Fact]
        public void ModuleInitFindsEachDeviceAndReportsItsInfo()
        {
            Assert.NotNull(Plugins.Host);
            List<DeviceInfo> devices = new List<DeviceInfo>();
            DeviceInfo info;
            // Device numbers are asked for in order from zero until HBGetDeviceInfo returns false,
            // the same walk that HostProgram.Start does.
            while (HBModule.HBGetDeviceInfo(devices.Count, out info))
            {
                devices.Add(info);
            }
            Assert.Equal(3, devices.Count);
            // Exactly one of the three entries has an empty name, besides Weather and Probe.
            Assert.Single(devices, d => d.m_szDeviceName == "");
            DeviceInfo weather = devices.Single(d => d.m_szDeviceName == "Weather");
            Assert.Equal(eDeviceType.dtSoftware, weather.m_eDeviceType);
            Assert.Equal(eDeviceFlags.dfHelpNOTSupported, weather.m_dfFlags);
            DeviceInfo probe = devices.Single(d => d.m_szDeviceName == "Probe");
            Assert.Equal("Test device", probe.m_szModuleWizardDescription);
            Assert.Equal("Probe added", probe.m_szWizardFinalText);
            Assert.Equal(eDeviceFlags.dfHelpSupported, probe.m_dfFlags);
        }

        [Fact]
        public void AttributePropertiesAreRegisteredWithTheHost()
        {
            HBProperty level = Plugins.Probe.Properties.GetPropertyByName("Level");
            Assert.Equal(ePropertyType.ptNumeric, level.PropertyType);
            Assert.NotEqual(IntPtr.Zero, level.Handle);
            Assert.NotEqual(IntPtr.Zero, Plugins.Probe.Properties.GetPropertyByName("Label").Handle);
        }

        [Fact]
        public void EnableAndDisableRunOnlyOnARealChangeAndARefusalKeepsTheState()
        {
            Probe probe = Plugins.Probe;
            Assert.NotEqual(IntPtr.Zero, probe.DeviceHandle);
            // For each counter to grow by exactly 2, the refused disable and the refused enable
            // must each count one call, and so must the two real changes. The opening enable, the
            // repeated enable, the repeated disable and the disable just before the last enable
            // change nothing and must not be counted.
            int enables = probe.Enables, disables = probe.Disables;
            Assert.Contains("Probe enabled: True", Plugins.Run("enable Probe"));
            probe.Refuse = true;
            Assert.Contains("Probe disabled: False", Plugins.Run("disable Probe"));
            probe.Refuse = false;
            Plugins.Run("enable Probe");
            Assert.Contains("Probe disabled: True", Plugins.Run("disable Probe"));
            Plugins.Run("disable Probe");
            probe.Refuse = true;
            Assert.Contains("Probe enabled: False", Plugins.Run("enable Probe"));
            probe.Refuse = false;
            Plugins.Run("disable Probe");
            Assert.Contains("Probe enabled: True", Plugins.Run("enable Probe"));
            Assert.Equal(enables + 2, probe.Enables);
            Assert.Equal(disables + 2, probe.Disables);
        }

        [Fact]
        public void ChangeRequestIsCachedWhenAcceptedAndFailedWhenRefused()
        {
            HBProperty level = Plugins.Probe.Properties.GetPropertyByName("Level");
            // A property the host has and the device's list doesn't.
            HBModule.RegisterAndCreateDeviceProperty(HBModule.ModuleHandle, Plugins.Probe.DeviceNumber, "Spare", "Spare", false, "",
                                                     eIOType.ioInputAndOutput, false, false, false, false, ePropertyType.ptAlpha, "");
            // Spare is in the host's list but not the device's, so the device can only turn the
            // request down. The host prints that through its ChangeRequestFailed handler.
            int from = Plugins.Printed;
            Plugins.Host.Command("set Probe|Spare|x");
            Plugins.WaitFor("Probe: change of Spare to x failed", from);
            Plugins.Set("Probe", "Level", "5");
            Assert.Equal("5", level.CurrentValue);
            from = Plugins.Printed;
            // The refused value must not replace the 5 that the device accepted earlier.
            Plugins.Host.Command("set Probe|Level|bad");
            Plugins.WaitFor("Probe: change of Level to bad failed", from);
            Assert.Equal("5", level.CurrentValue);
        }

        [Fact]
        public void TerminateShutsDownAndWinsOverAPendingChangeRequest()
        {
            Probe probe = Plugins.Probe;
            int shutdowns = probe.Shutdowns;
            // Terminate is already signalled and the semaphore holds one pending request.
            // WaitOne(0) succeeding afterwards shows that HBDeviceRun returned without taking that
            // request.
            using (ManualResetEvent terminate = new ManualResetEvent(true))
            using (Semaphore changeRequest = new Semaphore(1, 1))
            {
                Assert.True(HBModule.HBDeviceRun(probe.DeviceHandle, terminate.SafeWaitHandle.DangerousGetHandle(),
                                                 changeRequest.SafeWaitHandle.DangerousGetHandle()));
                Assert.True(changeRequest.WaitOne(0));
            }
            Assert.Equal(shutdowns + 1, probe.Shutdowns);
        }

        [Fact]
        public void HelpAndAboutReachTheNamedDevice()
        {
            Plugins.Host.Command("help Probe");
            Plugins.Host.Command("about Probe");
            Assert.True(Plugins.Probe.HelpShown);
            Assert.True(Plugins.Probe.AboutShown);
        }

        [Fact]
        public void NotificationsReachTheDeviceAndTheBaseClassDenies()
        {
            Plugins.Host.Command("button Probe|7");
            Assert.Equal(7, Plugins.Probe.Button);
            Assert.Contains("Probe answered: True", Plugins.Run("notify Probe|Alarms|all"));
            // Weather keeps the default answer, False, while Probe answers True.
            Assert.Contains("Weather answered: False", Plugins.Run("notify Weather|Alarms|all"));
            Plugins.Host.Command("changed Probe|Kitchen|Light|On");
            // Probe joins the three arguments it received with '|' before storing them.
            Assert.Equal("Kitchen|Light|On", Plugins.Probe.Changed);
        }

        [Fact]
        public void CurrentValueReadsTheHostOnceAndSettingItIsReportedCompleted()
        {
            HBProperty label = Plugins.Probe.Properties.GetPropertyByName("Label");
            Assert.Equal("none", Plugins.Probe.LabelBeforeInit);
            // The first completion sets the host's current value to "host", and CurrentValue reads
            // it from there. The second completion changes only the host's copy, so the value
            // already read stays "host".
            HBModule.ChangeRequestCompleted(HBModule.CreatePropertyValue(label.Handle, "host"));
            Assert.Equal("host", label.CurrentValue);
            HBModule.ChangeRequestCompleted(HBModule.CreatePropertyValue(label.Handle, "later"));
            Assert.Equal("host", label.CurrentValue);
            int from = Plugins.Printed;
            // Setting the property goes through the host, which prints the device name, property
            // and value once ChangeRequestCompleted arrives.
            label.CurrentValue = "device";
            Plugins.WaitFor("Probe: Label = device", from);
            Assert.Equal("device", label.CurrentValue);
        }
    }
}
