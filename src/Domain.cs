/*
 * Defines the Domains entity, which has a unique name, a system id and an optional source unit of
 * measure. Both the foreign-key property _SourceUOMId and the navigation property _SourceUOM store
 * nothing of their own. They read and write through one EFLink, so the id and the object stay in
 * one place. The static GetCurrentOUMSymbol returns the unit symbol to show for a domain id.
 */
namespace EFCore
{
	using System;
	using System.Linq;
	using System.ComponentModel;
	using System.ComponentModel.DataAnnotations.Schema;
	using System.ComponentModel.DataAnnotations;
	using EFCore.Properties;
	using System.Linq.Expressions;
	using System.Data.Entity;

	[Table("Domains")]
	public class Domain : CustomEFObject, ISystem
	{
		public Domain()
		{
			// The static uomProperty is initialised before any instance exists, so the link always
			// gets a non-null expression. It is built here so that the mapped properties that
			// forward to it work from construction on.
			SourceUOMLink = new EFLink<Domain, UnitOfMeasure>(this, uomProperty);
		}

		#region Name: String

		/// <summary>
		/// Name
		/// </summary>
		[MaxLength(450)]
		[Index("IX_Domain_Name", IsUnique = true)]
		[Browsable(false)]
		public string _Name { get; set; }

		/// <summary>
		/// Name
		/// </summary>
		[NotMapped]
		[DisplayName("Name")]
		public string Name
		{
			get
			{
				return _Name; 
			}
			set
			{
				_Name = value;
			}
		}	
		
		#endregion

		#region SystemId : long

		/// <summary>
		/// SystemId
		/// </summary>
		[Browsable(false)]
		public long _SystemId { get; set; }
		
		#endregion

		#region SourceUOMId : long?
		
		/// <summary>
		/// Связь на объект типа UnitOfMeasure
		/// </summary>
		public EFLink<Domain, UnitOfMeasure> SourceUOMLink { get; set; }

		/// <summary>
		/// Id связанного объекта типа UnitOfMeasure
		/// </summary>
		[Column("SourceUOMId")]
		public long? _SourceUOMId
		{
			get
			{
				// The stored id lives in the link, so this column and the linked object read one
				// shared value.
				return SourceUOMLink.Id;
			}
			set
			{
				SourceUOMLink.Id = value;
			}
		}

		private static Expression<Func<Domain, UnitOfMeasure>> uomProperty = t => t._SourceUOM;
		#endregion

		#region SourceUOM : UOM

		/// <summary>
		/// Связанный объект
		/// </summary>
		[Column("SourceUOM")]
		public UnitOfMeasure _SourceUOM
		{
			get
			{
				return SourceUOMLink.Entity;
			}
			set
			{
				// Assignments to this mapped property go through OnContextLoad. Code that sets
				// SourceUOM goes through the link's Entity setter instead.
				SourceUOMLink.OnContextLoad(value);
			}
		}

		/// <summary>
		/// Связь на объект типа UOM. 
		/// </summary>
		[NotMapped]
		public UnitOfMeasure SourceUOM
		{
			get
			{
				return _SourceUOM;
			}
			set
			{
				SourceUOMLink.Entity = value;
			}
		}
		
		#endregion

		/// <summary>
		/// If a current unit system exists, only its domain mapping is used, matched by _SystemId,
		/// and the context is not consulted even when no entry matches. Otherwise the domain's own
		/// source unit is read from aContext. An empty string is returned when nothing matches or
		/// when both sources are null.
		/// </summary>
		public static string GetCurrentOUMSymbol(CoreContext aContext, long aDomainId)
		{
			if (CoreContext.CurrentUnitSystem != null)
			{
				DomainInUS lDomainInUS = CoreContext.CurrentUnitSystem.Domains.FirstOrDefault(t => t._Domain._SystemId == aDomainId);
				if (lDomainInUS != null)
					return lDomainInUS._UOM.Symbol;
			}
			else 
				if (aContext != null)
			{
				Domain lDomain = aContext.Domains.FirstOrDefault(t => t._SystemId == aDomainId);
				if (lDomain != null && lDomain._SourceUOM != null)
					return lDomain._SourceUOM.Symbol;
			}
			return String.Empty;
		}
	}
}
