/*
 * Entity Framework fluent configuration for the base object type that leaves its Context property
 * unmapped.
 */
using System.Data.Entity.ModelConfiguration;
using System.Data.Entity.ModelConfiguration.Configuration;

namespace EFCore.EntitiesConfiguration {
    public class CustomEFObject : EntityTypeConfiguration<EFCore.CustomEFObject> {
        public CustomEFObject() {
            Ignore(t => t.Context);        	
        }
    }
}
