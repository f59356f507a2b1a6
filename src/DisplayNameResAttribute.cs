using System;
using System.ComponentModel;
using System.Reflection;

namespace EFCore
{
    /// <summary>
    /// Display name taken from the string property aResourceName of the resource class aResourceType,
    /// read in the culture current when the attribute is fetched.
    /// </summary>
    public class DisplayNameResAttribute : DisplayNameAttribute
    {
        public DisplayNameResAttribute(Type aResourceType, string aResourceName)
            : base((string)aResourceType.GetProperty(aResourceName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(null, null))
        {
        }
    }
}
