using System;
using System.Reflection;

namespace HSUtils
{
    /// <summary>
    /// Text attached to an enum member, read back with ToStringValue and mapped back with ToEnum.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class StringValueAttribute : Attribute
    {
        public string StringValue { get; }

        public StringValueAttribute(string value)
        {
            StringValue = value;
        }
    }

    public static class EnumExtensions
    {
        /// <summary>
        /// The [StringValue] text of the member, or its name when it has none.
        /// </summary>
        public static string ToStringValue(this Enum value)
        {
            FieldInfo field = value.GetType().GetField(value.ToString());
            StringValueAttribute attr = field?.GetCustomAttribute<StringValueAttribute>();
            return attr?.StringValue ?? value.ToString();
        }

        /// <summary>
        /// The member whose [StringValue] text, name or number matches the string (case ignored);
        /// default(T) when none does.
        /// </summary>
        public static T ToEnum<T>(this string value) where T : struct, Enum
        {
            if (string.IsNullOrWhiteSpace(value))
                return default(T);
            foreach (FieldInfo field in typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                StringValueAttribute attr = field.GetCustomAttribute<StringValueAttribute>();
                if (attr != null && string.Equals(attr.StringValue, value.Trim(), StringComparison.OrdinalIgnoreCase))
                    return (T)field.GetValue(null);
            }
            T result;
            if (Enum.TryParse(value.Trim(), true, out result))
                return result;
            return default(T);
        }
    }
}
