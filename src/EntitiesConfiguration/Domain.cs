/*
 * Maps Domain's optional source unit of measure through _SourceUOMId, and deleting that unit does
 * not cascade to domains.
 */
using System.Data.Entity.ModelConfiguration;
using System.Data.Entity.ModelConfiguration.Configuration;

namespace EFCore.EntitiesConfiguration {
    public class Domain:EntityTypeConfiguration<EFCore.Domain> {
        public Domain() {
            HasOptional(t => t._SourceUOM).WithMany().HasForeignKey(e=>e._SourceUOMId).WillCascadeOnDelete(false);
        } 
    }
}
