/*
 * Event arguments describing a pending data change, with Handeled as the flag rules set to true to
 * cancel it. ListChangingEventArgs carries a list, the affected object and its old and new
 * positions. ObjectChangingEventArgs carries a property name with its old and new values.
 * MeasuredPropertyChangingEventArgs adds an old value source visible only to subclasses.
 */
using System;
using System.Collections;

namespace EFCore
{
    public class DataChangingEventArgs
    {
        public DataChangingEventArgs(DataChangingType aDataChangingType)
        {
            DataChangingType = aDataChangingType;
        }
        public DataChangingType DataChangingType { get; private set; }

        /// <summary>
        /// Starts false; a rule sets it to true to cancel the change.
        /// </summary>
        public bool Handeled;
    }

    public class ListChangingEventArgs : DataChangingEventArgs
    {
        public ListChangingEventArgs(DataChangingType aDataChangingType, IList aList, CustomEFObject aObject, int aOldIndex, int aNewIndex) : base(aDataChangingType)
        {

            List = aList;
            Object = aObject;
            OldIndex = aOldIndex;
            NewIndex = aNewIndex;
        }
        public IList List { get; private set; }
        public CustomEFObject Object { get; private set; }
        public int OldIndex { get; private set; }
        public int NewIndex { get; private set; }
    }

    public class ObjectChangingEventArgs : DataChangingEventArgs
    {
        /// <summary>
        /// The change type is fixed to Changing, so property edits never arrive as Deleting.
        /// </summary>
        public ObjectChangingEventArgs(CustomEFObject aObject, string aProperty, object aOldValue, object aNewValue) : base(DataChangingType.Changing)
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
    }

    public class MeasuredPropertyChangingEventArgs : ObjectChangingEventArgs
    {
        public MeasuredPropertyChangingEventArgs(CustomEFObject aObject, string aProperty, object aOldValue, object aNewValue, object aOldValueSource) : base(aObject, aProperty, aOldValue, aNewValue)
        {
            OldValueSource = aOldValueSource;
        }
        protected object OldValueSource { get; set; }
    }
}
