/*
 * Maps each unit of measure to its required Measure through MeasureId, so deleting a Measure
 * cascades to its _Units.
 */
using System.Data.Entity.ModelConfiguration;
using System.Data.Entity.ModelConfiguration.Configuration;

namespace EFCore.EntitiesConfiguration {
    public class UnitOfMeasure : EntityTypeConfiguration<EFCore.UnitOfMeasure> {
        public UnitOfMeasure() {
            HasRequired(e => e.Measure).WithMany(t => t._Units).HasForeignKey(e => e.MeasureId).WillCascadeOnDelete();
        }
    }
}
