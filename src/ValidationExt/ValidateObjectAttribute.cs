/*
 * Validates a nested object held in a property. It takes the first error from IValidatableObject,
 * or else from IDataErrorInfo, and the property is valid when no message is found.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace EFCore.ValidationExt {
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
	public class ValidateObjectAttribute : ValidationAttribute {
		public override bool IsValid(object value) {
			// Cleared first so a message from an earlier call does not make this value fail.
			ErrorMessage = null;
			if (value is IValidatableObject) {
				var lErrors = (value as IValidatableObject).Validate(new System.ComponentModel.DataAnnotations.ValidationContext(value,null,null));
				if (lErrors.FirstOrDefault()!=null)
					ErrorMessage = lErrors.FirstOrDefault().ErrorMessage;
			}
			if ((ErrorMessage == null) && value is System.ComponentModel.IDataErrorInfo) {
				ErrorMessage = (value as System.ComponentModel.IDataErrorInfo).Error;
				if (string.IsNullOrEmpty(ErrorMessage))
					value.GetType().GetProperties().FirstOrDefault(t => {
						ErrorMessage = (value as System.ComponentModel.IDataErrorInfo)[t.Name];
						if (!string.IsNullOrEmpty(ErrorMessage))
							ErrorMessage = string.Format("{0}: {1}", t.GetDisplayName(), ErrorMessage);
						return !string.IsNullOrEmpty(ErrorMessage);
					});
			}
			return string.IsNullOrEmpty(ErrorMessage);
		}
	}
}
