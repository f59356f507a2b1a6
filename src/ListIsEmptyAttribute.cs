/*
 * Validation attribute that passes only when the value is a list holding at least one element;
 * otherwise it reports the ListIsEmpty resource message.
 */
using EFCore.Properties;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EFCore
{
    public class ListIsEmptyAttribute : ValidationAttribute
    {
        public ListIsEmptyAttribute() : base()
        {
            ErrorMessageResourceName = "ListIsEmpty";
            ErrorMessageResourceType = typeof(Resources);
        }

        public override bool IsValid(object value)
        {
            return (value as IList).Count > 0;
        }
    }
}
