/*
 * Maps a domain's entry within a unit system. Deleting the unit system cascades to its entries in
 * _Domains. The linked domain is required, the unit of measure optional, and deleting either does
 * not cascade.
 */
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration;
using System.Data.Entity.ModelConfiguration.Configuration;

namespace EFCore.EntitiesConfiguration {
    public class DomainInUS : EntityTypeConfiguration<EFCore.DomainInUS> {
        public DomainInUS() {
            HasRequired(e => e.UnitSystem).WithMany(t => t._Domains).HasForeignKey(e => e.UnitSystemId).WillCascadeOnDelete();            
            HasRequired(e => e._Domain).WithMany().HasForeignKey(e => e._DomainId).WillCascadeOnDelete(false);
            HasOptional(e => e._UOM).WithMany().HasForeignKey(e => e._UOMId).WillCascadeOnDelete(false);
        }
    }
}
