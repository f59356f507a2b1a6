/*
 * Holds a nullable id and a reference from an owner entity to another entity, and keeps them in
 * step. The Entity getter loads the reference from the owner's context on demand. A caller's
 * assignment runs through the modification history, while a context load writes the field
 * directly.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace EFCore
{
	public class EFLink<Entity1, Entity2> : INotifyPropertyChanged
		where Entity1 : CustomEFObject
		where Entity2 : CustomEFObject
	{
		long? id;
		/// <summary>
		/// Static, so it is shared by every link with the same pair of type arguments and blocks
		/// nested lazy loads while one is in progress.
		/// </summary>
		internal static bool loading = false;
		Entity1 owner;
		Entity2 entity;
		Expression<Func<Entity1, Entity2>> referenceProperty;

		public long? Id
		{
			get { return id; }
			set
			{
				// During an import, the incoming value is treated as a source id: the matched
				// local entity supplies both the stored id and the reference.
				if (Owner.importContext == null)
					id = value;
				else
				{
					var p = GetType().GetProperty("Entity");
					var matched = Owner.importContext.GetSource(p.PropertyType, value.Value);
					id = matched.Id;
					entity = matched as Entity2;
				}
			}
		}


		public EFLink(Entity1 aOwner, Expression<Func<Entity1, Entity2>> aReferenceProperty)
		{
			owner = aOwner;
			referenceProperty = aReferenceProperty;
		}

		public bool Loading { get { return loading; } }

		public Entity1 Owner { get { return owner; } }

		/// <summary>
		/// Stores the reference without history or events; the mapped navigation setters call this.
		/// </summary>
		public void OnContextLoad(Entity2 aValue)
		{
			if (entity == aValue)
				return;
			entity = aValue;
		}

		public Entity2 Entity
		{
			get
			{
				// The reference is loaded only when the owner is attached as Unchanged or
				// Modified, has a positive id and no reference yet. For example, Id 5 with a null
				// entity triggers a load.
				if (owner.Context != null && entity == null && Id > 0 && !loading)
				{
					var entry = owner.Context.Entry(owner);
					if (entry.State == System.Data.Entity.EntityState.Modified || entry.State == System.Data.Entity.EntityState.Unchanged)
					{
						loading = true;
						try
						{
							// The load fills the mapped navigation property, whose setter calls
							// OnContextLoad.
							owner.Context.Entry(owner).Reference(referenceProperty).Load();
						}
						finally
						{
							// Reset in finally so a failed load does not leave lazy loading
							// blocked for every link of this type.
							loading = false;
						}
					}
				}
				return entity;
			}
			set
			{
				// Comparing through the getter can load the current reference first, so oldValue
				// reflects the stored link.
				if (Entity == value)
					return;
				var oldValue = entity;
				if (loading)
				{
					entity = value;
					return;
				}
				// A caller's assignment is recorded in the owner's history, so undoing it restores
				// both the reference and the id.
				ModificationsStack.ChangeData(owner.Context != null ? owner.Context.Modifications : null, new ChangeLink<Entity1, Entity2>(this, oldValue), () =>
				{
					OnEntityChanging(value);
					entity = value;
					OnEntityChanged(oldValue);
					// Keeps the id in step with the reference; a null entity clears it. The local id
					// is stored as it is, so an import does not remap it as a source id.
					id = entity != null ? (long?)entity.Id : null;
					OnPropertyChanged("Entity");
				});
			}
		}

		protected virtual void OnEntityChanging(Entity2 aNewValue)
		{
		}

		protected virtual void OnEntityChanged(Entity2 aOldValue)
		{
		}

		public virtual List<Entity2> AvailableEntities
		{
			get
			{
				// Without a context, there is no list to offer.
				if (Owner.Context != null)
					return owner.Context.Set<Entity2>().ToList();
				return null;
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Copies another link's target, mapping it through the import context if the source owner
		/// has one, otherwise through aLinksSource. The result goes through the Entity setter, so
		/// it is recorded.
		/// </summary>
		public virtual void ReadFrom(EFLink<Entity1, Entity2> aSource, ReadContext aLinksSource)
		{
			var source = aSource.Entity;
			if (aSource.Owner.importContext != null && source != null)
				source = aSource.owner.importContext.GetMatched(source) as Entity2;
			else if (source != null && aLinksSource != null)
				source = aLinksSource.GetMatch(source) as Entity2;
			Entity = source;
		}

		public virtual void OnPropertyChanged(string aName)
		{
			// Copying the handler first means a subscriber removed during the check cannot cause a
			// null call.
			var h = PropertyChanged;
			if (h != null)
				h(this, new PropertyChangedEventArgs(aName));
		}
	}
}
