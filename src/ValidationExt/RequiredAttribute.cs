/*
 * Standard required check whose error message comes from the ValueIsRequired resource.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace EFCore.ValidationExt {
	[AttributeUsage(AttributeTargets.Property,AllowMultiple=false)]
	public class RequiredAttribute : System.ComponentModel.DataAnnotations.RequiredAttribute {
		public RequiredAttribute() {
            ErrorMessageResourceName = "ValueIsRequired";
            ErrorMessageResourceType = typeof(EFCore.Properties.Resources);			
		}
	}
}
