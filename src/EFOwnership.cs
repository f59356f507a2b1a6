/*
 * Manages the owner side of a child entity. The owner id is kept beside a cached owner object, and
 * the owner is loaded lazily through Entity Framework. During an import, an incoming owner id is a
 * source id: it is mapped to the local owner, and the child is added to that owner's list.
 * childsProperty gives access to an owner's child list.
 */
namespace EFCore
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel.DataAnnotations.Schema;
	using System.ComponentModel.DataAnnotations;
	using System.Linq.Expressions;
	using System.Data.Entity;
	using System.Reflection;
	using EFCore.Properties;

	// здесь класс владения
	public class EFOwnership<Entity1, Entity2>
		where Entity1 : CustomEFObject
		where Entity2 : CustomEFObject, new()
	{
		public EFOwnership(Entity2 aChild, Expression<Func<Entity2, Entity1>> aOwnerProperty, Func<Entity1, IList<Entity2>> aChildsProperty)
		{
			child = aChild;
			ownerProperty = aOwnerProperty;
			childsProperty = aChildsProperty;
		}

		private long? ownerId;
		public long? OwnerId
		{
			get
			{
				return (ownerId);
			}
			set
			{
				// During an import, value is an id from the source, and (long)value needs it to be
				// non-null.
				if (child.importContext != null)
				{
					// Asks for the type of Owner, which is Entity1, so the import context looks up
					// the right kind of object.
					PropertyInfo lInfo = this.GetType().GetProperty("Owner");
					CustomEFObject lOwner = child.importContext.GetSource(lInfo.PropertyType, (long)value);
					ownerId = lOwner.Id;
					owner = lOwner as Entity1;
					// Puts the child into the mapped owner's list. That list is reached through
					// Owner and childsProperty.
					if (List != null)
						List.Add(child);
				}
				else
				{
					ownerId = value;
				}
			}
		}

		private Entity2 child;
		public Entity2 Child
		{
			get
			{
				return child;
			}
		}

		private Expression<Func<Entity2, Entity1>> ownerProperty;

		public void SetChilds(Func<Entity1, IList<Entity2>> aChildsProperty)
		{
			childsProperty = aChildsProperty;
		}

		private Func<Entity1, IList<Entity2>> childsProperty;

		Entity1 owner = null;
		public Entity1 Owner
		{
			get
			{
				if (child.Context != null)
				{
					if (owner == null)
					{
						// A load is attempted only with a positive id and no cached owner.
						if (OwnerId != null && OwnerId > 0)
						{
							child.Context.Entry(child).Reference(ownerProperty).Load();
						}
					}
				}
				// The cached field is returned, so a load shows up only if it assigned Owner.
				return owner;
			}
			// Setting Owner keeps OwnerId in step; null clears it. The local id is stored as it is,
			// so an import does not remap it as a source id.
			set
			{
				owner = value;
				if (owner == null)
					ownerId = null;
				else
					ownerId = owner.Id;
			}
		}


		public IList<Entity2> List
		{
			get
			{
				return GetList(Owner);
			}
		}

		public IList<Entity2> GetList(Entity1 aOwner)
		{
			// Returns null when no list function is set or there is no owner.
			if (childsProperty != null && aOwner != null)
			{
				return childsProperty(aOwner);
			}
			else
			{
				return null;
			}
		}
	}

}
