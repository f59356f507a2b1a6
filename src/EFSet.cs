/*
 * Keeps an in-memory, bindable list of one entity type in step with the matching DbSet of a
 * CoreContext, so bound controls can add, attach and delete rows with undo. Each add, attach or
 * delete is wrapped in an action and handed to ModificationsStack.ChangeData, together with a
 * record (AddObject or DeleteObject) that carries the method to reverse it: CancelAdding reverses
 * an add and Restore reverses a delete. Each listed item has ItemChanged subscribed to its
 * PropertyChanged, so edits surface as ItemChanged list events. BeginUpdate and EndUpdate silence
 * events raised through OnListChanged and finish with one Reset.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;

namespace EFCore
{
  public class EFSet<Entity> : List<Entity>, IBindingList where Entity : CustomEFObject, new()
  {
    /// <summary>
    /// Set by BeginUpdate and cleared by EndUpdate; a plain flag, not a counter, so nested
    /// BeginUpdate calls end at the first EndUpdate.
    /// </summary>
    private bool updating;
    public EFSet(CoreContext aOwner) : base()
    {
      Owner = aOwner;
    }
    
    public CoreContext Owner { get; private set; }
    
    public Entity Add(bool aFillNew = true)
    {
      // The record starts with no object and the action fills it in, so the undo callback learns
      // which entity to cancel. The ItemAdded index and the return value are read from the record
      // after ChangeData returns, which relies on the action having run by then.
      AddObject lModification = new AddObject(CancelAdding, null);
      Action lAction = () => {
                              lModification.Object = new Entity();
                              Owner.Set<Entity>().Add(lModification.Object as Entity);
                              if (aFillNew)
                                lModification.Object.FillNew();
                              lModification.Object.PropertyChanged += ItemChanged;
                              Add(lModification.Object as Entity);
                            };
      ModificationsStack.ChangeData(Owner.Modifications, lModification, lAction);
      // Raised directly rather than through OnListChanged, so it fires even between BeginUpdate
      // and EndUpdate.
      if (ListChanged != null)
        ListChanged(this, new ListChangedEventArgs(ListChangedType.ItemAdded, IndexOf(lModification.Object as Entity)));
      return lModification.Object as Entity;
    }
    /// <summary>
    /// Creates, fills and registers an entity in any DbContext, without touching a list and without
    /// recording an undo step.
    /// </summary>
    public static Entity Add(DbContext aContext)
    {
      Entity lObject = new Entity();
      lObject.FillNew();
      aContext.Set<Entity>().Add(lObject);
      return lObject;
    }
    
    public void Attach(Entity aObject)
    {
      // Unlike Add, the object is supplied by the caller and is passed to the DbSet as is, without
      // FillNew.
      Action lAction = () => {
                              Owner.Set<Entity>().Add(aObject);
                              Add(aObject);
                              if (ListChanged != null)
                                ListChanged(this, new ListChangedEventArgs(ListChangedType.ItemAdded, IndexOf(aObject)));
                              aObject.PropertyChanged += ItemChanged;
                            };

      ModificationsStack.ChangeData(Owner.Modifications, new AddObject(CancelAdding, aObject), lAction);
    }

    public void Load()
    {
      // Appends to whatever the list already holds; Reload is the path that clears first.
      AddRange(Owner.Set<Entity>().ToList());
      ForEach(t => t.PropertyChanged += ItemChanged);      
    }

    public void Reload()
    {
      // Handlers are removed before Clear so that items returned again by the query, which may be
      // the same tracked instances, are not subscribed twice.
      ForEach(t => t.PropertyChanged -= ItemChanged);
      Clear();
      Load();
      OnListChanged(ListChangedType.Reset, -1);
    }
    
    public void Delete(Entity aItem)
    {
      // The index is taken before removal: it goes into the DataChanging arguments, the
      // ItemDeleted event and the undo record, where Restore reinserts at that position.
      int lIndex = IndexOf(aItem);
      if (lIndex >= 0)
      {
        // A true result from OnDataChanging cancels the delete; an item not in the list is
        // ignored.
        if (Owner.OnDataChanging(new ListChangingEventArgs(DataChangingType.Deleting, this, aItem, lIndex, -1)))
          return;
      }
      else
        return;
      
      Action lAction = () => {
                              Owner.Set<Entity>().Remove(aItem);
                              Remove(aItem);
                              aItem.PropertyChanged -= ItemChanged;
                              if (ListChanged != null)
                                ListChanged(this, new ListChangedEventArgs(ListChangedType.ItemDeleted, lIndex));
                            };
      ModificationsStack.ChangeData(Owner.Modifications, new DeleteObject(Restore, aItem, lIndex), lAction);
    }    

    public void BeginUpdate()
    {
      updating = true;
    }
    
    public void EndUpdate()
    {
      updating = false;
      // After a batch, one Reset tells bound controls to reread the whole list.
      OnListChanged(ListChangedType.Reset, -1);
    }
    
    public virtual void OnListChanged(ListChangedType aChangedType, int aIndex)
    {
      if (updating)
        return;
      if (ListChanged != null)
        ListChanged(this, new ListChangedEventArgs(aChangedType, aIndex));
    }
    
    private void ItemChanged(Object sender, PropertyChangedEventArgs e)
    {
      // A sender that is not in this list gives index -1.
      OnListChanged(ListChangedType.ItemChanged, IndexOf(sender as Entity));
    }
    #region IBindingList Members

    public void AddIndex(PropertyDescriptor property)
    {
      throw new NotImplementedException();
    }

    public object AddNew()
    {
      // The IBindingList path always fills defaults and records an undo step.
      return Add(true);
    }

    public bool AllowEdit
    {
      get { return true; }
    }

    public bool AllowNew
    {
      get { return true; }
    }

    public bool AllowRemove
    {
      get { return true; }
    }

    public void ApplySort(PropertyDescriptor property, ListSortDirection direction)
    {
      throw new NotImplementedException();
    }

    public int Find(PropertyDescriptor property, object key)
    {
      throw new NotImplementedException();
    }

    public bool IsSorted
    {
      get { return false; }
    }

    public event ListChangedEventHandler ListChanged;

    public void RemoveIndex(PropertyDescriptor property)
    {
      throw new NotImplementedException();
    }

    public void RemoveSort()
    {
      throw new NotImplementedException();
    }

    public ListSortDirection SortDirection
    {
      get { throw new NotImplementedException(); }
    }

    public PropertyDescriptor SortProperty
    {
      get { throw new NotImplementedException(); }
    }

    public bool SupportsChangeNotification
    {
      get { return true; }
    }

    public bool SupportsSearching
    {
      get { throw new NotImplementedException(); }
    }

    public bool SupportsSorting
    {
      get { return false; }
    }

    #endregion

    #region IList Members

    void System.Collections.IList.RemoveAt(int Index)
    {
      // Removal by index through the IList interface goes through Delete, so it can be vetoed and
      // undone.
      Delete(this[Index]);
    }

    #endregion
    
    internal void CancelAdding(CustomEFObject aObject)
    {
      // The set is touched only while the object is still listed; the ItemDeleted event carries
      // that index, -1 if it was not found.
      int lIndex = IndexOf(aObject as Entity);
      if (lIndex >= 0)
        Owner.Set<Entity>().Remove(aObject as Entity);
      Remove(aObject as Entity);
      aObject.PropertyChanged -= ItemChanged;
      OnListChanged(ListChangedType.ItemDeleted, lIndex);
    }
    
    internal void Restore(CustomEFObject aObject, int aIndex)
    {
      // A nonzero Id re-attaches the entity as existing; Id 0 adds it again as new.
      if (aObject.Id != 0)
        Owner.Set<Entity>().Attach(aObject as Entity);
      else
        Owner.Set<Entity>().Add(aObject as Entity);
      Insert(aIndex, aObject as Entity);
      OnListChanged(ListChangedType.ItemAdded, aIndex);
      aObject.PropertyChanged += ItemChanged;
    }
  }
}
