/*
 * Entity for a unit system that picks, for each domain, the unit in which values of that domain
 * are shown. Each DomainInUS mapping pairs a domain with a unit. ToSource and FromSource convert a
 * value between that unit and the domain's source unit by way of the base unit, using
 * CoreContext.CurrentUnitSystem when no system is passed. GetProperties describes each mapped
 * domain as a read-only DomainPI, so code walking properties sees one entry per domain. USDomains
 * is the mapping list type and reports AllowNew and AllowRemove as false.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace EFCore
{  
  [Table("UnitSystems")]
  [DisplayNameRes(typeof(Properties.Resources), "UnitSystem")]
  public class UnitSystem : CustomEFObject
  {
    private static Expression<Func<UnitSystem, ICollection<DomainInUS>>> domainsProperty = t => t._Domains;
    
    public UnitSystem()
      : base()
    {
      // The setter points each mapping back at this unit system.
      _Domains = new USDomains(this, domainsProperty, (t, v) => t.UnitSystem = v);
    }
    
    [Browsable(false), MaxLength(450), Required, Index("IX_UnitSystem_Name", IsUnique = true)]
    public string _Name { get; set; }
    
    [Browsable(false)]
    public string _Comment { get; set; }

    [NotMapped, DisplayNameRes(typeof(Properties.Resources), "Name")]
    public string Name { get { return _Name; } set { _Name = value; } }
    
    [NotMapped, DisplayNameRes(typeof(Properties.Resources), "Comment")]
    public string Comment { get { return _Comment; } set { _Comment = value; } }

    [Browsable(false), ImportReplace()]
    public USDomains _Domains { get; private set; }
    
    [NotMapped]
    public USDomains Domains { get { _Domains.LoadData(); return _Domains; } }

    public override void FillNew()
    {
      base.FillNew();
      // Each domain of the context gets a mapping that starts on the domain's source unit, so a
      // new system initially converts without changing values. Without a context, no mappings are
      // made.
      if (Context != null)
        foreach (Domain lDomain in Context.Domains)
        {
          DomainInUS lNewDomain = Domains.Add(true);
          lNewDomain._Domain = lDomain;
          lNewDomain._UOM = lDomain._SourceUOM;
        }
    }

    public static double ToSource(double aValue, long aDomain)
    {
      return ToSource(aValue, aDomain, CoreContext.CurrentUnitSystem);
    }

    public static double ToSource(double aValue, long aDomain, UnitSystem aUnitSystem)
    {
      // With no unit system or no mapping for the domain, the value comes back unchanged; aDomain
      // is compared with the domain's _SystemId.
      if (aUnitSystem != null)
      {
        DomainInUS lDomainInUS = 
         aUnitSystem.Domains.FirstOrDefault(t => t._Domain._SystemId == aDomain);
        if (lDomainInUS != null)
        {
          // From the system's unit to base, then from base to the source unit; this direction does
          // no rounding.
          aValue = lDomainInUS._UOM.ToBase(aValue);
          aValue = lDomainInUS._Domain._SourceUOM.FromBase(aValue);
        }
      }
      return aValue;
    }
    
    public static double FromSource(double aValue, long aDomain)
    {
      return FromSource(aValue, aDomain, CoreContext.CurrentUnitSystem);
    }
    
    public static double FromSource(double aValue, long aDomain, UnitSystem aUnitSystem)
    {
      if (aUnitSystem != null)
      {
        DomainInUS lDomainInUS = 
         aUnitSystem.Domains.FirstOrDefault(t => t._Domain._SystemId == aDomain);
        if (lDomainInUS != null)
        {
          aValue = lDomainInUS._Domain._SourceUOM.ToBase(aValue);
          aValue = lDomainInUS._UOM.FromBase(aValue);
          // Only this direction rounds, to the mapping's Precision digits with Math.Round's
          // default midpoint-to-even rule: 2.125 at precision 2 gives 2.12.
          aValue = Math.Round(aValue, lDomainInUS.Precision);        
        }
      }
      return aValue;
    }
    
    public override string ToString()
    {
      return Name;
    }

    public override PropertyInfo[] GetProperties()
    {
      List<PropertyInfo> lResult = new List<PropertyInfo>();
      // One pseudo property per mapping, named after its domain.
      foreach (DomainInUS lMapping in Domains)
        lResult.Add(new DomainPI(lMapping.Domain));
      return lResult.ToArray();
    }
      
    /// <summary>
    /// Property descriptor with no backing member: reads look the mapping up by the domain's
    /// _SystemId, and CanWrite reports false.
    /// </summary>
    internal class DomainPI : PropertyInfo
    {
      private Domain domain;
      
      internal DomainPI(Domain aDomain)
      {
        domain = aDomain;
      }
      
      public override PropertyAttributes Attributes
      {
        get { throw new NotImplementedException(); }
      }

      public override bool CanRead
      {
        get { return true; }
      }

      public override bool CanWrite
      {
        get { return false; }
      }

      public override Type DeclaringType
      {
        get { return typeof(UnitSystem); }
      }

      public override string Name
      {
        get { return domain.Name; }
      }

      public override Type PropertyType
      {
        get { return typeof(DomainInUS); }
      }

      public override Type ReflectedType
      {
        get { throw new NotImplementedException(); }
      }

      public override MethodInfo[] GetAccessors(bool nonPublic)
      {
        throw new NotImplementedException();
      }

      public override object[] GetCustomAttributes(bool inherit)
      {
        throw new NotImplementedException();
      }

      public override object[] GetCustomAttributes(Type attributeType, bool inherit)
      {
        // Returns an empty array, so attribute lookups by type report none.
        return new Object[0];
      }

      public override MethodInfo GetGetMethod(bool nonPublic)
      {
        throw new NotImplementedException();
      }

      public override ParameterInfo[] GetIndexParameters()
      {
        throw new NotImplementedException();
      }

      public override MethodInfo GetSetMethod(bool nonPublic)
      {
        throw new NotImplementedException();
      }

      public override object GetValue(object obj, BindingFlags invokeAttr, Binder binder, object[] index, CultureInfo culture)
      {
        // Matched by _SystemId rather than by reference; null when the system has no mapping for
        // that domain.
        return (obj as UnitSystem).Domains.FirstOrDefault(t => t.Domain._SystemId == domain._SystemId);
      }

      public override bool IsDefined(Type attributeType, bool inherit)
      {
        throw new NotImplementedException();
      }

      public override void SetValue(object obj, object value, BindingFlags invokeAttr, Binder binder, object[] index, CultureInfo culture)
      {
        throw new NotImplementedException();
      }
    }
  }
   
  /// <summary>
  /// Mapping list of a unit system; binding reports adding and removal as not allowed, so bound
  /// lists offer neither.
  /// </summary>
  public class USDomains : EFList<UnitSystem, DomainInUS>
  {
    public USDomains(UnitSystem aOwner, Expression<Func<UnitSystem, ICollection<DomainInUS>>> aChildsProperty, Action<DomainInUS, UnitSystem> aSetter)
      : base(aOwner, aChildsProperty, aSetter)
    {
    }
    
    public override bool AllowNew
    {
      get
      {
        return false;
      }
    }

    public override bool AllowRemove
    {
      get
      {
        return false;
      }
    }
  }
}
