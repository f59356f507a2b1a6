/*
 * Maps objects of a source graph to their counterparts during a copy. Match registers a pair, and
 * matching the same source twice throws from Dictionary.Add. GetMatch returns the registered
 * counterpart. For an unregistered object it throws if root appears in that object's owner chain,
 * so objects inside the copied tree must be matched before anything references them. Any other
 * object is returned as is or, when a context is given, replaced by the entity of the same type
 * and Id found there.
 */
using System;
using System.Collections.Generic;

namespace EFCore
{
    public class ReadContext : IDisposable
    {
        CoreContext references;
        CustomEFObject root;

        public ReadContext(CustomEFObject Root, CoreContext References)
        {
            root = Root;
            references = References;
        }

        protected Dictionary<CustomEFObject, CustomEFObject> mapping = new Dictionary<CustomEFObject, CustomEFObject>();

        public virtual CustomEFObject GetMatch(CustomEFObject Object)
        {
            if (Object == null)
                return null;

            CustomEFObject lResult = null;
            if (!mapping.TryGetValue(Object, out lResult))
            {
                for (var lRoot = Object.GetOwner(); lRoot != null; lRoot = lRoot.GetOwner())
                {
                    if (lRoot == root)
                    {
                        throw new Exception("It's not a possable create a copy of object, contact the developer. Error code 25022019-1");
                    }
                }
                if (references == null)
                {
                    lResult = Object;
                }
                else
                {
                    // Entities found here are not added to mapping, so every call searches again.
                    lResult = references.Set(Object.GetType()).Find(Object.Id) as CustomEFObject;
                }
                if(lResult == null)
                {
                    throw new Exception("It's not a possable create a copy of object, contact the developer. Error code 25022019-2");
                }
            }

            return lResult;
        }

        public void Match(CustomEFObject aSource, CustomEFObject aTarget)
        {
            mapping.Add(aSource, aTarget);
        }

        public void Dispose()
        {
            mapping.Clear();
            references = null;
            root = null;
        }
    }
}
