/*
 * Holds the child entities of one owner as a List that also implements IBindingList. LoadData
 * loads the owner's collection once through Entity Framework and then sorts it. Add, Attach,
 * Delete, DeleteAll and ChangePosition first let the context veto the change through
 * OnDataChanging. Each then passes its work as a lambda to ModificationsStack.ChangeData, together
 * with an object whose callback reverses it: CancelAdding, Restore or RestorePosition. Order is
 * kept either as 1-based IPositional positions or by IComparable. The updating flag, set by
 * BeginUpdate, silences ListChanged until EndUpdate raises a single Reset.
 */
namespace EFCore
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Data.Entity;
	using System.Data.Entity.Infrastructure;
	using System.ComponentModel.DataAnnotations.Schema;
	using System.Linq.Expressions;
	using System.Linq;
	using EFCore.Properties;

    public class EFList<Entity1, Entity2> : List<Entity2>, IEFList, IBindingList, System.Collections.IList where Entity1 : CustomEFObject where Entity2 : CustomEFObject, new()
	{
		#region Constructor

		private Entity1 owner;
		/// <summary>
		/// The owner's collection navigation, which LoadData uses to load the rows.
		/// </summary>
		private Expression<Func<Entity1, ICollection<Entity2>>> childProperty;
		/// <summary>
		/// Links a child back to its owner. It is applied whenever a child enters the list,
		/// including on undo.
		/// </summary>
		private Action<Entity2, Entity1> setter;
        protected bool loaded = false;
        /// <summary>
        /// While true, OnListChanged and UpdatePosition raise no events.
        /// </summary>
        private bool updating;

		public EFList(Entity1 aOwner, Expression<Func<Entity1, ICollection<Entity2>>> aChildProperty, Action<Entity2, Entity1> aSetter)
		{
			owner = aOwner;
			setter = aSetter;
			childProperty = aChildProperty;
		}

		#endregion

		#region Public

		public Entity1 Owner 
		{ 
			get
			{
				return owner;
			}
		}
		
		public bool Loaded
		{
			get
			{
				return loaded;
			}
		}

		#endregion

		#region Protected

		/// <summary>
		/// Вызывается после загрузки данных
		/// </summary>
		protected virtual void OnLoadData()
		{ 
		}

		#endregion

		#region Internal

		public int Comparison(Entity2 x, Entity2 y)
		{
			// Orders by _Position ascending. Both items must implement IPositional.
			return (x as IPositional)._Position.CompareTo((y as IPositional)._Position);
		}

		/// <summary>
		/// Загрузка данных
		/// </summary>
		public virtual void LoadData()
		{
			if (!loaded && owner.Context != null)
			{
				if (owner.Context.IsMapped(typeof(Entity2)))
				{
					DbEntityEntry<Entity1> lEntry = owner.Context.Entry(owner);
					// Only owners already tracked as stored rows are loaded. Added or detached
					// owners keep whatever is in memory.
					if (lEntry.State == EntityState.Modified || lEntry.State == EntityState.Unchanged)
					{
						owner.Context.Entry(owner).Collection(childProperty).Load();
					}
				}

				if (Count > 0 && this[0] is IPositional)
				{
					base.Sort(Comparison);
				}
				// If items are both IPositional and comparable, this second sort decides the final
				// order.
				if (Count > 0 && this[0] is IComparable<Entity2>)
				{
					Sort();
				}
				
				OnLoadData();
				
				// Set even when nothing was loaded, so later calls do nothing until Reload or
				// ReadFrom.
				loaded = true;
			}
		}

		/// <summary>
		/// Перечитать данные из базы данных
		/// </summary>
		public void Reload()
		{
			if (loaded)
			{
				loaded = false;
				// With no subscriber, the list is only marked unloaded, and the next LoadData call
				// fetches again.
				if (ListChanged != null)
				{
					LoadData();
					OnListChanged(ListChangedType.Reset, -1);
				}
			}
		}

		#endregion

		#region IEFList

		protected void InternalAdd(Entity2 aChild, bool aFillNew = true)
		{
			// The back-link is set before the add so that the positioning, the context add and
			// FillNew see the owner.
			if (setter != null)
				setter(aChild, owner);
			base.Add(aChild);
			// The item is already in the list, so Max includes it. For existing positions 1, 2, 3
			// and a new item at 0, it gets 4.
			if (aChild is IPositional)
			{ 
				(aChild as IPositional)._Position = this.Max(t => (t as IPositional)._Position) + 1;
			}
			if (owner != null && owner.Context != null && owner.Context.IsMapped(typeof(Entity2)))
			{
				owner.Context.Set<Entity2>().Add(aChild);
			}
			if (aFillNew)
				FillNew(aChild);
			if (aChild is IComparable<Entity2>)
			{
				// Moves the new item to its sorted slot without raising ItemMoved. The ItemAdded
				// event below then reports the final index.
				UpdatePosition(aChild, false);
			}
			OnListChanged(ListChangedType.ItemAdded, IndexOf(aChild));
		}

		protected virtual void FillNew(Entity2 aChild)
		{ 
		}

		void IEFList.ItemChanged(object sender, PropertyChangedEventArgs e)
		{
			// Changes raised with SkipItemChanged arguments neither reorder the list nor notify.
			if (!(e is SkipItemChanged))
			{
				if (sender is IComparable<Entity2>)
				{
					UpdatePosition(sender as CustomEFObject);
				}
				OnListChanged(ListChangedType.ItemChanged, IndexOf(sender as Entity2));
			}
		}
        public virtual void OnListChanged(ListChangedType aChangedType, int aIndex)
        {
            if (ListChanged != null && !updating)
            {
                ListChanged(this, new ListChangedEventArgs(aChangedType, aIndex));
            }
        }
		#endregion

		#region Add

		/// <summary>
		/// Добавить новый объект
		/// </summary>
		public Entity2 Add(bool aFillNew = true)
		{
			// A true result from OnDataChanging vetoes the add, and null is returned.
			if (Owner != null && Owner.Context != null && Owner.Context.OnDataChanging(new ListChangingEventArgs(DataChangingType.Adding, this, null, -1, -1)))
				return null;
			AddObject lModification = new AddObject(CancelAdding, null);
			Action lMethod = () =>
			{
				lModification.Object = new Entity2();
				// The object's own FillNew runs here, and the list's FillNew hook runs again
				// inside InternalAdd.
				if (aFillNew)
					lModification.Object.FillNew();
				InternalAdd(lModification.Object as Entity2);
			};
			ModificationsStack.ChangeData(Owner != null && Owner.Context != null ? Owner.Context.Modifications : null, lModification, lMethod);
			// The entity is created inside lMethod, so the result is read back from lModification
			// after ChangeData.
			return lModification.Object as Entity2;
		}

		/// <summary>
		/// Подключить новый объект
		/// </summary>
		public void Attach(Entity2 aObject)
		{
			Action lMethod = () =>
			{
				// Adds an existing object without the FillNew hook. No veto is asked for here.
				InternalAdd(aObject, false);
			};
			ModificationsStack.ChangeData(Owner.Context != null ? Owner.Context.Modifications : null, new AddObject(CancelAdding, aObject), lMethod);
		}

		#endregion

		public Entity2 Previous(Entity2 aItem)
		{
			// An item that is not in the list gives IndexOf -1, so Previous returns null while
			// Next returns the first item.
			int lIndex = IndexOf(aItem) - 1;
			if (lIndex >= 0 && lIndex < Count)
				return this[lIndex];
			return null;
		}

		public Entity2 Next(Entity2 aItem)
		{
			int lIndex = IndexOf(aItem) + 1;
			if (lIndex >= 0 && lIndex < Count)
				return this[lIndex];
			return null;
		}

		#region Необходимое для работы через IBindingList

		public void AddIndex(PropertyDescriptor property)
		{
			throw new NotSupportedException();
		}

		public object AddNew()
		{
			// May return null when the context vetoes the add.
			return Add();
		}

		public virtual bool AllowEdit
		{
			get { return true; }
		}

		public virtual bool AllowNew
		{
			get { return true; }
		}

		public virtual bool AllowRemove
		{
			get { return true; }
		}

		public void ApplySort(PropertyDescriptor property, ListSortDirection direction)
		{
			throw new NotSupportedException();
		}

		public int Find(PropertyDescriptor property, object key)
		{
			throw new NotSupportedException();
		}

		public virtual bool IsSorted
		{
			get { return false; }
		}

		public event ListChangedEventHandler ListChanged;

		public void RemoveIndex(PropertyDescriptor property)
		{
			throw new NotSupportedException();
		}

		public void RemoveSort()
		{
			throw new NotSupportedException();
		}

		public virtual ListSortDirection SortDirection
		{
			get { throw new NotSupportedException(); }
		}

		public virtual PropertyDescriptor SortProperty
		{
			get { throw new NotSupportedException(); }
		}

		public bool SupportsChangeNotification
		{
			get { return true; }
		}

		public bool SupportsSearching
		{
			get { return false; }
		}

		public virtual bool SupportsSorting
		{
			get { return false; }
		}

		#endregion

		#region Удаление
		/// <summary>
		/// Удалить элемент
		/// </summary>
		public void Delete(Entity2 aItem)
		{
			// The index is captured before removal so that ItemDeleted and the undo record both
			// use the original slot.
			int lIndex = IndexOf(aItem);
			if (lIndex < 0)
				return;
			if (Owner.Context != null && (
                Owner.Context.OnDataChanging(new ListChangingEventArgs(DataChangingType.Deleting, this, aItem, lIndex, -1))))
				return;
			Action lMethod = () =>
			{
                if (Owner.Context != null && Owner.Context.IsMapped(typeof(Entity2)))
                {
                    Owner.Context.Set<Entity2>().Remove(aItem);                    
                }
                Remove(aItem);
				if (aItem is IPositional)
				{
					// Closes the gap. Positions 1, 2, 3 with the middle item removed become 1, 2.
					UpdatePositions();
				}
				OnListChanged(ListChangedType.ItemDeleted, lIndex);
			};
			// DeleteObject keeps the item and its index so that Restore can reinsert it in the
			// same slot.
			ModificationsStack.ChangeData(Owner.Context != null ? Owner.Context.Modifications : null, new DeleteObject(Restore, aItem, lIndex), lMethod);
		}

		public void DeleteAll()
		{
			// This snapshot is what ClearList hands back to Restore on undo.
			Entity2[] lAll = ToArray();
			Action lMethod = () =>
			{
				// The loop iterates a copy, and each item is removed from its own context's set.
				foreach (Entity2 lItem in this.ToList())
				{
					if (lItem.Context != null)
						lItem.Context.Set<Entity2>().Remove(lItem);
				}
				Clear();
				// When the owner's notifications are locked, the Reset event is skipped.
				if (!Owner.notificationsLocked)
					OnListChanged(ListChangedType.Reset, -1);
			};
			ModificationsStack.ChangeData(Owner.Context != null ? Owner.Context.Modifications : null, new ClearList(Restore, lAll), lMethod);
		}
		#endregion

		#region Позиционирование

		public void UpdatePosition(CustomEFObject aItem, bool aNotifyChanges = true)
		{
			int lIndex = IndexOf(aItem as Entity2);
			// The item is moved only if it now sorts before its left neighbour or after its right
			// one. `&&` binds tighter than `||`, so each side is one neighbour test.
			if (lIndex > 0 && (this[lIndex - 1] as IComparable<Entity2>).CompareTo(aItem as Entity2) > 0 || 
                lIndex < Count - 1 && (this[lIndex + 1] as IComparable<Entity2>).CompareTo(aItem as Entity2) < 0)
			{
				this.Remove(aItem as Entity2);
				// It is reinserted before the first item that sorts after it, or at the end if
				// there is none. For values 3, 4, 5 where the first became 4: after removal the
				// list is 3, 5, insertion is at index 1, and ItemMoved(1, 0) is raised.
				Entity2 newItem = this.FirstOrDefault(t => (aItem as IComparable<Entity2>).CompareTo(t) < 0);
				int newIndex = Count;
				if (newItem != null)
				{
					newIndex = IndexOf(newItem);
				}
				Insert(newIndex, aItem as Entity2);
				if (lIndex != newIndex)
				{
					if (ListChanged != null && !updating && aNotifyChanges)
						ListChanged(this, new ListChangedEventArgs(ListChangedType.ItemMoved, newIndex, lIndex));
				}
			}
		}
		#endregion

		void System.Collections.IList.RemoveAt(int Index)
		{
			// Binding-list removals go through Delete, so they can be vetoed and undone.
			Delete(this[Index]);
		}

		public virtual void ReadFrom(IList<Entity2> aDataSource, ReadContext aLinksSource, Func<CustomEFObject, string, bool> aSkip = null)
		{
			BeginUpdate();
			try
			{
				// The copy replaces the current contents.
				DeleteAll();
				foreach (Entity2 lSourceItem in aDataSource)
				{
                    // The source's runtime type is instantiated, so derived child types keep their
                    // type.
                    Entity2 lNewItem = Activator.CreateInstance(lSourceItem.GetType()) as Entity2;
                    if (setter != null)
                        setter(lNewItem, owner);
                    // This resolves to List.Add, so there is no veto, no undo record, no position
                    // and no per-item event.
                    Add(lNewItem);
					if (owner.Context != null && owner.Context.IsMapped(lSourceItem.GetType()))
					{
						owner.Context.Set<Entity2>().Add(lNewItem);
					}
					lNewItem.ReadFrom(lSourceItem, aLinksSource, aSkip);
					if (aLinksSource != null)
					{
						// Records the source-to-copy pair so that later links can be redirected to
						// the copy.
						aLinksSource.Match(lSourceItem, lNewItem);
					}
				}
			}
			finally
			{
				EndUpdate();
			}
			// Marks the list as loaded so that LoadData will not overwrite the copy from the
			// database.
			loaded = true;
		}

		public void ReadFromT<T>(IList<T> aDataSource, ReadContext aLinksSource)
			where T : CustomEFObject
		{
			BeginUpdate();
			try
			{
				DeleteAll();
				foreach (T lSourceItem in aDataSource)
				{
					// Unlike ReadFrom, each item goes through Add, with veto, undo record, FillNew
					// and positioning.
					Entity2 lNewItem = Add();
					// A handler that cancels the add leaves this item out of the copy.
					if (lNewItem == null)
						continue;
					lNewItem.ReadFrom(lSourceItem, aLinksSource);
					if (aLinksSource != null)
					{
						aLinksSource.Match(lSourceItem, lNewItem);
					}
				}
			}
			finally
			{
				EndUpdate();
			}
			loaded = true;
		}

		/// <summary>
		/// Вызывается перед созданием большого количества
		/// итемов для того чтобы была обновлена только колекция,
		/// и не вызывался (возможно очень долгий) процесс обновления
		/// связанных компонентов
		/// </summary>
		public void BeginUpdate()
		{
			// There is no nesting count: the first EndUpdate re-enables events.
			updating = true;
		}

		/// <summary>
		/// Вызывается после создания большого количества
		/// итемов для того чтобы была обновлена только колекция,
		/// и не вызывался (возможно очень долгий) процесс обновления
		/// связанных компонентов
		/// </summary>
		public void EndUpdate()
		{
			updating = false;
			// One Reset is raised for everything changed while updating.
			OnListChanged(ListChangedType.Reset, -1);
		}

		private void UpdatePositions()
		{
			for (int i = 1; i <= Count; i++)
			{
				// Renumbers positions to 1..Count in list order, writing only values that differ.
				// Positions 1, 3, 4 become 1, 2, 3.
				if ((this[i-1] as IPositional)._Position != i)
				{
					(this[i-1] as IPositional)._Position = i;
				}
			}
		}

		public void ChangePosition(CustomEFObject aObject, int aNewPosition)
		{
			// This is a 0-based index, while aNewPosition is 1-based.
			int lOldPosition = IndexOf(aObject as Entity2);
			if (lOldPosition >= 0)
			{
				if (Owner.Context != null && 
                    Owner.Context.OnDataChanging(new ListChangingEventArgs(DataChangingType.Changing, this, aObject as Entity2, lOldPosition, aNewPosition - 1)))
					return;
				Action lMethod = () =>
				{
					Remove(aObject as Entity2);
					// Position 1 maps to index 0. Moving the item at index 3 to position 1 puts it
					// first, and renumbering follows.
					Insert(aNewPosition - 1, aObject as Entity2);
					UpdatePositions();
				};
				// The old 0-based index is handed to RestorePosition for undo.
				ModificationsStack.ChangeData(Owner.Context != null ? Owner.Context.Modifications : null, new ChangeObjectPosition(RestorePosition, aObject, lOldPosition), lMethod);
				OnListChanged(ListChangedType.Reset, -1);
			}
		}

		CustomEFObject IEFList.AddChild(Type aType, bool aFillNew)
		{
            // aType may be a subclass of Entity2.
            Entity2 lResult = Activator.CreateInstance(aType) as Entity2;
            Attach(lResult);
            // Here FillNew runs after the object is already in the list and the context.
            if (aFillNew)
                lResult.FillNew();
            return lResult;
		}

		#region Обработчики
		
		internal void Restore(CustomEFObject aObject, int aIndex)
		{
            if (Owner.Context != null && Owner.Context.IsMapped(typeof(Entity2)))
            {
                // A non-zero Id means the row already exists, so it is attached as unchanged
                // rather than inserted.
                if (aObject.Id != 0)
                {
                    Owner.Context.Set<Entity2>().Attach(aObject as Entity2);
                }
                else
                {
                    Owner.Context.Set<Entity2>().Add(aObject as Entity2);
                }
            }
            Insert(aIndex, aObject as Entity2);
            // The back-link is reapplied after reinsertion.
            if (setter != null)
                setter(aObject as Entity2, owner);
            if (aObject is IPositional)
            {
                UpdatePositions();
            }
            // ItemAdded is reported at the original index.
            OnListChanged(ListChangedType.ItemAdded, aIndex);
		}

        internal void Restore(IEnumerable<CustomEFObject> aObjects)
		{
		    if (aObjects.Count() > 0)
		    {
		        foreach (var lObject in aObjects)
		        {
		            if (Owner.Context != null && Owner.Context.IsMapped(typeof(Entity2)))
		            {
		                if (lObject.Id != 0)
		                {
		                    Owner.Context.Set<Entity2>().Attach(lObject as Entity2);
		                }
		                else
		                {
		                    Owner.Context.Set<Entity2>().Add(lObject as Entity2);
		                }
		            }
		            // This is List.Add: the objects are appended in their saved order.
		            Add(lObject as Entity2);
		            if (setter != null)
		                setter(lObject as Entity2, owner);
		        }
		        // Only the first object is checked to decide whether to renumber.
		        if (aObjects.FirstOrDefault() is IPositional)
		        {
		            UpdatePositions();
		        }
		    }
		    // Reset is raised even when nothing was restored.
		    OnListChanged(ListChangedType.Reset, -1);
		}

		internal void RestorePosition(CustomEFObject aObject, int aIndex)
		{
			// Does nothing if the item has left the list since the move.
			if (IndexOf(aObject as Entity2) < 0)
				return;
			Remove(aObject as Entity2);
			Insert(aIndex, aObject as Entity2);
			UpdatePositions();
			OnListChanged(ListChangedType.Reset, -1);
		}

		internal void CancelAdding(CustomEFObject aObject)
		{
			int lIndex = IndexOf(aObject as Entity2);
			if (lIndex >= 0 && Owner.Context.IsMapped(typeof(Entity2)))
			{
				// Only items still in the list are removed from the set, and only when the context
				// maps their type. Owner.Context must not be null here.
				Owner.Context.Set<Entity2>().Remove(aObject as Entity2);
			}
            // If the item is not present, Remove does nothing and ItemDeleted reports index -1.
            Remove(aObject as Entity2);
            if (aObject is IPositional)
            {
                UpdatePositions();
            }
            OnListChanged(ListChangedType.ItemDeleted, lIndex);
		}
		#endregion

		CustomEFObject IEFList.GetOwner()
		{
			return Owner;
		}
	}
}
