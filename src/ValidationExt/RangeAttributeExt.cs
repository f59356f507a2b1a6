/*
 * Property validator that checks a numeric value against a range, inclusive or exclusive. When a
 * domain id is given and the object being validated is a CustomEFObject, both bounds are first
 * converted by that object's GetMeasured, so the limits follow its measurement context.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace EFCore.ValidationExt {
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
	public class RangeAttributeExt : ValidationAttribute {
		double min;
		double max;
		long domainId;
		bool excludeMinMax;

		public RangeAttributeExt(double aMin, double aMax, long aDomainId, bool aExcludeMinMax) {			
			domainId = aDomainId;
			excludeMinMax = aExcludeMinMax;
			min = aMin;
			max = aMax;
		}

		protected override ValidationResult IsValid(object value, ValidationContext validationContext) {
			double val = Convert.ToDouble(value);
			var obj = validationContext.ObjectInstance as EFCore.CustomEFObject;
			// A domainId of -1, or an object that is not a CustomEFObject, uses the raw bounds;
			// otherwise both bounds are converted through GetMeasured before comparing.
			var lMin = (domainId != -1 && obj != null) ? obj.GetMeasured(min, domainId) : min;
			var lMax = (domainId != -1 && obj != null) ? obj.GetMeasured(max, domainId) : max;

			// With min 0 and max 10, exclusive mode rejects 0 and 10 but accepts 5, while
			// inclusive mode accepts 0 and 10; either failure gives the same message naming the
			// converted bounds.
			if (excludeMinMax)
				if (val > lMin && val < lMax)
					return null;
				else
					return new ValidationResult(string.Format(Properties.Resources.ValueMustBeGreaterThanAndLessThan, lMin, lMax), new string[] { validationContext.MemberName });
			else
				if (val >= lMin && val <= lMax)
					return null;
				else
					return new ValidationResult(string.Format(Properties.Resources.ValueMustBeGreaterThanAndLessThan, lMin, lMax), new string[] { validationContext.MemberName });
		}
        }
}
