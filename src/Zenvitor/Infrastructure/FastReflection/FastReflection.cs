using System;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;

namespace Zenvitor.Infrastructure.FastReflection
{
    /// <summary>
    /// Reads and writes properties and fields through delegates compiled once per member and
    /// cached, instead of reflection on every call. A null instance reaches a static member.
    /// </summary>
    public static class FastReflectionExtension
    {
        private static readonly ConcurrentDictionary<MemberInfo, Func<object, object>> Getters = new ConcurrentDictionary<MemberInfo, Func<object, object>>();
        private static readonly ConcurrentDictionary<PropertyInfo, Action<object, object>> Setters = new ConcurrentDictionary<PropertyInfo, Action<object, object>>();

        /// <summary>
        /// The property's value on the instance (null for a static property).
        /// </summary>
        public static object FastGetValue(this PropertyInfo property, object instance)
        {
            return Getters.GetOrAdd(property, member => CompileGetter(member, property.GetGetMethod(true).IsStatic))(instance);
        }

        /// <summary>
        /// The field's value on the instance (null for a static field).
        /// </summary>
        public static object FastGetValue(this FieldInfo field, object instance)
        {
            return Getters.GetOrAdd(field, member => CompileGetter(member, field.IsStatic))(instance);
        }

        /// <summary>
        /// Sets the property on the instance (null for a static property) to the value, which must
        /// be of the property's type.
        /// </summary>
        public static void FastSetValue(this PropertyInfo property, object instance, object value)
        {
            Setters.GetOrAdd(property, CompileSetter)(instance, value);
        }

        private static Func<object, object> CompileGetter(MemberInfo member, bool isStatic)
        {
            ParameterExpression instance = Expression.Parameter(typeof(object), "instance");
            Expression target = isStatic ? null : Expression.Convert(instance, member.DeclaringType);
            Expression body = Expression.Convert(Expression.MakeMemberAccess(target, member), typeof(object));
            return Expression.Lambda<Func<object, object>>(body, instance).Compile();
        }

        private static Action<object, object> CompileSetter(PropertyInfo property)
        {
            ParameterExpression instance = Expression.Parameter(typeof(object), "instance");
            ParameterExpression value = Expression.Parameter(typeof(object), "value");
            MethodInfo setter = property.GetSetMethod(true);
            Expression target = setter.IsStatic ? null : Expression.Convert(instance, property.DeclaringType);
            Expression body = Expression.Call(target, setter, Expression.Convert(value, property.PropertyType));
            return Expression.Lambda<Action<object, object>>(body, instance, value).Compile();
        }
    }
}
