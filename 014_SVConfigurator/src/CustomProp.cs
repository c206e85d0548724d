using System;
using System.Collections;
using System.ComponentModel;

namespace SVConfigurator
{
    /// <summary>
    /// The object the configuration grid shows: one property for each configuration key, under the
    /// category of the section it stands in, with the key's description as its help text.
    /// </summary>
    public class CustomProp : ICustomTypeDescriptor
    {
        private ArrayList _properties = new ArrayList();

        public void AddProperty(String name, Object value, String description, String category, Type type, bool readOnly, bool hidden)
        {
            _properties.Add(new CustomPropDescriptor(name, value, description, category, type, readOnly, hidden));
        }

        public PropertyDescriptorCollection GetProperties(Attribute[] attributes)
        {
            // Ignores the attribute filter. Each call builds a new collection in the order the
            // properties were added; the descriptors, and so their values, are shared across
            // calls.
            return new PropertyDescriptorCollection((PropertyDescriptor[])_properties.ToArray(typeof(PropertyDescriptor)));
        }

        public PropertyDescriptorCollection GetProperties()
        {
            return GetProperties(null);
        }

        /// <summary>
        /// Passing true makes TypeDescriptor use the default reflection-based description, so these
        /// calls do not come back into this class.
        /// </summary>
        public AttributeCollection GetAttributes() { return TypeDescriptor.GetAttributes(this, true); }
        public String GetClassName() { return TypeDescriptor.GetClassName(this, true); }
        public String GetComponentName() { return TypeDescriptor.GetComponentName(this, true); }
        public TypeConverter GetConverter() { return TypeDescriptor.GetConverter(this, true); }
        public EventDescriptor GetDefaultEvent() { return TypeDescriptor.GetDefaultEvent(this, true); }
        /// <summary>
        /// No property is selected by default.
        /// </summary>
        public PropertyDescriptor GetDefaultProperty() { return null; }
        public Object GetEditor(Type editorBaseType) { return TypeDescriptor.GetEditor(this, editorBaseType, true); }
        public EventDescriptorCollection GetEvents(Attribute[] attributes) { return TypeDescriptor.GetEvents(this, attributes, true); }
        public EventDescriptorCollection GetEvents() { return TypeDescriptor.GetEvents(this, true); }
        /// <summary>
        /// Values live in the descriptors, so this object owns every property.
        /// </summary>
        public Object GetPropertyOwner(PropertyDescriptor pd) { return this; }

        /// <summary>
        /// One key: its value is kept here, converted to the property's type (a "true"/"false" value
        /// becomes a Boolean).
        /// </summary>
        private class CustomPropDescriptor : PropertyDescriptor
        {
            private Object _value;
            private Type _type;
            private bool _readOnly;

            public CustomPropDescriptor(String name, Object value, String description, String category, Type type, bool readOnly, bool hidden)
                : base(name, new Attribute[] { new CategoryAttribute(category), new DescriptionAttribute(description), new BrowsableAttribute(!hidden) })
            {
                _type = type;
                // value must convert to type: "true"/"false" become Boolean, "yes" throws
                // FormatException, and null for a value type throws InvalidCastException.
                _value = Convert.ChangeType(value, type);
                _readOnly = readOnly;
            }

            public override Type ComponentType { get { return typeof(CustomProp); } }
            public override bool IsReadOnly { get { return _readOnly; } }
            public override Type PropertyType { get { return _type; } }
            /// <summary>
            /// There is no default to reset to. ShouldSerializeValue returning false keeps the grid
            /// from showing any value as changed.
            /// </summary>
            public override bool CanResetValue(Object component) { return false; }
            public override Object GetValue(Object component) { return _value; }
            public override void ResetValue(Object component) { }
            /// <summary>
            /// Stores the value the grid passes, ignoring component. OnValueChanged notifies
            /// handlers added with AddValueChanged, which is how a change is noticed.
            /// </summary>
            public override void SetValue(Object component, Object value) { _value = value; OnValueChanged(component, EventArgs.Empty); }
            public override bool ShouldSerializeValue(Object component) { return false; }
        }
    }
}
