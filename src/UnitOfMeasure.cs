/*
 * Entity for one unit of a Measure, converting values to and from the measure's base unit with the
 * fractional linear formula base = (A + B·x) / (C + D·x). The underscore properties are the mapped
 * columns, and the NotMapped wrappers of the same names route writes through SetValue for binding
 * and display. The owning measure is held by an EFOwnership, which also supplies MeasureId.
 * Validate rejects factor sets that divide by zero at x = 1 or make the result ignore x.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq.Expressions;

namespace EFCore
{
  [Table("UnitOfMeasures")]
  [DisplayNameRes(typeof(Properties.Resources), "UnitOfMeasure")]
  public class UnitOfMeasure : CustomEFObject, IValidatableObject
  {
    private static Expression<Func<UnitOfMeasure, Measure>> ownerProperty = t => t.Measure;

    public UnitOfMeasure()
      : base()
    {
      _Measure = new EFOwnership<Measure, UnitOfMeasure>(this, ownerProperty, t => t.Units);
    }
    
    [Browsable(false), MaxLength(450), Index("IX_OUM_Name", 1, IsUnique = true)]
    public string _Name { get; set; }
    
    [NotMapped, DisplayNameRes(typeof(Properties.Resources), "Name"), Required]
    public string Name { get { return _Name; } set { SetValue(_Name, value, v => _Name = v);} }
    
    [Browsable(false)]
    public string _Symbol { get; set; }

    [NotMapped, DisplayNameRes(typeof(Properties.Resources), "Symbol"), Required]
    public string Symbol { get { return _Symbol; } set { SetValue(_Symbol, value, v => _Symbol = v); } }
    
    public double _Factor_A { get; set; }
    
    [NotMapped, DisplayNameRes(typeof(Properties.Resources), "FactorA")]
    public double Factor_A { get { return _Factor_A; } set { SetValue(_Factor_A, value, v => _Factor_A = v); } }        

    public double _Factor_B { get; set; }

    [NotMapped, DisplayNameRes(typeof(Properties.Resources), "FactorB")]
    public double Factor_B { get { return _Factor_B; } set { SetValue(_Factor_B, value, v => _Factor_B = v); } }

    public double _Factor_C { get; set; }

    [NotMapped, DisplayNameRes(typeof(Properties.Resources), "FactorC")]
    public double Factor_C { get { return _Factor_C; } set { SetValue(_Factor_C, value, v => _Factor_C = v); } }

    public double _Factor_D { get; set; }

    [NotMapped, DisplayNameRes(typeof(Properties.Resources), "FactorD")]
    public double Factor_D { get { return _Factor_D; } set { SetValue(_Factor_D, value, v => _Factor_D = v); } }
    
    public bool _Base { get; set; }

    /// <summary>
    /// Together with _Name as column 1 this forms a unique index, so a unit name may repeat only
    /// across different measures.
    /// </summary>
    [Index("IX_OUM_Name", 2, IsUnique = true)]
    public Nullable<long> MeasureId 
    { 
      get { return _Measure.OwnerId; }
      set { _Measure.OwnerId = value; }
    }  

    public EFOwnership<Measure, UnitOfMeasure> _Measure { get; private set; }

    public Measure Measure
    {
      get { return _Measure.Owner; }
      set { _Measure.Owner = value; }
    }


    public double ToBase(double aValue)
    {
      // Example: A=0, B=1000, C=1, D=0 gives ToBase(2) = (0 + 2000) / 1 = 2000.
      double lDenominator = _Factor_C + _Factor_D * aValue;
      return (_Factor_A + _Factor_B * aValue) / lDenominator;
    }

    public double FromBase(double aValue)
    {
      // Inverse of ToBase, solved from y·(C + D·x) = A + B·x; with the factors above,
      // FromBase(2000) = (0 − 2000) / (−1000) = 2.
      double lDenominator = - _Factor_B + _Factor_D * aValue;
      return (_Factor_A - _Factor_C * aValue) / lDenominator;
    }

    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
      List<ValidationResult> lResult = new List<ValidationResult>();
      // Both denominators are checked only at value 1, so other inputs can still make them zero
      // when D is nonzero.
      double lNumerator = - _Factor_B + _Factor_D * 1;
      double lDenominator = _Factor_C + _Factor_D * 1;
      if (lNumerator == 0)
        lResult.Add(new ValidationResult(Properties.Resources.NumeratorOfFormulaConversionEqualZero));
      if (lDenominator == 0)
        lResult.Add(new ValidationResult(Properties.Resources.DenominatorOfFormulaConversionEqualZero));
      // With B and D both zero, the result would not depend on the input value.
      if ((_Factor_B == 0) && (_Factor_D == 0))
        lResult.Add(new ValidationResult(Properties.Resources.OneOfFactorsBandDMustBeNotEqualZero));
      return lResult;
    }
  }
}
