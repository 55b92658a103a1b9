using System.ComponentModel;
using System.Reflection;

namespace TALDANIX.Check.Common.Helpers
{
    /// <summary>
    /// Reads the DescriptionAttribute of an enum value, falling back to its name.
    /// </summary>
    public static class EnumHelper<T> where T : struct, Enum
    {
        public static string GetDescription(T value)
        {
            string name = value.ToString();
            return typeof(T).GetField(name)?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? name;
        }
    }
}
