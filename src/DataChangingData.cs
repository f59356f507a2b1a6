/*
 * Declares the vocabulary shared by the data layer: the kinds of change an object can undergo,
 * interfaces for ordered items, system ids, child lists and single children, and the delegate
 * signature for reporting a change that a rule rejected. Deleting and Changing carry
 * resource-based descriptions for display, while Adding has none.
 */
using System;
using System.ComponentModel;

namespace EFCore {
    public enum DataChangingType {
        [DescriptionRes(typeof(EFCore.Properties.Resources), "DeletingAnObject")]
        Deleting,
        [DescriptionRes(typeof(EFCore.Properties.Resources), "EditAnObject")]
        Changing,        
        Adding
    };

    public interface IPositional {
        int _Position { get; set; }
        int Position { get; set; }
    };

    public delegate void DataChangingErrorEventHandler(CoreContext aContext, DataChangingEventArgs e, DataChangingRule aTriggeredRule);

    public interface ISystem {
        long _SystemId { get; set; }
    }

    public interface IEFList {
        void UpdatePosition(CustomEFObject aItem, bool aNotifyChanges = true);
        void OnListChanged(ListChangedType aChangedType, int aIndex);
        CustomEFObject AddChild(Type aType, bool aFillNew);
        void Reload();
        CustomEFObject GetOwner();
        void ItemChanged(Object sender, PropertyChangedEventArgs e);
        void DeleteAll();
    }

    public interface IEFSingleChild {
        void AddChild(Type aChildType, bool aFillNew = true);
        void AddChild();
        bool ChildExist { get; set; }
    }
}
