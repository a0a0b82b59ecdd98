using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;

namespace Zenvitor
{
    /// <summary>
    /// Lets the Convert tab's PropertyGrid edit a setting object the ConvertTask holds (Info3D,
    /// ExternalAudioInfo, SubtitleInfo): its drop-down switches between "(none)" (null: the setting
    /// is off) and a new object, which expands to its public properties and fields.
    /// </summary>
    public class TaskPartConverter : ExpandableObjectConverter
    {
        private const string None = "(none)";

        /// <summary>A drop-down when the grid names the property (its type is the new object's).</summary>
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return context != null && context.PropertyDescriptor != null;
        }

        /// <summary>Only the drop-down's two values.</summary>
        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            return true;
        }

        /// <summary>null ("(none)") and a new object of the property's type.</summary>
        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            return new StandardValuesCollection(new object[] { null, Activator.CreateInstance(context.PropertyDescriptor.PropertyType) });
        }

        /// <summary>From the text the drop-down shows.</summary>
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        /// <summary>"(none)" or "" gives null; the type's name gives a new object of the property's type.</summary>
        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            string s = value as string;
            if (s == null || context == null || context.PropertyDescriptor == null)
                return base.ConvertFrom(context, culture, value);
            Type type = context.PropertyDescriptor.PropertyType;
            if (s == "" || s == None)
                return null;
            if (s == type.Name)
                return Activator.CreateInstance(type);
            return base.ConvertFrom(context, culture, value);
        }

        /// <summary>"(none)" for null, else the type's name.</summary>
        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string))
                return value == null ? None : value.GetType().Name;
            return base.ConvertTo(context, culture, value, destinationType);
        }

        /// <summary>The object's properties, and its public fields as properties (none for null).</summary>
        public override PropertyDescriptorCollection GetProperties(ITypeDescriptorContext context, object value, Attribute[] attributes)
        {
            if (value == null)
                return PropertyDescriptorCollection.Empty;
            List<PropertyDescriptor> list = new List<PropertyDescriptor>();
            foreach (PropertyDescriptor p in TypeDescriptor.GetProperties(value, attributes))
                list.Add(p);
            foreach (FieldInfo f in value.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                list.Add(new FieldDescriptor(f));
            return new PropertyDescriptorCollection(list.ToArray());
        }

        /// <summary>A public field shown as a property.</summary>
        private class FieldDescriptor : PropertyDescriptor
        {
            private readonly FieldInfo field;

            public FieldDescriptor(FieldInfo field) : base(field.Name, null)
            {
                this.field = field;
            }

            public override Type ComponentType { get { return field.DeclaringType; } }
            public override bool IsReadOnly { get { return false; } }
            public override Type PropertyType { get { return field.FieldType; } }
            /// <summary>True when the field differs from what a new object holds.</summary>
            public override bool CanResetValue(object component) { return !Equals(GetValue(component), Default()); }
            public override void ResetValue(object component) { SetValue(component, Default()); }
            private object Default() { return field.GetValue(Activator.CreateInstance(field.DeclaringType)); }
            public override bool ShouldSerializeValue(object component) { return false; }
            public override object GetValue(object component) { return field.GetValue(component); }

            public override void SetValue(object component, object value)
            {
                field.SetValue(component, value);
                OnValueChanged(component, EventArgs.Empty);
            }
        }
    }
}
