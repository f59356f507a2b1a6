/*
 * Entity for the Measures table: a named measure that owns its units of measure. The unit list is
 * an EFList whose setter points each added unit back at this measure; Units loads it before
 * returning it, and BaseUnit picks the unit flagged _Base.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Linq.Expressions;

namespace EFCore
{
  [Table("Measures")]
  public class Measure : CustomEFObject, ISystem
  {
    private static Expression<Func<Measure, ICollection<UnitOfMeasure>>> unitsProperty = t => t._Units;
    private UnitOfMeasure baseUnit;
    
    public Measure()
      : base()
    {
      _Units = new EFList<Measure, UnitOfMeasure>(this, unitsProperty, (t, v) => t.Measure = v);
    }

    [Index("IX_Measure_Name", IsUnique = true), MaxLength(450), Required]
    public string _Name { get; set; }
    
    public string _Comment { get; set; }

    public long _SystemId { get; set; }
    
    [Browsable(false)]
    public EFList<Measure, UnitOfMeasure> _Units { get; private set; }
    
    [NotMapped]
    public EFList<Measure, UnitOfMeasure> Units { get { _Units.LoadData(); return _Units;} }

    [NotMapped]
    public UnitOfMeasure BaseUnit
    {
      get
      {
        // Cached once found; while no unit has _Base set, null is not cached and the search
        // repeats on every read.
        if (baseUnit == null)
          baseUnit = Units.FirstOrDefault(t => t._Base);
        return baseUnit; 
      }
    }

    public override string ToString()
    {
      return _Name;
    }
  }
}
