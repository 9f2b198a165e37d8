/*
 * Connects a native host to managed device classes: HBModule's public static methods are entry
 * points that take native handles, and its delegate fields carry calls back out.
 * HBDeviceModuleInit loads the DLLs beside the module, creates each concrete HBDeviceBase subclass
 * and numbers it by its list position. HBGetDeviceInfo and HBDeviceRegisterProperties then address
 * devices by that number, HBDeviceInit binds a native handle by name, and later calls find the
 * device by that handle. HBDeviceBase supplies default handlers, thin wrappers over the delegate
 * slots, and a Run loop that waits on two native events and answers queued property change
 * requests. The device list and module handle are static state shared by all of these.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Threading;
using System.Reflection;
using System.Windows.Forms;
using System.IO;
using System.Text;

//We don't use the following namespace, but we must reference it so it is bundled into the output assembly
using DotNetROCSharp;

namespace HBDotNet
{
    // HBDevice Attribute that can be used on a device class to set certain output values in the HBDeviceModuleInit and HBGetDeviceInfo calls
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class HBDeviceAttribute: Attribute
    {
        protected string _name = String.Empty;
        protected string _description = String.Empty;
        protected string _wizardFinalText = String.Empty;
        
        /// <summary>
        /// Name is the only required argument; Description and WizardFinalText are set as named
        /// arguments. The name becomes the device's Name, which HBDeviceInit, HBDisplayHelp and
        /// HBAboutBox match exactly against the name they are given.
        /// </summary>
        public HBDeviceAttribute(string name)
        {
            _name = name;
        }
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }
        public string WizardFinalText
        {
            get { return _wizardFinalText; }
            set { _wizardFinalText = value; }
        }
    }

    // The HBModule can be used by derived device classes to make callback calls into HomeBase.
    public static class HBModule
    {
        #region Callback Delegate and instance declarations
        /// <summary>
        /// Every delegate field in this region is a static slot that stays null until assigned, so
        /// calling through one before it is assigned throws NullReferenceException.
        /// </summary>
        public delegate void dlgtTraceDeviceMessage(IntPtr hDevice, TRC_TYPE trcType, string szMessage);
        public static dlgtTraceDeviceMessage TraceDeviceMessage;

        public delegate void dlgtResetSunRiseAndSunSetTimes();
        public static dlgtResetSunRiseAndSunSetTimes ResetSunRiseAndSunSetTimes;

        /// <summary>
        /// HBProperty.CurrentValue reads a value through this slot on first access and caches it
        /// only when the call returns true.
        /// </summary>
        public delegate bool dlgtGetDevicePropertyValueFromPropertyHandle
            (IntPtr hProperty, 
             out IntPtr hPropertyValue, 
             out string szPropertyValue, 
             out string szConfigValue);
        public static dlgtGetDevicePropertyValueFromPropertyHandle GetDevicePropertyValueFromPropertyHandle;

        public delegate bool dlgtGetDevicePropertyValueFromHandle
            (IntPtr hProperyValue,
             out string szPropertyValue,
             out string szConfigValue);
        public static dlgtGetDevicePropertyValueFromHandle GetDevicePropertyValueFromHandle;

        public delegate bool dlgtRegisterDeviceProperty(IntPtr hDeviceModule,
                                       int nDeviceNumber,
                                       string szPropertyName,
                                       string szPropertyDescription,
                                       bool bDefault,
                                       string szInitialValue,
                                       eIOType ioType,
                                       bool bPersistent,
                                       bool bAllowSameValueChange,
                                       bool bTraceToDeviceLog,
                                       bool bDynamic);
        public static dlgtRegisterDeviceProperty RegisterDeviceProperty;

        public delegate bool dlgtGetPropertyInfoFromHandle
               (IntPtr hProperty,
                StringBuilder szPropertyName,
                StringBuilder szPropertyDescription);
        public static dlgtGetPropertyInfoFromHandle GetPropertyInfoFromHandle;

        /// <summary>
        /// HBProperty.Handle resolves its handle by property name through this slot and keeps the
        /// result once it is non-zero.
        /// </summary>
        public delegate IntPtr dlgtGetDevicePropertyHandleFromName
             (IntPtr hDevice,
                string szPropertyName,
                StringBuilder szPropertyDescription);
        public static dlgtGetDevicePropertyHandleFromName GetDevicePropertyHandleFromName;

        /// <summary>
        /// The HBProperty.CurrentValue setter creates a value with this slot and reports it at once
        /// through ChangeRequestCompleted, rather than through Run's queue.
        /// </summary>
        public delegate IntPtr dlgtCreatePropertyValue(IntPtr hProperty,
                                                                  string  szNewValue);
        public static dlgtCreatePropertyValue CreatePropertyValue;

        public delegate bool dlgtGetIRCodeArrayAssociatedWithPropertyValue(IntPtr hProperty,
                                                                         IntPtr hPropertyValue,
            ref ushort[] pRetArray,
                                                        ref UInt32 pdwBufferSize);
        public static dlgtGetIRCodeArrayAssociatedWithPropertyValue GetIRCodeArrayAssociatedWithPropertyValue;

        public delegate void dlgtChangeRequest(IntPtr hPropertyValue);
        public static dlgtChangeRequest ChangeRequest;
        /// <summary>
        /// Run reports each request it handles through exactly one of ChangeRequestCompleted or
        /// ChangeRequestFailed.
        /// </summary>
        public delegate void dlgtChangeRequestCompleted(IntPtr hPropertyValue);
        public static dlgtChangeRequestCompleted ChangeRequestCompleted;
        public delegate void dlgtChangeRequestFailed(IntPtr hPropertyValue);
        public static dlgtChangeRequestFailed ChangeRequestFailed;
        public delegate IntPtr dlgtGetPropertyHandleFromPropertyValueHandle(IntPtr hPropertyValue);
        public static dlgtGetPropertyHandleFromPropertyValueHandle GetPropertyHandleFromPropertyValueHandle;

        public delegate HARDWARE_RC dlgtSendInterfacePackToInterface(IntPtr hDevice, IntPtr pPack);
        public static dlgtSendInterfacePackToInterface SendInterfacePackToInterface;

        public delegate void dlgtSubscribeToNotificationList(IntPtr hDevice,
                                                                        string szListName,
                                                                        string szFilter);
        public static dlgtSubscribeToNotificationList SubscribeToNotificationList;

        public delegate void dlgtUnSubscribeFromNotificationList(IntPtr hDevice,
                                                                          string szListName,
                                                                          string szFilter);
        public static dlgtUnSubscribeFromNotificationList UnSubscribeFromNotificationList;

        public delegate bool dlgtGetDeviceInfoFromDescription(
                                                                                    string szDeviceDescription, 
                                                                                    out IntPtr hDevice,
                                                                                    out bool bEnabled,
                                                                                    out string szDeviceName);
        public static dlgtGetDeviceInfoFromDescription GetDeviceInfoFromDescription;

        public delegate bool dlgtGetPropertyInfoByDescription(IntPtr hDevice,
                                                                string szPropertyDescription,
                                                                out IntPtr hProperty,
                                                                 StringBuilder szPropertyName);
        public static dlgtGetPropertyInfoByDescription GetPropertyInfoByDescription;

        public delegate bool dlgtClearArrayPropertyValue(IntPtr hPropertyValue);
        public static dlgtClearArrayPropertyValue ClearArrayPropertyValue;

        public delegate bool dlgtAddArrayPropertyValue(IntPtr hPropertyValue,
   string szValue);
        public static dlgtAddArrayPropertyValue AddArrayPropertyValue;

        public delegate string dlgtGetArrayPropertyValueAsStringAtIndex(IntPtr hPropertyValue,
                                                                                   int nIndex);
        public static dlgtGetArrayPropertyValueAsStringAtIndex GetArrayPropertyValueAsStringAtIndex;

        public delegate string dlgtGetModeStateByName(string szModeName);
        public static dlgtGetModeStateByName GetModeStateByName;

        public delegate bool dlgtSetModeStateByName(string szModeName,
                                                   bool bActive);
        public static dlgtSetModeStateByName SetModeStateByName;

        public delegate bool dlgtExecuteTaskByName(string szTaskName);
        public static dlgtExecuteTaskByName ExecuteTaskByName;

        public delegate bool dlgtIsTaskRunning(string szTaskName);
        public static dlgtIsTaskRunning IsTaskRunning;

        public delegate void dlgtStopTaskByName(string szTaskName);
        public static dlgtStopTaskByName StopTaskByName;

        public delegate bool dlgtCreateDeviceProperty(
            string szPropertyName,
            string szPropertyDescription,
                            ePropertyType ptType);
        public static dlgtCreateDeviceProperty CreateDeviceProperty;

        public delegate bool dlgtCreateDevicePropertyValue(
            string szPropertyName,
            string szPropertyValue);
        public static dlgtCreateDevicePropertyValue CreateDevicePropertyValue;

        public delegate bool dlgtCreateDevicePropertyMapping(
            IntPtr hDevice,
            string szPropertyName,
            string szPropertyDescription,
            string szInitialValue,
            eIOType ioType,
            bool bDefault,
            bool bPersistent,
            bool bAllowSameValueChange,
            bool bTraceToDevLog,
            bool bDynamic);
        public static dlgtCreateDevicePropertyMapping CreateDevicePropertyMapping;

        public delegate int dlgtGetDeviceID(IntPtr hDevice);
        public static dlgtGetDeviceID GetDeviceID;

        public delegate bool dlgtAddNewPropertyValue(IntPtr hProperty,
                                                    string szNewValue);
        public static dlgtAddNewPropertyValue AddNewPropertyValue;

        public delegate bool dlgtQueryHardwareInstance(IntPtr hDevice,
                                                      string szQuery, 
                                                      IntPtr pResponse);
        public static dlgtQueryHardwareInstance QueryHardwareInstance;

        public delegate void dlgtChangeRequestAbandoned(IntPtr hPropertyValue);
        public static dlgtChangeRequestAbandoned ChangeRequestAbandoned;

        public delegate bool dlgtControlRemote(eClientControlAction ccaAction,
                                              string szWhichRemotes, string pArg1, string pArg2);
        public static dlgtControlRemote ControlRemote;

        public delegate bool dlgtGetDeviceList(
                                              StringBuilder pszDeviceList,
                                              ref UInt32 pdwBufferSize,
                                              string szDelimiter);
        public static dlgtGetDeviceList GetDeviceList;

        public delegate bool dlgtGetPropertyListForDevice(
                                                           string szDeviceDescription,
                                                          StringBuilder pszPropertyList,
                                                          ref UInt32 pdwBufferSize,
                                                           string szDelimiter);
        public static dlgtGetPropertyListForDevice GetPropertyListForDevice;

        public delegate bool dlgtGetPropertyValueListForProperty(
                                                                  string szPropertyDescription,
                                                                  StringBuilder pszValueList,
                                                                 ref UInt32 pdwBufferSize,
                                                                   string szDelimiter);
        public static dlgtGetPropertyValueListForProperty GetPropertyValueListForProperty;

        /// <summary>
        /// GetTaskList and GetModeList in HBDeviceBase call this slot and GetModeList twice. The
        /// first call passes a null builder and bufferSize 0, and bufferSize is read back. The
        /// second passes a builder of that capacity. A tab is given as the delimiter, and the
        /// result is split on it.
        /// </summary>
        public delegate bool dlgtGetTaskList(
                                             StringBuilder pszTaskList,
                                             ref UInt32 pdwBufferSize,
                                             string szDelimiter);
        public static dlgtGetTaskList GetTaskList;

        public delegate bool dlgtGetModeList(
                                             StringBuilder pszModeLIst,
                                             ref UInt32 pdwBufferSize,
                                             string szDelimiter);
        public static dlgtGetModeList GetModeList;

        public delegate bool dlgtRegisterDevicePropertyUsingWizard(IntPtr hDeviceModule,
                                       int nDeviceNumber,
                                       string szPropertyName,
                                       string szPropertyDescription,
                                       bool bDefault,
                                       string szInitialValue,
                                       eIOType ioType,
                                       bool bPersistent,
                                       bool bAllowSameValueChange,
                                       bool bTraceToDeviceLog,
                                       bool bDynamic,
                                       string szWizardText);

        public static dlgtRegisterDevicePropertyUsingWizard RegisterDevicePropertyUsingWizard;

        public delegate bool dlgtRegisterDeviceButton(IntPtr hDeviceModule,
                                                     int nDeviceNumber,
                                                     int nButtonCallbackID,
                                                     string szButtonHeading,
                                                     string szButtonText);
        public static dlgtRegisterDeviceButton RegisterDeviceButton;

        public delegate bool dlgtGetAndRemoveNextChangeRequestOnQueue2(IntPtr hDevice,
                            out IntPtr phProperty,
                            out IntPtr phPropertyValue,
                            StringBuilder szPropertyName,
                            StringBuilder szPropertyDescription,
                            StringBuilder szPropertyValue,
                            ref int nPropertyValueLen,
                            StringBuilder szConfigValue,
                            ref int nConfigValueLen);
        public static dlgtGetAndRemoveNextChangeRequestOnQueue2 GetAndRemoveNextChangeRequestOnQueue2;

        public delegate bool dlgtSubscribeToPropertyChange(IntPtr hDevice,
                                                            string szDeviceDescription,
                                                            string szPropertyDescription);
        public static dlgtSubscribeToPropertyChange SubscribeToPropertyChange;

        public delegate bool dlgtUnsubscribeFromPropertyChange(IntPtr hDevice,
                                                               string szDeviceDescription,
                                                               string szPropertyDescription);
        public static dlgtUnsubscribeFromPropertyChange UnsubscribeFromPropertyChange;


        /// <summary>
        /// HBProperty.Register calls this with ModuleHandle and its owner's DeviceNumber, which is
        /// the device's index in the module's list.
        /// </summary>
        public delegate bool dlgtRegisterAndCreateDeviceProperty(IntPtr hDeviceModule,
                                                  int nDeviceNumber,
                                                  string szPropertyName,
                                                  string szPropertyDescription,
                                                  bool bDefault,
                                                  string szInitialValue,
                                                  eIOType ioType,
                                                  bool bPersistent,
                                                  bool bAllowSameValueChange,
                                                  bool bTraceToDeviceLog,
                                                  bool bDynamic,
                                                  ePropertyType ptType,
                                                  string szWizardText);
        public static dlgtRegisterAndCreateDeviceProperty RegisterAndCreateDeviceProperty;
        
        
        public delegate bool dlgtGetIRNumericArrayForRemoteAssociatedToValue(IntPtr hProperty,
                                                        IntPtr hPropertyValue,
                    ref ushort[] pRetArray);
        public static dlgtGetIRNumericArrayForRemoteAssociatedToValue GetIRNumericArrayForRemoteAssociatedToValue;

        #endregion

        /// <summary>
        /// Shared by every entry point. A device's DeviceNumber is its index here, because
        /// ProcessFile sets it to Count just before Add.
        /// </summary>
        static private DeviceList _devices = new DeviceList();

        /// <summary>
        /// Set by HBDeviceModuleInit and IntPtr.Zero until then; HBProperty.Register passes it back
        /// to the host.
        /// </summary>
        static private IntPtr _moduleHandle = IntPtr.Zero;
        static public IntPtr ModuleHandle
        {
            get { return _moduleHandle; }
        }

        static private string _HBVersion = String.Empty;
        static public string HBVersion
        {
            get { return _HBVersion; }
        }

        /// <summary>
        /// Its directory is the folder HBDeviceModuleInit scans for device assemblies.
        /// </summary>
        static private string _DLLPathAndFileName;
        static public string DLLPathAndFileName
        {
            get { return _DLLPathAndFileName; }
        }

        /// <summary>
        /// Loads one assembly and adds a device for each public, non-abstract HBDeviceBase subclass
        /// that has a public parameterless constructor; types without one are skipped silently. Any
        /// exception, whether from loading, listing types or a device constructor, ends work on
        /// that file only, and devices already added from it stay in the list.
        /// </summary>
        static private void ProcessFile(string fileName)
        {
            try
            {
                Assembly assembly = Assembly.LoadFile(fileName);
                foreach (Type type in assembly.GetExportedTypes())
                {
                    // Only direct or indirect subclasses of HBDeviceBase that can be constructed
                    // are taken; abstract ones are passed over.
                    if (type.IsSubclassOf(typeof(HBDeviceBase)) && !type.IsAbstract)
                    {
                        ConstructorInfo constructor =
                                type.GetConstructor(Type.EmptyTypes);
                        if (constructor != null)
                        {
                            // Invoking with null passes no arguments. The base constructor runs
                            // first and reads the HBDevice attribute, so Name is ready before the
                            // device joins the list.
                            HBDeviceBase device = (HBDeviceBase)constructor.Invoke(null);
                            device.DeviceNumber = _devices.Count;
                            _devices.Add(device);
                        }
                    }
                }
            }
            catch (Exception)
            {
                //Error loading assembly...just continue
            }
        }

        /// <summary>
        /// Records the module handle, host version and DLL path, then processes every *.dll in that
        /// folder. Returns true even when nothing loads. Example: if A.dll holds two device classes
        /// and B.dll one, and the files list in that order, A's devices get numbers 0 and 1 and B's
        /// gets 2. Directory.GetFiles gives no order guarantee, so the numbering can differ between
        /// runs.
        /// </summary>
        static public bool HBDeviceModuleInit(IntPtr moduleHandle, string HBVersion, string DLLPathAndFileName)
        {
            _moduleHandle = moduleHandle;
            _HBVersion = HBVersion;
            _DLLPathAndFileName = DLLPathAndFileName;
            // GetDirectoryName strips the file name, so a path such as C:\mods\hb.dll is scanned
            // as C:\mods.
            string path = Path.GetDirectoryName(_DLLPathAndFileName);
            string[] files = Directory.GetFiles(path, "*.dll");
            foreach (string fileName in files)
            {
                ProcessFile(fileName);
            }
            return true;
        }

        /// <summary>
        /// Looks a device up by number, which is its list index. A number past the end returns
        /// false with a default DeviceInfo, so the out parameter is assigned on both paths.
        /// </summary>
        static public bool HBGetDeviceInfo(int deviceNumber, out DeviceInfo deviceInfo)
        {
            if (deviceNumber < _devices.Count)
            {
                HBDeviceBase device = _devices[deviceNumber];
                deviceInfo = device.GetDeviceInfo();
                return true;
            }
            deviceInfo = new DeviceInfo();
            return false;
        }

        /// <summary>
        /// Runs the device's OnRegisterProperties, which fills Properties from its HBProperty
        /// attributes. The handler's own return value is ignored, and true is returned for any
        /// in-range number.
        /// </summary>
        static public bool HBDeviceRegisterProperties(int deviceNumber)
        {
            if (deviceNumber < _devices.Count)
            {
                HBDeviceBase device = _devices[deviceNumber];
                device.OnRegisterProperties();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Binds the given handle to the device whose Name equals deviceName, then runs OnInit with
        /// the enabled state. This must come before every handle-based call below. Until it runs,
        /// DeviceHandle is IntPtr.Zero and GetDeviceByHandle cannot find the device by the host's
        /// handle. With duplicate names, only the first device in list order is bound.
        /// </summary>
        static public bool HBDeviceInit(IntPtr deviceHandle, bool enabled, string deviceName, string deviceDescription)
        {
            HBDeviceBase device = _devices.GetDeviceByName(deviceName);
            if (device == null)
            {
                return false;
            }
            device.DeviceHandle = deviceHandle;
            return device.OnInit(enabled);
        }

        /// <summary>
        /// Finds the device by the handle bound in HBDeviceInit. SetEnabled calls OnEnable or
        /// OnDisable only when the state really changes.
        /// </summary>
        static public bool HBDeviceSetEnabled(IntPtr deviceHandle, bool enabled)
        {
            HBDeviceBase device = _devices.GetDeviceByHandle(deviceHandle);
            if (device == null)
            {
                return false;
            }
            return device.SetEnabled(enabled);
        }

        /// <summary>
        /// Blocks inside the device's Run loop until the terminate event is signalled; an unknown
        /// handle returns false at once.
        /// </summary>
        static public bool HBDeviceRun(IntPtr deviceHandle, IntPtr hTerminate, IntPtr hPropertyChangeRequest)
        {
            HBDeviceBase device = _devices.GetDeviceByHandle(deviceHandle);
            if (device == null)
            {
                return false;
            }
            return device.Run(hTerminate, hPropertyChangeRequest);
        }

        /// <summary>
        /// Looked up by name rather than by handle, so help and the about box work before
        /// HBDeviceInit binds the device; an unknown name does nothing.
        /// </summary>
        static public void HBDisplayHelp(string deviceName)
        {
            HBDeviceBase device = _devices.GetDeviceByName(deviceName);
            if (device == null)
            {
                return;
            }
            device.OnDisplayHelp();
        }

        static public void HBAboutBox(string deviceName)
        {
            HBDeviceBase device = _devices.GetDeviceByName(deviceName);
            if (device == null)
            {
                return;
            }
            device.OnAboutBox();
        }

        /// <summary>
        /// Forwards the button ID unchanged; an unknown handle is ignored.
        /// </summary>
        static public void HBDeviceButtonPressNotification(IntPtr deviceHandle, int buttonId)
        {
            HBDeviceBase device = _devices.GetDeviceByHandle(deviceHandle);
            if (device == null)
            {
                return;
            }
            device.OnButtonPressNotification(buttonId);
        }

        /// <summary>
        /// Returns the device's answer. The base handler returns false, and an unknown handle also
        /// gives false.
        /// </summary>
        static public bool HBDeviceSubscriptionNotification(IntPtr deviceHandle, String listName, String filter, IntPtr dataPack)
        {
            HBDeviceBase device = _devices.GetDeviceByHandle(deviceHandle);
            if (device == null)
            {
                return false;
            }
            return device.OnSubscriptionNotification(listName, filter, dataPack);
        }

        /// <summary>
        /// Passes the description strings and the new value through unchanged; both an unknown
        /// handle and the base handler drop the notification.
        /// </summary>
        static public void HBPropertyChangeNotification(IntPtr deviceHandle, string deviceDescription, string propertyDescription, string newValue)
        {
            HBDeviceBase device = _devices.GetDeviceByHandle(deviceHandle);
            if (device == null)
            {
                return;
            }
            device.OnPropertyChangeNotification(deviceDescription, propertyDescription, newValue);
        }

    }

    // Base classs for a Homebase device
    [HBDevice("", Description = "", WizardFinalText = "")]
    public abstract class HBDeviceBase
    {
        protected int _deviceNumber;
        /// <summary>
        /// Filled by the constructor from the nearest HBDevice attribute; Name, Description and
        /// WizardFinalText all read through it.
        /// </summary>
        protected HBDeviceAttribute _attr;
        /// <summary>
        /// The last enabled state that was accepted. OnInit sets it without calling OnEnable or
        /// OnDisable, and SetEnabled compares against it.
        /// </summary>
        protected bool _enabled;

        /// <summary>
        /// Set by ProcessFile to the device's index in HBModule's list; HBProperty.Register passes
        /// it to the host.
        /// </summary>
        public int DeviceNumber
        {
            get { return _deviceNumber; }
            internal set { _deviceNumber = value;  }
        }

        /// <summary>
        /// Stays IntPtr.Zero until HBDeviceInit binds it. TraceDeviceMessage, Run and
        /// HBProperty.Handle send this value to the host.
        /// </summary>
        protected IntPtr _deviceHandle = IntPtr.Zero;
        public IntPtr DeviceHandle 
        {
            get { return _deviceHandle; }
            internal set { _deviceHandle = value; }
        }

        public string Name
        {
            get { return _attr.Name; }
        }

        public string Description
        {
            get { return _attr.Description; }
        }

        public string WizardFinalText
        {
            get { return _attr.WizardFinalText; }
        }

        /// <summary>
        /// Created once in the constructor with this device as owner. OnRegisterProperties adds to
        /// it, and Run looks properties up in it by handle.
        /// </summary>
        private HBPropertyList _properties;
        public HBPropertyList Properties
        {
            get { return _properties; }
        }

        public HBDeviceBase()
        {
            // Searches derived types first, so a class without its own attribute takes its nearest
            // base's, at the least the empty one on HBDeviceBase.
            HBDeviceAttribute[] attribute = 
                            (HBDeviceAttribute[])GetType().GetCustomAttributes(typeof(HBDeviceAttribute), true);
            if (attribute.Length > 0)
            {
                _attr = attribute[0];
            }
            _properties = new HBPropertyList(this);
        }

         /// <summary>
         /// Reads only the HBProperty attributes placed directly on the concrete class (inherit
         /// false), so a subclass does not pick up its base's properties. One HBProperty is made
         /// per attribute, in the order reflection returns them. An override that declares
         /// properties in code must add them to Properties itself, or Run fails their change
         /// requests.
         /// </summary>
         public virtual bool OnRegisterProperties()
        {
            HBPropertyAttribute[] attributes = 
                (HBPropertyAttribute[])GetType().GetCustomAttributes(typeof(HBPropertyAttribute), false);
            foreach (HBPropertyAttribute attr in attributes)
            {
                _properties.Add(HBProperty.FromHBPropertyAttribute(attr));
            }
            return true;
        }

        #region Methods to interact directly with HomeBase
        /// <summary>
        /// Tags the message with this device's handle, which is IntPtr.Zero before HBDeviceInit.
        /// </summary>
        protected void TraceDeviceMessage(TRC_TYPE trcType, string message)
        {
            HBModule.TraceDeviceMessage(_deviceHandle, trcType, message);
        }

        /// <summary>
        /// The protected wrappers below pass straight through to the HBModule slots, so each one
        /// needs its slot assigned before use.
        /// </summary>
        protected bool AddArrayPropertyValue(IntPtr hPropertyValue, string newValue)
        {
            return HBModule.AddArrayPropertyValue(hPropertyValue, newValue);
        }

        protected bool ClearArrayPropertyValue(IntPtr hPropertyValue)
        {
            return HBModule.ClearArrayPropertyValue(hPropertyValue);
        }

        protected string GetArrayPropertyValueAsStringAtIndex(IntPtr hPropertyValue, int index)
        {
            return HBModule.GetArrayPropertyValueAsStringAtIndex(hPropertyValue, index);
        }

        /// <summary>
        /// ChangeRequest, Completed, Failed and Abandoned each take a property value handle; Run
        /// itself uses only Completed and Failed.
        /// </summary>
        protected void ChangeRequest(IntPtr hPropertyValue)
        {
            HBModule.ChangeRequest(hPropertyValue);
        }

        protected void ChangeRequestCompleted(IntPtr hPropertyValue)
        {
            HBModule.ChangeRequestCompleted(hPropertyValue);
        }

        protected void ChangeRequestFailed(IntPtr hPropertyValue)
        {
            HBModule.ChangeRequestFailed(hPropertyValue);
        }

        protected void ChangeRequestAbandoned(IntPtr hPropertyValue)
        {
            HBModule.ChangeRequestAbandoned(hPropertyValue);
        }

        protected void AddNewPropertyValue(IntPtr hProperty, string newValue)
        {
            HBModule.AddNewPropertyValue(hProperty, newValue);
        }

        /// <summary>
        /// Returns the task names, or null when either host call fails, or an empty array when the
        /// first call leaves bufferSize at 0. Example: if the first call sets bufferSize to 12 and
        /// the second fills Lights, a tab, Alarm, the result is the two strings Lights and Alarm.
        /// </summary>
        protected string[] GetTaskList()
        {
            UInt32 bufferSize = 0;
            StringBuilder sb = null;
            // The null builder with size 0 lets the host report the space it needs through
            // bufferSize before any buffer is allocated.
            bool rc = HBModule.GetTaskList(sb, ref bufferSize, "\t");
            if (!rc)
            {
                return null;  
            }
            if (bufferSize == 0)
            {
                return new string[0];
            }
            sb = new StringBuilder((int)bufferSize);
            rc = HBModule.GetTaskList(sb, ref bufferSize, "\t");
            if (!rc)
            {
                return null;
            }
            // Split keeps empty entries, so empty text or doubled tabs produce empty strings in
            // the array.
            return sb.ToString().Split('\t');
        }

        protected bool IsTaskRunning(string taskName)
        {
            return HBModule.IsTaskRunning(taskName);
        }

        protected bool ExecuteTask(string taskName)
        {
            return HBModule.ExecuteTaskByName(taskName);
        }

        protected void StopTask(string taskName)
        {
            HBModule.StopTaskByName(taskName);
        }

        /// <summary>
        /// Uses the same two-call pattern as GetTaskList: null on failure, an empty array when no
        /// space is reported, otherwise the list split on tabs.
        /// </summary>
        protected string[] GetModeList()
        {
            UInt32 bufferSize = 0;
            StringBuilder sb = null;
            bool rc = HBModule.GetModeList(sb, ref bufferSize, "\t");
            if (!rc)
            {
                return null;
            }
            if (bufferSize == 0)
            {
                return new string[0];
            }
            sb = new StringBuilder((int)bufferSize);
            rc = HBModule.GetModeList(sb, ref bufferSize, "\t");
            if (!rc)
            {
                return null;
            }
            return sb.ToString().Split('\t');
        }
        
        protected string GetModeState(string modeName)
        {
            return HBModule.GetModeStateByName(modeName);
        }

        protected bool SetModeState(string modeName, bool active)
        {
            return HBModule.SetModeStateByName(modeName, active);
        }
        #endregion

        /// <summary>
        /// Builds the record that HBGetDeviceInfo returns; every device reports dtSoftware. Help
        /// support is decided by reflection: GetMethod finds the most-derived public OnDisplayHelp,
        /// and if its DeclaringType is not HBDeviceBase, a subclass overrode it and dfHelpSupported
        /// is set; otherwise dfHelpNOTSupported is set. Example: a class Foo that overrides
        /// OnDisplayHelp gives DeclaringType Foo, so help is supported.
        /// </summary>
        internal DeviceInfo GetDeviceInfo()
        {
            DeviceInfo deviceInfo = new DeviceInfo();
            deviceInfo.m_szDeviceName = Name;
            deviceInfo.m_eDeviceType = eDeviceType.dtSoftware;
            deviceInfo.m_szModuleWizardDescription = Description;
            deviceInfo.m_szWizardFinalText = WizardFinalText;

            deviceInfo.m_dfFlags = eDeviceFlags.dfNoFlags;
            MethodInfo method = GetType().GetMethod("OnDisplayHelp");

            if (method != null && method.DeclaringType != typeof(HBDeviceBase))
            {
                deviceInfo.m_dfFlags |= eDeviceFlags.dfHelpSupported;
            }
            else
            {
                deviceInfo.m_dfFlags |= eDeviceFlags.dfHelpNOTSupported;
            }
            return deviceInfo;
        }

        /// <summary>
        /// Only records the enabled state. An override that skips the base leaves _enabled false,
        /// so a later SetEnabled(true) calls OnEnable.
        /// </summary>
        public virtual bool OnInit(bool enabled)
        {
            _enabled = enabled;
            return true;
        }

        public virtual bool OnEnable()
        {
            return true;
        }

        public virtual bool OnDisable()
        {
            return true;
        }

        /// <summary>
        /// Calls OnEnable only for a change from false to true and OnDisable only for a change from
        /// true to false. The new state is kept only when that handler returns true; otherwise the
        /// old state stays and false is returned. Setting the state it already has calls neither
        /// handler and returns true. Example: _enabled false, enabled true, OnEnable returns false,
        /// so _enabled stays false and the host gets false.
        /// </summary>
        internal bool SetEnabled(bool enabled)
        {
            if ((_enabled == false) && enabled)
            {
                if (OnEnable() == true)
                {
                    _enabled = enabled;
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                if (_enabled && (enabled == false))
                {
                    if (OnDisable() == true)
                    {
                        _enabled = enabled;
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            _enabled = enabled;
            return true;
        }

        /// <summary>
        /// Wraps a native event handle so WaitHandle.WaitAny can wait on it. Passing ownsHandle
        /// false means disposing the wrapper does not close the native handle.
        /// </summary>
        private WaitHandle NativeHandleToWaitHandle(IntPtr h)
        {
            EventWaitHandle ewh = new EventWaitHandle(false, EventResetMode.ManualReset);
            ewh.SafeWaitHandle = new SafeWaitHandle(h, false);
            return ewh;
        }

        /// <summary>
        /// Loops on the two native events until terminate is signalled, then calls OnShutdown and
        /// returns true. Each change-request signal dequeues one request and passes it to
        /// OnPropertyChangeRequest. An accepted value is recorded on the matching HBProperty, and
        /// the outcome is reported to the host.
        /// </summary>
        internal bool Run(IntPtr hTerminate, IntPtr hPropertyChangeRequest)
        {
            WaitHandle[] handles = new WaitHandle[2];
            // Index 0 is the terminate event and index 1 the change-request event; the switch
            // below depends on this order.
            handles[0] = NativeHandleToWaitHandle(hTerminate);
            handles[1] = NativeHandleToWaitHandle(hPropertyChangeRequest);

            while (true)
            {
                // WaitAny returns the lowest signalled index, so when both events are signalled,
                // terminate wins and any pending request is left unhandled.
                int index = WaitHandle.WaitAny(handles);
                switch (index)
                {
                    case 0:
                        OnShutdown();
                        return true;

                    case 1:
                        IntPtr hProperty = IntPtr.Zero;
                        IntPtr hPropertyValue = IntPtr.Zero;
                        // Name and description buffers get 1024 characters. The value and config
                        // buffers get 32767, and the ref lengths pass that same figure as their
                        // capacity.
                        StringBuilder szPropertyName = new StringBuilder(1024);
                        StringBuilder szPropertyDescription = new StringBuilder(1024);
                        StringBuilder szPropertyValue = new StringBuilder(32767);
                        int nPropertyValueLen = 32767;
                        StringBuilder szConfigValue = new StringBuilder(32767);
                        int nConfigValueLen = 32767;

                        bool result = HBModule.GetAndRemoveNextChangeRequestOnQueue2(
                                            _deviceHandle,
                                            out hProperty,
                                            out hPropertyValue,
                                            szPropertyName,
                                            szPropertyDescription,
                                            szPropertyValue,
                                            ref nPropertyValueLen,
                                            szConfigValue,
                                            ref nConfigValueLen);
                        if (result)
                        {
                            // GetPropertyByHandle returns null for a property not in Properties;
                            // such a request fails without reaching the device.
                            HBProperty property = Properties.GetPropertyByHandle(hProperty);
                            // The value is written to the property's cached value only after
                            // OnPropertyChangeRequest returns true; a rejected value leaves the
                            // cache as it was.
                            result = property != null && OnPropertyChangeRequest(property, szPropertyValue.ToString());
                            if (result)
                            {
                                property.internalSetCurrentValue(szPropertyValue.ToString());
                            }
                        }
                        // Completed or failed is reported for every signal handled. A failed
                        // dequeue also reports failed, with whatever hPropertyValue the call left.
                        if (result)
                        {
                            HBModule.ChangeRequestCompleted(hPropertyValue);
                        }
                        else
                        {
                            HBModule.ChangeRequestFailed(hPropertyValue);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// The default accepts every value. An override returns false to reject a value, which
        /// makes Run report ChangeRequestFailed and leave the property's value unchanged.
        /// </summary>
        protected virtual bool OnPropertyChangeRequest(HBProperty property, string newValue)
        {
            return true;
        }

        /// <summary>
        /// Empty here; overriding it is what makes GetDeviceInfo advertise help support.
        /// </summary>
        public virtual void OnDisplayHelp()
        {

        }

        /// <summary>
        /// Shows Description as the message and Name as the title in a modal message box.
        /// </summary>
        public virtual void OnAboutBox()
        {
            MessageBox.Show(Description, Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public virtual void OnButtonPressNotification(int buttonID)
        {

        }

        public virtual bool OnSubscriptionNotification(String listName,
                                                       String filter,
                                                       IntPtr dataPack)
        {
            return false; // Deny response
        }

        public virtual void OnPropertyChangeNotification(string deviceDescription, 
                                     string propertyDescription, 
                                     string newValue)
        {

        }

        /// <summary>
        /// Called on the thread running Run when terminate is signalled, just before Run returns
        /// true.
        /// </summary>
        public virtual void OnShutdown()
        {

        }

    }
}
