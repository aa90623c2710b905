// Stand-in for the extension methods that older NewLife.Core releases offered through namespace
// System; they hand on to NewLife.StringHelper and NewLife.EnumHelper of NewLife.Core 12.
namespace System
{
    public static class StringHelper
    {
        public static bool IsNullOrEmpty(this string value)
        {
            return NewLife.StringHelper.IsNullOrEmpty(value);
        }
    }

    public static class EnumHelper
    {
        public static string GetDescription(this Enum value)
        {
            return NewLife.EnumHelper.GetDescription(value);
        }
    }
}
