using System;
using System.Text;

namespace HBDotNet
{
    /// <summary>
    /// AllowMultiple lets a device class declare several properties with repeated attributes;
    /// Inherited = false means a derived device class does not pick up its base's properties.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public class HBPropertyAttribute : Attribute
    {
        protected string _name = String.Empty;
        protected string _description = String.Empty;
        protected bool _isDefault = false;
        protected string _initialValue = String.Empty;
        protected eIOType _ioType = eIOType.ioInputAndOutput;
        protected bool _isPersistent = false;
        protected bool _allowSameValueChange = false;
        protected bool _traceToDeviceLog = false;
        protected bool _isDynamic = false;
        protected ePropertyType _propertyType = ePropertyType.ptAlpha;
        protected string _wizardText = String.Empty;
        public HBPropertyAttribute(string propertyName, 
                                   ePropertyType propertyType, 
                                   string initialValue)
        {
            _name = propertyName;
            // The description defaults to the property name until the Description setter is used.
            _description = propertyName;
            _propertyType = propertyType;
            _initialValue = initialValue;
        }

        public string Name
        {
            get { return _name; }
        }
        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }
        public bool IsDefault
        {
            get { return _isDefault; }
            set { _isDefault = value; }
        }
        public string InitialValue
        {
            get { return _initialValue; }
            set { _initialValue = value; }
        }

        /// <summary>
        /// This defines the operations supported on the property 
        /// You can define a r/w property (defualt I/O), read autonomous property (input) or write required property
        /// </summary>
        public eIOType IOType
        {
            get { return _ioType; }
            set { _ioType = value; }
        }

        /// <summary>
        /// Defines an autonomous input property, HomeBase will not get or set any current value from this property mapping,
        /// but will instead route events of this mapping to the associated event handler routine.
        /// </summary>
        public bool IsPersistent
        {
            get { return _isPersistent; }
            set { _isPersistent = value; }
        }

        /// <summary>
        /// Controls whether application will send a change property request if the user request a 
        /// property change to a value already held by the property
        /// </summary>
        public bool AllowSameValueChange
        {
            get { return _allowSameValueChange; }
            set { _allowSameValueChange = value; }
        }
        /// <summary>
        /// Defines whether the values being read and written by this property mapping
        /// are sent to the device log 
        /// </summary>
        public bool TraceToDeviceLog
        {
            get { return _traceToDeviceLog; }
            set { _traceToDeviceLog = value; }
        }

        /// <summary>
        /// Defines whether this is a persistent dynamic register property mapping.
        /// Once rebuild, these properity mappings will be re-registered. 
        /// </summary>
        public bool IsDynamic
        {
            get { return _isDynamic; }
            set { _isDynamic = value; }
        }

        /// <summary>
        /// Defines the property type (ie. numeric, string etc)
        /// </summary>
        public ePropertyType PropertyType
        {
            get { return _propertyType; }
            set { _propertyType = value; }
        }

        /// <summary>
        /// Defines what the associated wizard text should show (if any)?
        /// </summary>
        public string WizardText
        {
            get { return _wizardText; }
            set { _wizardText = value; }
        }
    }

    public class HBProperty
    {
        protected HBDeviceBase _owner;
        protected IntPtr _handle = IntPtr.Zero;
        protected string _name = String.Empty;
        protected string _description = String.Empty;
        protected bool _isDefault = false;
        protected string _initialValue = String.Empty;
        protected eIOType _ioType = eIOType.ioInputAndOutput;
        protected bool _isPersistent = false;
        protected bool _allowSameValueChange = false;
        protected bool _traceToDeviceLog = false;
        protected bool _isDynamic = false;
        protected ePropertyType _propertyType = ePropertyType.ptAlpha;
        protected string _wizardText = String.Empty;
        protected string _currentValue = String.Empty;
        protected bool _currentValueInitialized = false;

        public HBDeviceBase Owner
        {
            get { return _owner; }
            internal set { _owner = value; }
        }

        /// <summary>
        /// The handle is looked up by name on first use and cached; a zero result is not cached, so
        /// the lookup repeats until the host knows the property. Needs Owner and its DeviceHandle
        /// set first.
        /// </summary>
        public IntPtr Handle
        {
            get 
            {
                if (_handle == IntPtr.Zero)
                {
                    StringBuilder szPropertyDescription = new StringBuilder(1024);
                    _handle = HBModule.GetDevicePropertyHandleFromName(
                                            _owner.DeviceHandle, 
                                            _name, 
                                            szPropertyDescription);
                }
                return _handle; 
            }
        }

        public string Name
        {
            get { return _name; }
        }
        public string Description
        {
            get { return _description; }
        }
        public bool IsDefault
        {
            get { return _isDefault; }
        }
        public string InitialValue
        {
            get { return _initialValue; }
        }

        /// <summary>
        /// This defines the operations supported on the property 
        /// You can define a r/w property (defualt I/O), read autonomous property (input) or write required property
        /// </summary>
        public eIOType IOType
        {
            get { return _ioType; }
        }

        /// <summary>
        /// Defines an autonomous input property, HomeBase will not get or set any current value from this property mapping,
        /// but will instead route events of this mapping to the associated event handler routine.
        /// </summary>
        public bool IsPersistent
        {
            get { return _isPersistent; }
        }

        /// <summary>
        /// Controls whether application will send a change property request if the user request a 
        /// property change to a value already held by the property
        /// </summary>
        public bool AllowSameValueChange
        {
            get { return _allowSameValueChange; }
        }
        /// <summary>
        /// Defines whether the values being read and written by this property mapping
        /// are sent to the device log 
        /// </summary>
        public bool TraceToDeviceLog
        {
            get { return _traceToDeviceLog; }
        }

        /// <summary>
        /// Defines whether this is a persistent dynamic register property mapping.
        /// Once rebuild, these properity mappings will be re-registered. 
        /// </summary>
        public bool IsDynamic
        {
            get { return _isDynamic; }
        }

        /// <summary>
        /// Defines the property type (ie. numeric, string etc)
        /// </summary>
        public ePropertyType PropertyType
        {
            get { return _propertyType; }
        }

        /// <summary>
        /// Defines what the associated wizard text should show (if any)?
        /// </summary>
        public string WizardText
        {
            get { return _wizardText; }
        }

        /// <summary>
        /// Reads the value from the host once and then serves the cached copy; if the read fails,
        /// the next get tries again. The setter creates a value and reports it completed to the
        /// host at once, without asking the device.
        /// </summary>
        public string CurrentValue
        {
            get
            {
                if (_currentValueInitialized == false)
                {
                    IntPtr hPropertyValue = IntPtr.Zero;
                    string szPropertyValue;
                    string szConfigValue;
                    bool rc = HBModule.GetDevicePropertyValueFromPropertyHandle(
                        Handle,
                        out hPropertyValue,
                        out szPropertyValue,
                        out szConfigValue);
                    if (rc)
                    {
                        _currentValue = szPropertyValue;
                        _currentValueInitialized = true;
                    }
                }
                return _currentValue; 
            }
            set
            {
                IntPtr hPropertyValue = HBModule.CreatePropertyValue(Handle, value);
                HBModule.ChangeRequestCompleted(hPropertyValue);
                _currentValue = value;
            }
        }

        public HBProperty(string name, ePropertyType propertyType, string initialValue)
            : this(name, name, false, initialValue, 
                        eIOType.ioInputAndOutput, false, false, false, false, propertyType, String.Empty)
        {
        }

        public HBProperty(string name, 
                          string description,
                          bool isDefault,
                          string initialValue,
                          eIOType ioType,
                          bool isPersistent, 
                          bool allowSameValueChange,
                          bool traceToDeviceLog,
                          bool isDynamic,
                          ePropertyType ptType,
                          string wizardText)
        {
            _name = name;
            _description = description;
            _isDefault = isDefault;
            _initialValue = initialValue;
            _ioType = ioType;
            _isPersistent = isPersistent;
            _allowSameValueChange = allowSameValueChange;
            _traceToDeviceLog = traceToDeviceLog;
            _isDynamic = isDynamic;
            _wizardText = wizardText;
            // Until the host value is read, CurrentValue starts as the initial value.
            _currentValue = _initialValue;
            _propertyType = ptType;
        }

        /// <summary>
        /// Registers with the module handle and the owner's device number, so Owner must be set and
        /// the property must belong to a loaded device.
        /// </summary>
        public bool Register()
        {
            return HBModule.RegisterAndCreateDeviceProperty(
                                      HBModule.ModuleHandle, 
                                      _owner.DeviceNumber,
                                      _name,
                                      _description,
                                      _isDefault,
                                      _initialValue,
                                      _ioType,
                                      _isPersistent,
                                      _allowSameValueChange,
                                      _traceToDeviceLog,
                                      _isDynamic,
                                      _propertyType,
                                      _wizardText);
        }

        internal static HBProperty FromHBPropertyAttribute(HBPropertyAttribute attr)
        {
            return new HBProperty(attr.Name,
                                                attr.Description, attr.IsDefault, attr.InitialValue, 
                                                attr.IOType, attr.IsPersistent, attr.AllowSameValueChange,
                                                attr.TraceToDeviceLog, attr.IsDynamic, attr.PropertyType, attr.WizardText);
        }

        internal void internalSetCurrentValue(string newValue)
        {
            _currentValue = newValue;
        }
    }
}
