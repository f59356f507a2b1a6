/*
 * Manages an optional single child of an owner entity. Child is loaded lazily through Entity
 * Framework and kept in a field. AddChild creates, initialises and registers the child, with
 * setter linking it back to the owner. DeleteChild only asks the context to remove it. ReadFrom
 * copies a source child into a new child.
 */
namespace EFCore
{
	using System;
	using System.Linq.Expressions;
	using System.Data.Entity;
	using System.Data.Entity.Infrastructure;
	using EFCore.Properties;
	/// <summary>
	/// Хозяйин/объект. В этом случае хозяин может существовать без объекта, если определить этот хозяин создают
	/// объекты только одного типа, в особенности типа объекта
	/// </summary>
	public class EFOneToOne<Entity1, Entity2>
		where Entity1 : CustomEFObject
		where Entity2 : CustomEFObject, new()
	{
		private Entity1 owner;
		private Entity2 child;
        private bool loading;
		Action<Entity2, Entity1> setter;
		Expression<Func<Entity1, Entity2>> childProperty;

		public EFOneToOne(Entity1 aOwner, Expression<Func<Entity1, Entity2>> aChildProperty, Action<Entity2, Entity1> aSetter)
		{
			owner = aOwner;
			childProperty = aChildProperty;
			setter = aSetter;
		}

		public Entity2 Child
		{
			get
			{
				// Lazy loading needs a stored owner (Id not 0) with a context. The loading flag
				// blocks re-entry while Load runs.
				if (!loading && owner.Id != 0 && owner.Context != null)
				{
					if (child == null)
					{
						if (owner.Context.IsMapped(typeof(Entity2)))
						{
                            loading = true;
                            try
                            {
                                DbEntityEntry<Entity1> lEntry = owner.Context.Entry(owner);
                                // Loading is attempted only for owners tracked as stored rows.
                                if (lEntry.State == EntityState.Unchanged || lEntry.State == EntityState.Modified)
                                {
                                    owner.Context.Entry(owner).Reference(childProperty).Load();
                                }
                            }
                            finally
                            { 
                                loading = false;
                            }
						}
					}
				}
				// The field is returned, so a load shows up here only if it assigned Child through
				// the setter.
				return child;
			}
			set
			{
				child = value;
			}
		}

		public bool Loaded
		{
			get
			{
				// Asks Entity Framework directly. owner.Context must be set.
				return owner.Context.Entry(owner).Reference(childProperty).IsLoaded;
			}
		}

		public void AddChild()
		{
			// Reading Child may first load a stored child, so an existing database row also blocks
			// a second child.
			if (Child != null)
				throw new Exception(Resources.ChildAlreadyExist);
			child = new Entity2();
			child.FillNew();
			if (setter != null)
				setter(child, owner);
			if (owner.Context != null)
			{
				owner.Context.Set<Entity2>().Add(child);
			}
		}

		public void DeleteChild()
		{
			if (Child != null)
			{
				if (owner.Context != null)
				{
					// Only the context's set is told to remove it. The child field keeps its
					// value.
					owner.Context.Set<Entity2>().Remove(Child);
				}
			}
		}

		public void ReadFrom(EFOneToOne<Entity1, Entity2> aSource, ReadContext aLinksSource)
		{
			// Nothing is copied when the source has no child. If this side already has one,
			// AddChild throws.
			if (aSource.Child != null)
			{
				// создать дочерний объект
				AddChild();
				Child.ReadFrom(aSource.Child, aLinksSource);
			}
		}
	}
}
