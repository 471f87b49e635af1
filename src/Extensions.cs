using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace VelraTro
{
    public static class Extensions
    {
        private static readonly Type[] SimpleTypes =
        {
            typeof(string), typeof(decimal), typeof(Guid), typeof(DateTime), typeof(DateTimeOffset),
            typeof(TimeSpan), typeof(DateOnly), typeof(TimeOnly)
        };

        /// <summary>
        /// True for primitives, enums, string, decimal, Guid, the date and time types, and their
        /// nullables.
        /// </summary>
        public static bool IsSimpleType(this Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || SimpleTypes.Contains(type);
        }

        /// <summary>
        /// True when the type implements (or derives from) T.
        /// </summary>
        public static bool Implemented<T>(this Type type)
        {
            return typeof(T).IsAssignableFrom(type);
        }

        /// <summary>
        /// Sets the public property whose name matches case-insensitively, converting the value
        /// to the property's type.
        /// </summary>
        public static void SetValue(this object obj, string name, object value)
        {
            var property = obj.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property == null)
                return;

            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            if (value != null && !type.IsInstanceOfType(value))
            {
                value = type == typeof(string) ? value.ToString()
                    : value is IConvertible && typeof(IConvertible).IsAssignableFrom(type) && !type.IsEnum ? Convert.ChangeType(value, type, CultureInfo.InvariantCulture)
                    : TypeDescriptor.GetConverter(type).ConvertFrom(null, CultureInfo.InvariantCulture, value.ToString());
            }
            property.SetValue(obj, value);
        }

        /// <summary>
        /// True for null or a sequence with no items.
        /// </summary>
        public static bool IsEmpty<T>(this IEnumerable<T> source)
        {
            return source == null || !source.Any();
        }
    }
}
