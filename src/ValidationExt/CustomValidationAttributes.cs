/*
 * Two property validation attributes check a value against a lower limit: the first lets a value
 * equal to the limit pass, the second does not. When built with a domain id, the limit is a double
 * that UnitSystem.FromSource converts into the current unit system before comparing, if
 * CoreContext has one. Both return success without checking while
 * CustomEFObject.ValidatingByContext is set. On failure the message comes from ErrorMessage, then
 * from the resource name, then from a default resource format that embeds the limit.
 */
using System;
using System.ComponentModel.DataAnnotations;
using EFCore.Properties;

namespace EFCore.ValidationExt
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class GreaterThanOrEqualAttribute : ValidationAttribute
    {
        public GreaterThanOrEqualAttribute(object aLimit)
        {
            limit = aLimit;
        }

        /// <summary>
        /// The limit is stored as a boxed double, which the (double) cast in IsValid needs when
        /// conversion applies.
        /// </summary>
        public GreaterThanOrEqualAttribute(double aLimit, long aDomainId)
        {
            limit = aLimit;
            domainID = aDomainId;
        }

        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            if (CustomEFObject.ValidatingByContext) { return ValidationResult.Success; }

            var localizedLimit = limit;
            // With no domain id or no current unit system, the raw limit is compared.
            if (domainID != -1 && CoreContext.CurrentUnitSystem != null)
            {
                localizedLimit = UnitSystem.FromSource((double)limit, domainID);
            }
            // CompareTo is called on the limit, so limit <= value passes: with limit 0, values 0
            // and 5 pass and -1 fails. The limit's type must match the value's, because
            // double.CompareTo throws when given a boxed int.
            if (((IComparable)localizedLimit).CompareTo(value) <= 0)
            {
                return ValidationResult.Success;
            }
            else if (ErrorMessage == null)
            {
                // ErrorMessageString resolves the resource text, and this result carries no member
                // names.
                if (!String.IsNullOrEmpty(ErrorMessageResourceName))
                {
                    return new ValidationResult(ErrorMessageString);
                }
                
                // The display name is set on the context, but the default message formats only the
                // limit.
                validationContext.DisplayName = CoreExtensions.GetDisplayName(validationContext.ObjectType, validationContext.MemberName);
                return new ValidationResult(string.Format(Resources.ValueMustGTh_F1, localizedLimit.ToString()), new[] { validationContext.MemberName });
            }
            else
            {
                return new ValidationResult(ErrorMessage, new[] { validationContext.MemberName });
            }
        }

        object limit;

        /// <summary>
        /// -1 means no unit conversion.
        /// </summary>
        long domainID = -1;
    }

    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class GreaterThanAttribute : ValidationAttribute
    {
        public GreaterThanAttribute(object aLimit)
        {
            limit = aLimit;
        }

        public GreaterThanAttribute(double aLimit, long aDomainId)
        {
            limit = aLimit;
            domainID = aDomainId;
        }

        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            if (CustomEFObject.ValidatingByContext) { return ValidationResult.Success; }

            var localizedLimit = limit;
            if (domainID != -1 && CoreContext.CurrentUnitSystem != null)
            {
                localizedLimit = UnitSystem.FromSource((double)limit, domainID);
            }
            // This comparison is strict, so a value equal to the limit fails: with limit 0, the
            // value 0 is rejected and 0.5 passes.
            if (((IComparable)localizedLimit).CompareTo(value) < 0)
            {
                return ValidationResult.Success;
            }
            else if (ErrorMessage == null)
            {
                if (!String.IsNullOrEmpty(ErrorMessageResourceName))
                {
                    return new ValidationResult(ErrorMessageString);
                }
                
                validationContext.DisplayName = CoreExtensions.GetDisplayName(validationContext.ObjectType, validationContext.MemberName);
                // This is the same default text as the inclusive attribute.
                return new ValidationResult(string.Format(Resources.ValueMustGTh_F1, localizedLimit.ToString()), new[] { validationContext.MemberName });
            }
            else
            {
                return new ValidationResult(ErrorMessage, new[] { validationContext.MemberName });
            }
        }

        object limit;

        long domainID = -1;
    }
}
