using System;
using System.Reflection;

namespace Zenvitor.Infrastructure.Extension
{
    /// <summary>
    /// Reflection helpers that look members up by name at run time.
    /// </summary>
    public static class RuntimeExt
    {
        /// <summary>
        /// The value of the type's static property (public or not) with that name, read with the
        /// index arguments; null when the type has no such property.
        /// </summary>
        public static object InvokeStaticGetProperty(string propertyName, Type type, object[] index)
        {
            PropertyInfo property = type.GetProperty(propertyName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            return property == null ? null : property.GetValue(null, index);
        }
    }
}
