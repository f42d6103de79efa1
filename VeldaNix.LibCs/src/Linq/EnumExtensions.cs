using System;
using System.ComponentModel;
using System.Reflection;

namespace VeldaNix.LibCs.Linq
{
    public static class EnumExtensions
    {
        /// <summary>The [Description] of the enum value, or its name when it has none.</summary>
        public static string GetEnumDescriptionOrName(this Enum value)
        {
            string name = value.ToString();
            FieldInfo field = value.GetType().GetField(name);
            DescriptionAttribute description = field == null ? null : field.GetCustomAttribute<DescriptionAttribute>();
            return description != null ? description.Description : name;
        }
    }
}
