/*
 * Declares a member-less attribute, allowed once per property, with Inherited set.
 */
using System;

namespace EFCore
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class NotImportableAttribute : Attribute
    {

    }
}
