using System;
using System.Reflection;

namespace HSUtils
{
    /// <summary> The string that stands for an enum value, read back with ToStringValue(). </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class StringValueAttribute : Attribute
    {
        public string Value { get; }

        public StringValueAttribute(string value)
        {
            Value = value;
        }
    }

    public static class StringValueExtensions
    {
        /// <summary> Gets the StringValue of an enum value, or its name where it has none. </summary>
        public static string ToStringValue(this Enum value)
        {
            FieldInfo field = value.GetType().GetField(value.ToString());
            StringValueAttribute attribute = field?.GetCustomAttribute<StringValueAttribute>();

            return (attribute != null ? attribute.Value : value.ToString());
        }
    }
}
