// Stand-in for the native home-automation host program, which can't be had here. It does the
// host's part and no more: it fills the HBModule callbacks that HBDotNet and its devices call,
// loads the devices from the folder of HBDotNet.dll, runs each on a thread of its own and takes
// typed commands, one a line, with arguments split by '|'.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using HBDotNet;

namespace Host
{
    public class HostProgram
    {
        class Device
        {
            public DeviceInfo Info;
            public IntPtr Handle;
            public List<Property> Properties = new List<Property>();
            public Queue<PropertyValue> Requests = new Queue<PropertyValue>();
            public Semaphore ChangeRequest = new Semaphore(0, int.MaxValue);
            public ManualResetEvent Terminate = new ManualResetEvent(false);
            public Thread Thread;
        }

        class Property
        {
            public Device Device;
            public IntPtr Handle;
            public string Name;
            public string Description;
            public PropertyValue Current;
            public List<string> Choices = new List<string>();
        }

        class PropertyValue
        {
            public Property Property;
            public IntPtr Handle;
            public string Value;
            public List<string> Array = new List<string>();
        }

        // The commands that name a device, with the number of arguments each takes.
        static readonly Dictionary<string, int> DeviceCommands = new Dictionary<string, int>
        {
            { "props", 1 }, { "set", 3 }, { "enable", 1 }, { "disable", 1 }, { "help", 1 }, { "about", 1 }, { "button", 2 }, { "notify", 3 }, { "changed", 4 }
        };

        readonly object _store = new object();
        readonly Action<string> _print;
        readonly List<Device> _devices = new List<Device>();
        readonly Dictionary<IntPtr, Property> _properties = new Dictionary<IntPtr, Property>();
        readonly Dictionary<IntPtr, PropertyValue> _values = new Dictionary<IntPtr, PropertyValue>();
        readonly List<string> _tasks;
        readonly HashSet<string> _runningTasks = new HashSet<string>();
        readonly Dictionary<string, bool> _modes = new Dictionary<string, bool>();
        Device _registering;
        int _lastHandle;

        public HostProgram(IEnumerable<string> tasks, IEnumerable<string> modes, Action<string> print)
        {
            _tasks = tasks.ToList();
            foreach (string mode in modes)
            {
                _modes[mode] = false;
            }
            _print = print;
        }

        public static void Main()
        {
            HostProgram host = new HostProgram(ConfigurationManager.AppSettings["Tasks"].Split(','),
                                               ConfigurationManager.AppSettings["Modes"].Split(','),
                                               Console.WriteLine);
            host.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HBDotNet.dll"));
            string line;
            while ((line = Console.ReadLine()) != null && line != "quit")
            {
                host.Command(line);
            }
            host.Quit();
        }

        public void Start(string dllPathAndFileName)
        {
            HBModule.RegisterAndCreateDeviceProperty = RegisterAndCreateDeviceProperty;
            HBModule.CreateDevicePropertyValue = CreateDevicePropertyValue;
            HBModule.GetDevicePropertyHandleFromName = GetDevicePropertyHandleFromName;
            HBModule.GetDevicePropertyValueFromPropertyHandle = GetDevicePropertyValueFromPropertyHandle;
            HBModule.CreatePropertyValue = CreatePropertyValue;
            HBModule.ChangeRequest = hPropertyValue => Change(_values, hPropertyValue, Queue);
            HBModule.ChangeRequestCompleted = ChangeRequestCompleted;
            HBModule.ChangeRequestFailed = hPropertyValue => PrintRequest(hPropertyValue, "failed");
            HBModule.ChangeRequestAbandoned = hPropertyValue => PrintRequest(hPropertyValue, "abandoned");
            HBModule.GetAndRemoveNextChangeRequestOnQueue2 = GetAndRemoveNextChangeRequestOnQueue2;
            HBModule.AddNewPropertyValue = (hProperty, value) => Change(_properties, hProperty, property => property.Choices.Add(value));
            HBModule.TraceDeviceMessage = TraceDeviceMessage;
            HBModule.AddArrayPropertyValue = (hPropertyValue, value) => Change(_values, hPropertyValue, propertyValue => propertyValue.Array.Add(value));
            HBModule.ClearArrayPropertyValue = hPropertyValue => Change(_values, hPropertyValue, propertyValue => propertyValue.Array.Clear());
            HBModule.GetArrayPropertyValueAsStringAtIndex = GetArrayPropertyValueAsStringAtIndex;
            HBModule.GetTaskList = (StringBuilder list, ref uint size, string delimiter) => GetList(_tasks, list, ref size, delimiter);
            HBModule.IsTaskRunning = name => { lock (_store) return _runningTasks.Contains(name); };
            HBModule.ExecuteTaskByName = ExecuteTaskByName;
            HBModule.StopTaskByName = name => { lock (_store) _runningTasks.Remove(name); };
            HBModule.GetModeList = (StringBuilder list, ref uint size, string delimiter) => GetList(_modes.Keys, list, ref size, delimiter);
            HBModule.GetModeStateByName = GetModeStateByName;
            HBModule.SetModeStateByName = SetModeStateByName;

            HBModule.HBDeviceModuleInit(new IntPtr(1), "1.0", dllPathAndFileName);
            DeviceInfo info;
            for (int number = 0; HBModule.HBGetDeviceInfo(number, out info); number++)
            {
                Device device = new Device { Info = info };
                lock (_store)
                {
                    device.Handle = NewHandle();
                    _devices.Add(device);
                    _registering = device;
                }
                _print(Describe(device));
                HBModule.HBDeviceRegisterProperties(number);
            }
            foreach (Device device in _devices)
            {
                HBModule.HBDeviceInit(device.Handle, true, device.Info.m_szDeviceName, device.Info.m_szModuleWizardDescription);
                device.Thread = new Thread(() => HBModule.HBDeviceRun(device.Handle,
                                                                      device.Terminate.SafeWaitHandle.DangerousGetHandle(),
                                                                      device.ChangeRequest.SafeWaitHandle.DangerousGetHandle()));
                device.Thread.IsBackground = true;
                device.Thread.Start();
            }
        }

        public void Quit()
        {
            foreach (Device device in _devices)
            {
                device.Terminate.Set();
            }
            foreach (Device device in _devices)
            {
                device.Thread.Join();
            }
        }

        public void Command(string line)
        {
            int space = line.IndexOf(' ');
            string command = space < 0 ? line : line.Substring(0, space);
            string[] args = space < 0 ? new string[0] : line.Substring(space + 1).Split('|');
            if (command == "devices")
            {
                _devices.ForEach(d => _print(Describe(d)));
                return;
            }
            if (!DeviceCommands.ContainsKey(command))
            {
                _print("Unknown command: " + command);
                return;
            }
            Device device = _devices.FirstOrDefault(d => args.Length > 0 && d.Info.m_szDeviceName == args[0]);
            if (device == null)
            {
                _print("Unknown device: " + (args.Length > 0 ? args[0] : ""));
                return;
            }
            if (args.Length < DeviceCommands[command])
            {
                _print("Missing arguments: " + command + " takes " + DeviceCommands[command]);
                return;
            }
            string name = device.Info.m_szDeviceName;
            switch (command)
            {
                case "props":
                    lock (_store)
                    {
                        foreach (Property property in device.Properties)
                        {
                            _print("  " + property.Name + " = " + property.Current.Value +
                                   (property.Choices.Count > 0 ? " (" + string.Join(", ", property.Choices) + ")" : ""));
                        }
                    }
                    break;
                case "set":
                    lock (_store)
                    {
                        Property property = device.Properties.FirstOrDefault(p => p.Name == args[1]);
                        if (property == null)
                        {
                            _print("Unknown property: " + args[1]);
                            return;
                        }
                        Queue(NewValue(property, args[2]));
                    }
                    break;
                case "enable":
                case "disable":
                    _print(name + " " + command + "d: " + HBModule.HBDeviceSetEnabled(device.Handle, command == "enable"));
                    break;
                case "help":
                    HBModule.HBDisplayHelp(name);
                    break;
                case "about":
                    HBModule.HBAboutBox(name);
                    break;
                case "button":
                    int id;
                    if (!int.TryParse(args[1], out id))
                    {
                        _print("Not a button id: " + args[1]);
                        return;
                    }
                    HBModule.HBDeviceButtonPressNotification(device.Handle, id);
                    break;
                case "notify":
                    _print(name + " answered: " + HBModule.HBDeviceSubscriptionNotification(device.Handle, args[1], args[2], IntPtr.Zero));
                    break;
                case "changed":
                    HBModule.HBPropertyChangeNotification(device.Handle, args[1], args[2], args[3]);
                    break;
            }
        }

        string Describe(Device device)
        {
            DeviceInfo info = device.Info;
            return "Device " + info.m_szDeviceName + ": " + info.m_eDeviceType + ", " + info.m_dfFlags + ", description: " +
                   info.m_szModuleWizardDescription + ", wizard final text: " + info.m_szWizardFinalText;
        }

        IntPtr NewHandle()
        {
            return new IntPtr(++_lastHandle);
        }

        PropertyValue NewValue(Property property, string value)
        {
            PropertyValue propertyValue = new PropertyValue { Property = property, Handle = NewHandle(), Value = value };
            _values.Add(propertyValue.Handle, propertyValue);
            return propertyValue;
        }

        void Queue(PropertyValue propertyValue)
        {
            propertyValue.Property.Device.Requests.Enqueue(propertyValue);
            propertyValue.Property.Device.ChangeRequest.Release();
        }

        Device DeviceByHandle(IntPtr hDevice)
        {
            return _devices.FirstOrDefault(d => d.Handle == hDevice);
        }

        T Find<T>(Dictionary<IntPtr, T> handles, IntPtr handle) where T : class
        {
            T found;
            handles.TryGetValue(handle, out found);
            return found;
        }

        // Changes what the handle stands for; false for an unknown handle.
        bool Change<T>(Dictionary<IntPtr, T> handles, IntPtr handle, Action<T> change) where T : class
        {
            lock (_store)
            {
                T found = Find(handles, handle);
                if (found != null)
                {
                    change(found);
                }
                return found != null;
            }
        }

        bool RegisterAndCreateDeviceProperty(IntPtr hDeviceModule, int nDeviceNumber, string szPropertyName, string szPropertyDescription,
                                             bool bDefault, string szInitialValue, eIOType ioType, bool bPersistent, bool bAllowSameValueChange,
                                             bool bTraceToDeviceLog, bool bDynamic, ePropertyType ptType, string szWizardText)
        {
            lock (_store)
            {
                Property property = new Property { Device = _devices[nDeviceNumber], Handle = NewHandle(), Name = szPropertyName, Description = szPropertyDescription };
                property.Current = NewValue(property, szInitialValue);
                property.Device.Properties.Add(property);
                _properties.Add(property.Handle, property);
                return true;
            }
        }

        bool CreateDevicePropertyValue(string szPropertyName, string szPropertyValue)
        {
            lock (_store)
            {
                Property property = _registering.Properties.FirstOrDefault(p => p.Name == szPropertyName);
                if (property == null)
                {
                    return false;
                }
                property.Choices.Add(szPropertyValue);
                return true;
            }
        }

        IntPtr GetDevicePropertyHandleFromName(IntPtr hDevice, string szPropertyName, StringBuilder szPropertyDescription)
        {
            lock (_store)
            {
                Device device = DeviceByHandle(hDevice);
                Property property = device == null ? null : device.Properties.FirstOrDefault(p => p.Name == szPropertyName);
                if (property == null)
                {
                    return IntPtr.Zero;
                }
                szPropertyDescription.Append(property.Description);
                return property.Handle;
            }
        }

        bool GetDevicePropertyValueFromPropertyHandle(IntPtr hProperty, out IntPtr hPropertyValue, out string szPropertyValue, out string szConfigValue)
        {
            lock (_store)
            {
                Property property = Find(_properties, hProperty);
                hPropertyValue = property == null ? IntPtr.Zero : property.Current.Handle;
                szPropertyValue = property == null ? null : property.Current.Value;
                szConfigValue = String.Empty;
                return property != null;
            }
        }

        IntPtr CreatePropertyValue(IntPtr hProperty, string szNewValue)
        {
            lock (_store)
            {
                Property property = Find(_properties, hProperty);
                return property == null ? IntPtr.Zero : NewValue(property, szNewValue).Handle;
            }
        }

        void ChangeRequestCompleted(IntPtr hPropertyValue)
        {
            PropertyValue propertyValue;
            lock (_store)
            {
                propertyValue = Find(_values, hPropertyValue);
                if (propertyValue == null)
                {
                    return;
                }
                propertyValue.Property.Current = propertyValue;
            }
            _print(propertyValue.Property.Device.Info.m_szDeviceName + ": " + propertyValue.Property.Name + " = " + propertyValue.Value);
        }

        void PrintRequest(IntPtr hPropertyValue, string outcome)
        {
            PropertyValue propertyValue;
            lock (_store)
            {
                propertyValue = Find(_values, hPropertyValue);
            }
            if (propertyValue != null)
            {
                _print(propertyValue.Property.Device.Info.m_szDeviceName + ": change of " + propertyValue.Property.Name +
                       " to " + propertyValue.Value + " " + outcome);
            }
        }

        bool GetAndRemoveNextChangeRequestOnQueue2(IntPtr hDevice, out IntPtr phProperty, out IntPtr phPropertyValue,
                                                   StringBuilder szPropertyName, StringBuilder szPropertyDescription,
                                                   StringBuilder szPropertyValue, ref int nPropertyValueLen,
                                                   StringBuilder szConfigValue, ref int nConfigValueLen)
        {
            phProperty = IntPtr.Zero;
            phPropertyValue = IntPtr.Zero;
            lock (_store)
            {
                Device device = DeviceByHandle(hDevice);
                if (device == null || device.Requests.Count == 0)
                {
                    return false;
                }
                PropertyValue propertyValue = device.Requests.Dequeue();
                phProperty = propertyValue.Property.Handle;
                phPropertyValue = propertyValue.Handle;
                szPropertyName.Append(propertyValue.Property.Name);
                szPropertyDescription.Append(propertyValue.Property.Description);
                szPropertyValue.Append(propertyValue.Value);
                nPropertyValueLen = propertyValue.Value.Length;
                nConfigValueLen = 0;
                return true;
            }
        }

        void TraceDeviceMessage(IntPtr hDevice, TRC_TYPE trcType, string szMessage)
        {
            Device device;
            lock (_store)
            {
                device = DeviceByHandle(hDevice);
            }
            _print((device == null ? "" : device.Info.m_szDeviceName) + " trace " + trcType + ": " + szMessage);
        }

        string GetArrayPropertyValueAsStringAtIndex(IntPtr hPropertyValue, int nIndex)
        {
            lock (_store)
            {
                PropertyValue propertyValue = Find(_values, hPropertyValue);
                return propertyValue == null || nIndex >= propertyValue.Array.Count ? null : propertyValue.Array[nIndex];
            }
        }

        // Size then fill: a call with no buffer only reports the size that the list needs.
        bool GetList(IEnumerable<string> names, StringBuilder list, ref uint size, string delimiter)
        {
            string joined;
            lock (_store)
            {
                joined = string.Join(delimiter, names);
            }
            if (list != null)
            {
                list.Append(joined);
            }
            size = (uint)joined.Length;
            return true;
        }

        bool ExecuteTaskByName(string szTaskName)
        {
            lock (_store)
            {
                if (!_tasks.Contains(szTaskName))
                {
                    return false;
                }
                _runningTasks.Add(szTaskName);
                return true;
            }
        }

        string GetModeStateByName(string szModeName)
        {
            lock (_store)
            {
                bool active;
                return _modes.TryGetValue(szModeName, out active) ? active.ToString() : null;
            }
        }

        bool SetModeStateByName(string szModeName, bool bActive)
        {
            lock (_store)
            {
                if (!_modes.ContainsKey(szModeName))
                {
                    return false;
                }
                _modes[szModeName] = bActive;
                return true;
            }
        }
    }
}
