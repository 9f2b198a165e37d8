/*
 * Holds an ordered list of properties for one device. Add stamps each property with that device
 * and registers it before storing it, and the lookups scan the list in order.
 */
using System;
using System.Collections.Generic;

namespace HBDotNet
{
    public class HBPropertyList
    {
        private HBDeviceBase _owner = null;
        private List<HBProperty> _properties = new List<HBProperty>();

        public HBPropertyList(HBDeviceBase owner)
        {
            this._owner = owner;
        }

        public HBProperty GetPropertyByName(string name)
        {
            // Returns the first match in insertion order, so a duplicate name hides later entries;
            // returns null when nothing matches.
            foreach (HBProperty prop in this._properties)
            { 
                if (prop.Name == name) {
                    return prop;
                }
            }
            return null;
        }

        public HBProperty GetPropertyByHandle(IntPtr handle)
        {
            foreach (HBProperty prop in this._properties)
            { 
                if (prop.Handle == handle) {
                    return prop;
                }
            }
            return null;
        }
        
        public HBProperty this[int index]
        {
            get { return _properties[index]; }
        }
        
        public void Add(HBProperty property)
        {
            // Owner is set before Register runs, and the property is stored only after Register
            // returns, so a throwing Register leaves the list unchanged.
            property.Owner  = this._owner;
            
            property.Register();
            this._properties.Add(property);
        }

    }
}
