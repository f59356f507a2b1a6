/*
 * Keeps an undo history of DataModification records tagged with integer group ids. ChangeData
 * opens a group unless one is already open, stamps the record with that group, lets it prepare
 * through PreModification, pushes it, runs the real change and closes the group. Nested calls get
 * -1 from BeginGroup, so they join the outer group and their EndGroup does nothing. Undo pops
 * records from the end, calls each one's Undo, sends the UI to one of them, then disposes them and
 * drops aliases of groups that are gone. Each DataModification subclass holds what its Undo needs
 * to restore a property, link, deletion, cleared list, position or addition.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace EFCore
{
    /// <summary>
    /// Changes to AllowUndo from closing a group, undoing or clearing are announced through
    /// PropertyChanged; records pushed inside a group are announced when that group ends.
    /// </summary>
    public class ModificationsStack : INotifyPropertyChanged
    {
        /// <summary>
        /// Last issued group id. Ids start at 1 and keep growing for the life of the stack, because
        /// Clear does not reset this field, so -1 and 0 never name a group.
        /// </summary>
        int lastGroupId =0;
        
        /// <summary>
        /// Builds one entry per distinct group: the first record of that group, paired with the
        /// group's alias or, when there is no alias, with the record's ToString. The list is
        /// reversed, so records in groups 1, 1, 2 give the group-2 entry followed by the group-1
        /// entry. Each key is a valid aUpTo for Undo, which then reverts that group and every later
        /// one.
        /// </summary>
        public IEnumerable<KeyValuePair<DataModification, string>> Modifications
        {
            get
            {
                var lResult = new List<KeyValuePair<DataModification, string>>();
                var lGroups = modifications.Select(t => t.Group).Distinct().ToList();
                Action<int> lAdd = (aGroup) =>
                    {
                        var lModification = modifications.FirstOrDefault(m => m.Group == aGroup);
                        // Group ids come from the records themselves, so FirstOrDefault always
                        // finds a record here.
                        var lName = lModification.ToString();

                        if (aliases.ContainsKey(aGroup))
                        {
                            lName = aliases[aGroup];
                        }


                        lResult.Add(new KeyValuePair<DataModification, string>(lModification, lName));
                    };
                lGroups.ForEach(t => { lAdd(t); });
                lResult.Reverse();
                return lResult;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Increments before returning, so the first id handed out is 1.
        /// </summary>
        public int GetNextGroupId()
        {
            lastGroupId++;
            return lastGroupId;
        }

        /// <summary>
        /// Only the static ChangeData reads this factory, and only when that call opened the group,
        /// so only the first record of each group gets a UI handler.
        /// </summary>
        public Func<IUIHandler> GetUIHandller;

        /// <summary>
        /// When false, ChangeData still opens and closes groups and runs the change, but records
        /// nothing and passes null to PreModification.
        /// </summary>
        public bool Active { get; set; } = true;

        /// <summary>
        /// Returns -1 and changes nothing while a group is open. Passing that -1 to EndGroup is a
        /// no-op, so only the call that opened a group can close it. The alias is stored only for a
        /// newly opened group, and only when it is non-empty.
        /// </summary>
        public int BeginGroup(string aAlias = null)
        {
            if (ModificationsGroupId > 0)
            {
                return -1;
            }

            ModificationsGroupId = GetNextGroupId();

            if (!string.IsNullOrEmpty(aAlias))
            {
                aliases.Add(ModificationsGroupId, aAlias);
            }
            
            return ModificationsGroupId;
        }

        /// <summary>
        /// Closes only when given the id of the open group, resetting it to -1 and announcing
        /// AllowUndo; any other id, including -1 from a nested BeginGroup, is ignored.
        /// </summary>
        public void EndGroup(int aGroupId)
        {
            if (aGroupId == ModificationsGroupId)
            {
                ModificationsGroupId = -1;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AllowUndo)));
            }
        }

        /// <summary>
        /// These events are static, so subscribers hear undos from every stack; UndoFinished is
        /// raised from finally and so also follows an undo that threw.
        /// </summary>
        public static event EventHandler UndoStarted;
        public static event EventHandler UndoFinished;

        /// <summary>
        /// Needs a non-empty history, since Last throws on an empty list, and aUpTo must be a
        /// record still in the history. Records are popped newest first and undone one by one, down
        /// to and including aUpTo.
        /// </summary>
        public void Undo(DataModification aUpTo = null)
        {
            UndoStarted?.Invoke(this, EventArgs.Empty);
            try
            {
            if (aUpTo == null)
            {
                    // The default target is the first record of the newest group, so one call
                    // reverts that whole group. Example: with records in groups 3, 4, 4 the two
                    // group-4 records are popped and the loop stops.
                    aUpTo = modifications.FirstOrDefault(t => t.Group == modifications.Last().Group);
            }

            DataModification lUIHandler = null;
            var lReversed = new List<DataModification>();
            DataModification lLast;
            do
            {
                lLast = modifications.Last();
                lReversed.Add(lLast);
                lLast.Undo();
                if (lLast.UIHandler != null)
                {
                    // Popping runs from newest to oldest and later assignments win, so this ends
                    // on the oldest undone record that has a UI handler.
                    lUIHandler = lLast;
                }
                modifications.Remove(lLast);
            }
            while (lLast != aUpTo);

            if (lUIHandler != null)
            {
                // Navigation runs after every Undo and before disposal, because Dispose clears the
                // handler.
                lUIHandler.UIHandler.Goto(lUIHandler);
            }

            lReversed.ForEach(t => t.Dispose());


            // Removes the aliases of groups that no longer have any record after the undo.
            var lGroups = modifications.Select(t => t.Group).Distinct().ToList();
            lGroups = aliases.Where(t => lGroups.IndexOf(t.Key) == -1).Select(t => t.Key).ToList();
            lGroups.ForEach(t => { aliases.Remove(t); });
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AllowUndo)));
            }
            finally
            {
                UndoFinished?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Disposes every record, iterating over a copy, before emptying the history; group ids
        /// keep counting from where they were.
        /// </summary>
        public void Clear()
        {
            modifications.ToList().ForEach(t => t.Dispose());
            modifications.Clear();
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AllowUndo)));
        }

        /// <summary>
        /// Records aDataModification in aStack and then runs aModification. With a null stack or an
        /// inactive stack nothing is recorded: PreModification gets null and the change runs. The
        /// modification's ToString becomes the alias only when this call opens the group.
        /// </summary>
        public static void ChangeData(ModificationsStack aStack, DataModification aDataModification, Action aModification)
        {
            int lOldGroupId = 0;
            if (aStack != null)
            {
                // The group is opened, with this record's text as alias, even when the stack is
                // inactive; lOldGroupId is -1 when an enclosing group is already open.
                lOldGroupId = aStack.BeginGroup(aDataModification.ToString());
            }

            try
            {
                if (aStack != null && aStack.Active)
                {
                    // On nested calls this is the enclosing group's id.
                    aDataModification.Group = aStack.ModificationsGroupId;

                    if (lOldGroupId != -1)
                    {
                        if (aStack.GetUIHandller != null)
                        {
                            aDataModification.UIHandler = aStack.GetUIHandller();
                        }
                    }

                    // Runs before the record is pushed and before the change, so the record sees
                    // the data in its pre-change state; DeleteObject and ClearList detach
                    // relationships here only when they are given a stack.
                    aDataModification.PreModification(aStack);
                    aStack.modifications.Add(aDataModification);
                }
                else
                {
                    aDataModification.PreModification(null);
                }

                // The record is already on the stack when the change runs.
                aModification();
            }
            finally
            {
                if (aStack != null)
                {
                    // Closes the group only if this call opened it.
                    aStack.EndGroup(lOldGroupId);
                }
            }
        }

        /// <summary>
        /// Runs aModification as one group named aAlias and reports whether it pushed at least one
        /// record; for example, a history that grows from 5 to 7 records returns true. Inside an
        /// already open group the alias is ignored and the records join that group.
        /// </summary>
        public bool ChangeData(Action aModification, string aAlias)
        {
            var lGroup = BeginGroup(aAlias);
            var lCount = modifications.Count;
            try
            {
                aModification();
                return modifications.Count > lCount;
            }
            finally
            {
                EndGroup(lGroup);
            }
        }

        /// <summary>
        /// History in push order, oldest first; Undo and its default target read from the end.
        /// </summary>
        IList<DataModification> modifications { get; set; } = new List<DataModification>();                                    
        public bool AllowUndo => modifications.Count > 0;

        /// <summary>
        /// -1 while no group is open, otherwise the id of the open group.
        /// </summary>
        public int ModificationsGroupId { get; private set; } = -1;
        /// <summary>
        /// Maps a group id to its display name; BeginGroup fills it and Undo prunes it.
        /// </summary>
        Dictionary<int, string> aliases = new Dictionary<int, string>();
    }

    /// <summary>
    /// Base for undo records: ChangeData sets Group, UIHandler is set only on a group's first
    /// record, and Dispose drops the handler.
    /// </summary>
    public abstract class DataModification: IDisposable
    {
        public int Group { get; internal set; }

        public abstract void Undo();

        IUIHandler uiHandler;

        public virtual void Dispose()
        {
            UIHandler = null;
        }

        /// <summary>
        /// Called by ChangeData before the change runs; aStack is null when nothing is recorded.
        /// </summary>
        public virtual void PreModification(ModificationsStack aStack) { }

        internal IUIHandler UIHandler
        {
            get => uiHandler;
            set => uiHandler = value;
        }
    }

    /// <summary>
    /// Undo record for a change to one named property of an entity.
    /// </summary>
    public class ChangeProperty : DataModification
    {
        public ChangeProperty(CustomEFObject aObject, string aProperty, object aOldValue, object aNewValue)
        {
            Object = aObject;
            Property = aProperty;
            OldValue = aOldValue;
            NewValue = aNewValue;
        }

        public CustomEFObject Object { get; private set; }
        public string Property { get; private set; }

        public object OldValue { get; private set; }

        public object NewValue { get; private set; }

        public override void Undo()
        {
            // Writes OldValue through the property whose name has a leading underscore, then
            // raises the change notification under the plain name. Example: Property "Name" sets
            // "_Name" and notifies "Name".
            Object.GetType().GetProperty("_" + Property).SetValue(Object, OldValue, null);
            Object._PropertyChanged(Property);
        }

        public override string ToString()
        {
            if (Object == null)
                return string.Empty;
            // The text uses the display name of the public property, not of the underscore one.
            return string.Format(Properties.Resources.PropertyChanged_F1, Object.GetType().GetProperty(Property).GetDisplayName());
        }

        public override void Dispose()
        {
            Object = null;
            Property = null;
            OldValue = null;
            NewValue = null;
        }
    }

    /// <summary>
    /// Undo record for a link to another entity; it keeps the entity that was linked before.
    /// </summary>
    public class ChangeLink<Entity1, Entity2> : DataModification
        where Entity1 : CustomEFObject
        where Entity2 : CustomEFObject
    {
        EFLink<Entity1, Entity2> link;
        Entity2 oldValue;

        public ChangeLink(EFLink<Entity1, Entity2> aLink, Entity2 aOldValue)
        {
            link = aLink;
            oldValue = aOldValue;
        }
        public override void Undo()
        {
            // A null old value restores an empty link and clears Id.
            link.OnContextLoad(oldValue);
            link.Id = oldValue != null ? (long?)oldValue.Id : null;
        }

        public override string ToString()
        {
            return string.Format(Properties.Resources.PropertyChanged_F1, typeof(Entity2).GetDisplayName());
        }
    }

    /// <summary>
    /// Also keeps a source value, which Undo restores in place of OldValue.
    /// </summary>
    public class ChangeMeasuredProperty : ChangeProperty
    {
        object oldSourceValue;

        public ChangeMeasuredProperty(CustomEFObject aObject, string aProperty, object aOldValue, object aNewValue, object aOldSourceValue) : base(aObject, aProperty, aOldValue, aNewValue)
        {
            oldSourceValue = aOldSourceValue;
        }

        public override void Undo()
        {
            // Writes oldSourceValue, not OldValue, into the underscore property.
            Object.GetType().GetProperty("_" + Property).SetValue(Object, oldSourceValue, null);
            Object._PropertyChanged(Property);
        }
    }

    /// <summary>
    /// Undo record for a deletion; the caller-supplied callback receives the object and its former
    /// index.
    /// </summary>
    public class DeleteObject : DataModification
    {
        Action<CustomEFObject, int> undoAction;

        public DeleteObject(Action<CustomEFObject, int> aUndoAction, CustomEFObject aObject, int aIndex)
        {
            undoAction = aUndoAction;
            Object = aObject;
            Index = aIndex;
        }

        public CustomEFObject Object { get; private set; }

        public int Index { get; private set; }

        public override void Undo()
        {
            undoAction(Object, Index);
        }

        /// <summary>
        /// Detaches an entity from related data by reflection over its public properties.
        /// Notifications are locked first and unlocked in finally, even if a step throws. Lists and
        /// single children are emptied only when their Loaded flag is true.
        /// </summary>
        public static void ClearRelationShips(CustomEFObject aObject)
        {
            try
            {
                aObject.LockNotifications();
                var lTypeInfo = aObject.GetType();
                var lProperties = lTypeInfo.GetProperties();
                foreach (var lProperty in lProperties)
                {
                    // Interface-typed properties are skipped.
                    if (lProperty.PropertyType.IsInterface)
                    {
                        continue;
                    }

                    // Read-only EFList properties: the list is read through the underscore-named
                    // property and, if it is loaded, emptied with DeleteAll.
                    if (lProperty.PropertyType.IsSubclassOfGeneric(typeof(EFList<,>)) && !lProperty.DeclaringType.GetProperty(lProperty.Name).CanWrite)
                    {
                        var lList = lTypeInfo.GetProperty("_" + lProperty.Name).GetValue(aObject, null);
                        var lListType = lList.GetType();
                        var lLoaded = lListType.GetProperty("Loaded");
                        if (lLoaded != null)
                        {
                            // true.Equals gives false when Loaded is null or not a boolean.
                            if (true.Equals(lLoaded.GetValue(lList, null)))
                            {
                                var lDeleteAll = lListType.GetMethod("DeleteAll");
                                if (lDeleteAll != null)
                                {
                                    lDeleteAll.Invoke(lList, null);
                                }
                            }
                        }
                    }
                    else if (lProperty.PropertyType.IsSubclassOfGeneric(typeof(EFLink<,>)))
                    {
                        // Link properties: the navigation property is the name without "Link", so
                        // CustomerLink maps to Customer, and it is set to null only if it is
                        // writable.
                        var lName = lProperty.Name.Replace("Link", string.Empty);
                        var lNavigationProperty = lTypeInfo.GetProperty(lName);
                        if (lNavigationProperty != null && lNavigationProperty.CanWrite)
                        {
                            lNavigationProperty.SetValue(aObject, null, null);
                        }
                    }
                    else if (lProperty.PropertyType.IsSubclassOfGeneric(typeof(EFSingleChild<,>)))
                    {
                        // Single-child properties: read directly and, if loaded, DeleteChild is
                        // invoked with the argument false.
                        var lList = lProperty.GetValue(aObject, null);
                        var lListType = lList.GetType();
                        var lLoaded = lListType.GetProperty("Loaded");
                        if (lLoaded != null)
                        {
                            if (true.Equals(lLoaded.GetValue(lList, null)))
                            {
                                var lMethodInfo = lListType.GetMethod("DeleteChild");
                                if (lMethodInfo != null)
                                {
                                    lMethodInfo.Invoke(lList, new object[] { false });
                                }
                            }
                        }
                    }
                    else if (lProperty.PropertyType.IsSubclassOfGeneric(typeof(EFOwnership<,>)))
                    {
                        // Ownership properties: the owner property has every underscore removed
                        // from the name, so _Owner maps to Owner. It is set to null, and throws
                        // when no such property exists.
                        var lOwner = lTypeInfo.GetProperty(lProperty.Name.Replace("_", string.Empty));
                        if (lOwner != null)
                        {
                            lOwner.SetValue(aObject, null, null);
                        }
                        else
                        {
                            throw new Exception($"Can't find corresponding property for ownership in type {lTypeInfo.Name}");
                        }
                    }
                }
            }
            finally
            {
                aObject.UnLockNotifications();
            }
        }

        /// <summary>
        /// OnDeleting runs in every case, but relationships are cleared only when the deletion is
        /// recorded on a stack.
        /// </summary>
        public override void PreModification(ModificationsStack aStack)
        {
            Object.OnDeleting();
            if (aStack == null)
            {
                return;
            }
            ClearRelationShips(Object);
        }

        public override void Dispose()
        {
            undoAction = null;
            Object = null;
        }

        public override string ToString()
        {
            return string.Format(Properties.Resources.DeleteObject_F1, Object.GetType().GetDisplayName());
        }
    }

    /// <summary>
    /// Undo record for emptying a list; the callback receives the same collection of removed
    /// objects.
    /// </summary>
    public class ClearList : DataModification
    {
        Action<IEnumerable<CustomEFObject>> undoAction;
        IEnumerable<CustomEFObject> objects;

        public ClearList(Action<IEnumerable<CustomEFObject>> aUndoAction, IEnumerable<CustomEFObject> aObjects)
        {
            undoAction = aUndoAction;
            objects = aObjects;
        }

        public override void Dispose()
        {
            undoAction = null;
            objects = null;
            base.Dispose();
        }


        /// <summary>
        /// Same rule as DeleteObject: with no stack, relationships stay untouched.
        /// </summary>
        public override void PreModification(ModificationsStack aStack)
        {
            if (aStack == null)
            {
                return;
            }
            foreach (var lObject in objects)
            {

            DeleteObject.ClearRelationShips(lObject);
            }
        }

        public override void Undo()
        {
            undoAction(objects);
        }

        public override string ToString()
        {
            return Properties.Resources.ClearList;
        }
    }

    /// <summary>
    /// Undo record for a move within a list; Undo hands the object and its previous index to the
    /// callback.
    /// </summary>
    public class ChangeObjectPosition : DataModification
    {
        Action<CustomEFObject, int> undoAction;

        public ChangeObjectPosition(Action<CustomEFObject, int> aUndoAction, CustomEFObject aObject, int aOldIndex)
        {
            undoAction = aUndoAction;
            Object = aObject;
            OldIndex = aOldIndex;
        }

        public CustomEFObject Object { get; private set; }

        public int OldIndex { get; private set; }

        public override void Undo()
        {
            undoAction(Object, OldIndex);
        }

        public override void Dispose()
        {
            undoAction = null;
            Object = null;
        }

        public override string ToString()
        {
            return string.Format(Properties.Resources.ChangePositionOf_F1, Object.GetType().GetDisplayName());
        }
    }
    
    /// <summary>
    /// Undo record for an addition; Undo passes the object to the callback, and ToString returns an
    /// empty string once the object is gone.
    /// </summary>
    public class AddObject : DataModification
    {
        Action<CustomEFObject> undoAction;

        public AddObject(Action<CustomEFObject> aUndoAction, CustomEFObject aObject)
        {
            undoAction = aUndoAction;
            Object = aObject;
        }

        public CustomEFObject Object { get; internal set; }

        public override void Undo()
        {
            undoAction(Object);
        }

        public override void Dispose()
        {
            undoAction = null;
            Object = null;
        }

        public override string ToString()
        {
            if (Object == null)
                return string.Empty;
            return string.Format(Properties.Resources.AddObject_F1, Object.GetType().GetDisplayName());
        }
    }
}
