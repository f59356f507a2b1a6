/*
 * Holds at most one child entity of an owner as a list, loading it lazily through the owner's
 * navigation collection named by an expression. Child runs LoadData and returns the first element.
 * AddChild and DeleteChild wrap their work in actions passed to ModificationsStack.ChangeData,
 * with records whose callbacks, CancelAdding and RestoreChild, reverse each other. RestoreChild
 * registers the child with the owner's context, sets its back-reference through the setter and
 * raises a property change on the owner. ReadFrom copies another instance's child, replacing the
 * current one when the runtime type differs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using EFCore.Properties;

namespace EFCore
{
  public class EFSingleChild<Entity1, Entity2> : List<Entity2>, IEFSingleChild
    where Entity1 : CustomEFObject
    where Entity2 : CustomEFObject, new()
  {
    private Expression<Func<Entity1, ICollection<Entity2>>> loadingCondition;
    private Entity1 owner;
    private Action<Entity2, Entity1> setter;
    private bool childRequired;
    /// <summary>
    /// Set only after a successful collection load; unmet preconditions leave it false, so the next
    /// Child access tries again.
    /// </summary>
    private bool loaded;

    public EFSingleChild(Entity1 aOwner, Expression<Func<Entity1, ICollection<Entity2>>> aLoadingCondition, Action<Entity2, Entity1> aSetter, bool aChildRequired)
      : base()
    {
      owner = aOwner;
      childRequired = aChildRequired;
      setter = aSetter;
      loadingCondition = aLoadingCondition;
    }
    
    public bool Loaded { get { return loaded; } }
    
		public void LoadData()
    {
			if (!loaded)
			{
        // Loading needs a context, a positive owner Id and a loading expression, and Entity2 must
        // be mapped in that context.
        if ((owner.Context != null) && (owner.Id > 0) && (loadingCondition != null))
          if (owner.Context.IsMapped(typeof(Entity2)))
          {
            DbEntityEntry lEntityEntry = owner.Context.Entry(owner);
            // Only owners in state Unchanged or Modified are loaded; Added, Deleted or Detached
            // owners skip loading.
            if ((lEntityEntry.State == EntityState.Unchanged) || (lEntityEntry.State == EntityState.Modified))
            {
              owner.Context.Entry(owner).Collection(loadingCondition).Load();
              loaded = true;
            }
          }
      }
    }
    
    public Entity1 Owner { get { return owner; } }
    
    public Entity2 Child 
    { 
      get 
      { 
        LoadData();
        return this.FirstOrDefault();
      } 
    }
    
    public void AddChild(Type aChildType, bool aFillNew = true)
    {
      if (Child != null)
        throw new Exception(Resources.ChildAlreadyExist);

      AddObject lModification = new AddObject(CancelAdding, null);
      Action lAction = () => {
                              // Created with the given runtime type, so ReadFrom can reproduce a
                              // subtype of Entity2.
                              lModification.Object = Activator.CreateInstance(aChildType) as Entity2;
                              if (aFillNew)
                                lModification.Object.FillNew();
                              RestoreChild(lModification.Object, -1);
                            };
      // Without an owner or a context, null is passed as the modifications list.
      ModificationsStack.ChangeData((Owner != null) && (Owner.Context != null) ? Owner.Context.Modifications : null, lModification, lAction);
    }
    
    public void AddChild()
    {
      if (Child != null)
        throw new Exception(Resources.ChildAlreadyExist);

      AddObject lModification = new AddObject(CancelAdding, null);
      Action lAction = () => {
                              lModification.Object = new Entity2();
                              lModification.Object.FillNew();
                              RestoreChild(lModification.Object, -1);
                            };
      ModificationsStack.ChangeData((Owner != null) && (Owner.Context != null) ? Owner.Context.Modifications : null, lModification, lAction);
    }
    
    public void DeleteChild(bool aValidate)
    {
      if (!ChildExist)
        return;
      // ReadFrom skips validation, so it can replace a child of the wrong type even when the child
      // is required.
      if (aValidate)
      {
        if (childRequired)
          throw new Exception(Resources.RequiredChildCantDelete);
        if (this.Child == null)
          throw new Exception(Resources.YouTryToDeleteNotExsistingChild);
      }
      Entity2 lChild = Child;
      // Undo reinserts through RestoreChild; -1 is passed as the index because the single child
      // has no list position to keep.
      ModificationsStack.ChangeData(Owner.Context != null ? Owner.Context.Modifications : null, new DeleteObject(RestoreChild, lChild,  - 1), 
        () => 
              {
                CancelAdding(lChild);
              }
      );
    }
    
    public bool ChildExist
    {
      get { return Child != null; }      
      set 
      { 
        // Setting true adds a default Entity2 child; setting false deletes with validation, so it
        // throws for a required child. Assigning the current value does nothing.
        if (ChildExist != value)
        {
          if (value)
            AddChild();
          else
            DeleteChild(true);
        }
      }
    }
    
    public void ReadFrom(EFSingleChild<Entity1, Entity2> aSource, ReadContext aLinksSource)
    {
      // A source without a child leaves this instance unchanged, including any child it already
      // has.
      if (aSource.ChildExist)
      {
        if (ChildExist)
        {
          if (!Child.GetType().Equals(aSource.Child.GetType()))
            DeleteChild(false);
        }
        if (!ChildExist)
          AddChild(aSource.Child.GetType());
        Child.ReadFrom(aSource.Child, aLinksSource);
      }
    }
    
    internal void CancelAdding(CustomEFObject aObject)
    {
      Entity2 lItem = this.Child;
      if (owner.Context != null)
        owner.Context.Set<Entity2>().Remove(this.Child);
      this.Remove(lItem);
      NotifyOwner();
    }
    
    internal void RestoreChild(CustomEFObject aObject, int aIndex)
    {
      if (Owner.Context != null)
      {
        // A nonzero Id attaches the child as existing; Id 0 adds it as new.
        if (aObject.Id != 0)
          Owner.Context.Set<Entity2>().Attach(aObject as Entity2);
        else
          Owner.Context.Set<Entity2>().Add(aObject as Entity2);
      }
      this.Add(aObject as Entity2);
      if (setter != null)
        setter(aObject as Entity2, owner);
      NotifyOwner();
    }
    
    private void NotifyOwner()
    {
      // The notified name is the member in the loading expression minus its first character: t =>
      // t._Units yields "_Units" and notifies "Units". The body must be a member access.
      string lMember = (loadingCondition.Body as MemberExpression).Member.Name.Remove(0, 1);
      Owner._PropertyChanged(lMember);
    }
  }
}
