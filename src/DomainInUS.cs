/*
 * Stores one domain's unit of measure and display precision within a unit system. The foreign keys
 * and navigation properties have no fields of their own: they read and write the ownership helper
 * or a link object built in the constructor. DomainUOM limits the units offered for selection to
 * those of the domain's source measure.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq.Expressions;

namespace EFCore
{
	[Table("DomainInUSs")]
	[DisplayNameRes(typeof(Properties.Resources), "Domain")]
	public class DomainInUS : CustomEFObject
	{
		/// <summary>
		/// The helpers are built before anything else so that no property getter finds them null.
		/// </summary>
		public DomainInUS()
		{
			_UnitSystem = new EFOwnership<UnitSystem, DomainInUS>(this, ownerProperty, (t) => t.Domains);
			DomainLink = new EFLink<DomainInUS, Domain>(this, domainProperty);
			UOMLink = new DomainUOM(this);
		}

		[NotMapped]
		public EFOwnership<UnitSystem, DomainInUS> _UnitSystem { get; private set; }

		/// <summary>
		/// Together with _DomainId, this unique index lets a unit system hold at most one row per
		/// domain.
		/// </summary>
		[Index("IX_DIUS_Domain", 1, IsUnique = true)]
		public long? UnitSystemId
		{
			get { return _UnitSystem.OwnerId; }
			set { _UnitSystem.OwnerId = value; }
		}
		public UnitSystem UnitSystem
		{
			get { return _UnitSystem.Owner; }
			set { _UnitSystem.Owner = value; }
		}

		public EFLink<DomainInUS, Domain> DomainLink { get; private set; }

		[Index("IX_DIUS_Domain", 2, IsUnique = true)]
		[Browsable(false)]
		[Column("DomainId")]
		public long? _DomainId
		{
			get { return DomainLink.Id; }
			set { DomainLink.Id = value; }
		}
		/// <summary>
		/// The setter goes through OnContextLoad, so a value set by the context is stored without
		/// raising change events or recording history.
		/// </summary>
		[Browsable(false)]
		[Column("Domain")]
		public Domain _Domain
		{
			get { return DomainLink.Entity; }
			set { DomainLink.OnContextLoad(value); }
		}

		/// <summary>
		/// Assigning here goes through the link's Entity setter, so the change is recorded and
		/// raises PropertyChanged.
		/// </summary>
		[NotMapped]
		public Domain Domain
		{
			get { return _Domain; }
			set { DomainLink.Entity = value; }
		}

		[Browsable(false)]
		public int _Precision { get; set; }

		[NotMapped]
		[DisplayNameRes(typeof(Properties.Resources), "Precision")]
		public int Precision
		{
			get { return _Precision; }
			set
			{
				this.SetValue(Precision, value, (v) =>
				{
					_Precision = v;
				});
			}
		}

		[NotMapped]
		public EFLink<DomainInUS, UnitOfMeasure> UOMLink { get; set; }

		[Browsable(false)]
		[Column("UOMId")]
		public long? _UOMId
		{
			get { return UOMLink.Id; }
			set { UOMLink.Id = value; }
		}
		[Browsable(false)]
		[Column("UOM")]
		public UnitOfMeasure _UOM
		{
			get { return UOMLink.Entity; }
			set { UOMLink.OnContextLoad(value); }
		}

		[NotMapped]
		[DisplayNameRes(typeof(Properties.Resources), "UnitOfMeasure")]
		public UnitOfMeasure UOM
		{
			get { return _UOM; }
			set
			{
				this.SetValue(_UOM, value, (v) =>
				{
					UOMLink.Entity = v;
				});
			}
		}

		public override string ToString()
		{
			// When no unit is set, the symbol is formatted as an empty string.
			return string.Format(Properties.Resources.UnitPrecision_F2, UOM != null ? UOM._Symbol : string.Empty, Precision);
		}

		//Declared property should match the navigation property name
		static Expression<Func<DomainInUS, UnitSystem>> ownerProperty = (t) => t.UnitSystem;
		static Expression<Func<DomainInUS, Domain>> domainProperty = (t) => t._Domain;
	}

	public class DomainUOM : EFLink<DomainInUS, UnitOfMeasure>
	{
		public DomainUOM(DomainInUS aOwner) : base(aOwner, uomProperty)
		{
		}

		/// <summary>
		/// Returns the units of the measure that the domain's source unit belongs to, or null while
		/// the domain or its source unit is missing.
		/// </summary>
		public override System.Collections.Generic.List<UnitOfMeasure> AvailableEntities
		{
			get
			{
				if (Owner != null && Owner._Domain != null && Owner._Domain._SourceUOM != null)
					return Owner._Domain._SourceUOM.Measure.Units;
				return null;
			}
		}

		static Expression<Func<DomainInUS, UnitOfMeasure>> uomProperty = (t) => t._UOM;
	}
}
