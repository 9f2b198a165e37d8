/*
 * A test device whose overrides record each host callback in public fields, so tests can check
 * what the host called and steer the answers through Refuse and the property checks. Its
 * attributes register the device with two properties, Level and Label. The constructor stores each
 * new device in the static Instance, so tests can reach the object the host built. The nested
 * tests take the device from Plugins.Probe and call the protected host services directly: tracing,
 * array values, change requests, tasks and modes. ProbeBase and BareProbe give a concrete device
 * that has no HBDevice attribute of its own.
 */
using System;
using System.Text;
using HBDotNet;
using Xunit;

namespace Tests
{
    // A device for the jobs that Weather doesn't override.
    [HBDevice("Probe", Description = "Test device", WizardFinalText = "Probe added")]
    [HBProperty("Level", ePropertyType.ptNumeric, "1")]
    [HBProperty("Label", ePropertyType.ptAlpha, "none")]
    public class Probe : HBDeviceBase
    {
        /// <summary>
        /// Holds the most recently constructed Probe, because the constructor overwrites it each
        /// time.
        /// </summary>
        public static Probe Instance;
        /// <summary>
        /// When true, OnEnable and OnDisable both return false, but their counters still go up.
        /// </summary>
        public bool Refuse;
        /// <summary>
        /// The first three count calls. Button holds the last button ID received.
        /// </summary>
        public int Enables, Disables, Shutdowns, Button;
        public bool HelpShown, AboutShown;
        public string Changed;
        public string LabelBeforeInit;

        public Probe()
        {
            Instance = this;
        }

        // Reads a value before the host knows the device's handle.
        public override bool OnRegisterProperties()
        {
            // Runs before the lookup below, which reads Label from Properties.
            base.OnRegisterProperties();
            LabelBeforeInit = Properties.GetPropertyByName("Label").CurrentValue;
            return true;
        }

        public override bool OnEnable()
        {
            Enables++;
            return !Refuse;
        }

        public override bool OnDisable()
        {
            Disables++;
            return !Refuse;
        }

        protected override bool OnPropertyChangeRequest(HBProperty property, string newValue)
        {
            // Every value except "bad" is accepted, so "7" passes and "bad" is refused.
            return newValue != "bad";
        }

        public override void OnDisplayHelp()
        {
            HelpShown = true;
        }

        public override void OnAboutBox()
        {
            AboutShown = true;
        }

        public override void OnButtonPressNotification(int buttonID)
        {
            Button = buttonID;
        }

        public override bool OnSubscriptionNotification(string listName, string filter, IntPtr dataPack)
        {
            // Only the "Alarms" list answers true. The filter and data pack are never read.
            return listName == "Alarms";
        }

        public override void OnPropertyChangeNotification(string deviceDescription, string propertyDescription, string newValue)
        {
            // The three parts are joined with "|", for example "Probe|Level|7".
            Changed = deviceDescription + "|" + propertyDescription + "|" + newValue;
        }

        public override void OnShutdown()
        {
            Shutdowns++;
        }

        // Nested, so that they reach the protected host services as a device does.
        public class HostServiceTests
        {
            [Fact]
            public void HostServicesAnswerTheDevice()
            {
                Probe probe = Plugins.Probe;
                // Marks the current output position, so that each WaitFor looks only at lines
                // printed after it.
                int from = Plugins.Printed;
                probe.TraceDeviceMessage(TRC_TYPE.ttWarning, "hello");
                Plugins.WaitFor("Probe trace ttWarning: hello", from);

                HBProperty level = probe.Properties.GetPropertyByName("Level");
                // A single value made from Level's handle with "7" serves both the array calls and
                // the change requests below.
                IntPtr value = HBModule.CreatePropertyValue(level.Handle, "7");
                Assert.True(probe.AddArrayPropertyValue(value, "a"));
                Assert.True(probe.AddArrayPropertyValue(value, "b"));
                // Index 1 is the second value added, "b".
                Assert.Equal("b", probe.GetArrayPropertyValueAsStringAtIndex(value, 1));
                Assert.True(probe.ClearArrayPropertyValue(value));
                // After clearing, index 0 answers null.
                Assert.Null(probe.GetArrayPropertyValueAsStringAtIndex(value, 0));

                // Each change call waits for its own host line, in turn: applied, failed, then
                // abandoned, all with the value 7.
                probe.ChangeRequest(value);
                Plugins.WaitFor("Probe: Level = 7", from);
                probe.ChangeRequestFailed(value);
                Plugins.WaitFor("Probe: change of Level to 7 failed", from);
                probe.ChangeRequestAbandoned(value);
                Plugins.WaitFor("Probe: change of Level to 7 abandoned", from);
                // The host lists the current value 7 with the new value 9 in parentheses.
                probe.AddNewPropertyValue(level.Handle, "9");
                Assert.Contains("  Level = 7 (9)", Plugins.Run("props Probe"));

                // The tasks and modes are the lists the host answers with. StopTask makes
                // IsTaskRunning false again.
                Assert.Equal(new[] { "Morning", "Evening" }, probe.GetTaskList());
                Assert.True(probe.ExecuteTask("Evening"));
                Assert.True(probe.IsTaskRunning("Evening"));
                probe.StopTask("Evening");
                Assert.False(probe.IsTaskRunning("Evening"));

                Assert.Equal(new[] { "Away", "Night" }, probe.GetModeList());
                Assert.True(probe.SetModeState("Night", true));
                Assert.Equal("True", probe.GetModeState("Night"));
            }

            [Fact]
            public void ListsAreEmptyForSizeZeroAndNullWhenTheHostFails()
            {
                Probe probe = Plugins.Probe;
                // The host delegates are saved here and restored in the finally block, so later
                // tests talk to the real host again.
                HBModule.dlgtGetTaskList tasks = HBModule.GetTaskList;
                HBModule.dlgtGetModeList modes = HBModule.GetModeList;
                try
                {
                    // When the host reports success with size 0, the result is an empty array.
                    // When the host returns false, the result is null.
                    HBModule.GetTaskList = (StringBuilder list, ref uint size, string delimiter) => { size = 0; return true; };
                    HBModule.GetModeList = (StringBuilder list, ref uint size, string delimiter) => { size = 0; return true; };
                    Assert.Empty(probe.GetTaskList());
                    Assert.Empty(probe.GetModeList());
                    HBModule.GetTaskList = (StringBuilder list, ref uint size, string delimiter) => false;
                    HBModule.GetModeList = (StringBuilder list, ref uint size, string delimiter) => false;
                    Assert.Null(probe.GetTaskList());
                    Assert.Null(probe.GetModeList());
                }
                finally
                {
                    HBModule.GetTaskList = tasks;
                    HBModule.GetModeList = modes;
                }
            }
        }
    }

    // A device behind an abstract base with a public constructor, with no HBDevice attribute of its own.
    public abstract class ProbeBase : HBDeviceBase
    {
        /// <summary>
        /// BareProbe adds nothing to this abstract base with a public constructor, so it is a
        /// constructible device with no attribute of its own.
        /// </summary>
        public ProbeBase()
        {
        }
    }

    public class BareProbe : ProbeBase
    {
    }
}
