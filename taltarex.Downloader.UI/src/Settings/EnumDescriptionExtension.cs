/*
 * Returns the text of the DescriptionAttribute on an enum member, falling back to the value's
 * ToString when there is none.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace taltarex.Downloader.UI.Settings
{
    public static class EnumDescriptionExtension
    {
        public static string GetDescription(this Enum value)
        {
            Type genericEnumType = value.GetType();
            // A value that matches no single named member, such as combined flags shown as "A, B",
            // yields no members, so the plain string is returned.
            MemberInfo[] memberInfo = genericEnumType.GetMember(value.ToString());
            if ((memberInfo != null && memberInfo.Length > 0))
            {
                var _attribs = memberInfo[0].GetCustomAttributes(typeof(DescriptionAttribute), false);
                if ((_attribs != null && _attribs.Length > 0))
                {
                    return ((DescriptionAttribute)_attribs[0]).Description;
                }
            }
            return value.ToString();
        }
    }
}
