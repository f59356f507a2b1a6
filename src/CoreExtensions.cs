/*
 * Reflection, Entity Framework and collection helpers used by the entity and rule code. They read
 * attributes for display text, resolve dotted property paths, pick unique Name values, find
 * neighbours in sequences and roll back pending DbContext changes. The methods share no state. The
 * path-based GetDisplayName calls the PropertyInfo overload for each segment. GetDomainId reads a
 * getter's IL through Mono.Reflection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Reflection;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel;
using Mono.Reflection;
using System.Data.Entity.Core.Metadata.Edm;

namespace EFCore
{
    public static class CoreExtensions
    {
        /// <summary>
        /// Walks from aToCheck itself up the base-class chain, turning each generic type into its
        /// definition before comparing, so generic bases must be passed open: List&lt;int&gt;
        /// against typeof(List&lt;&gt;) gives true. Interfaces are not visited, and the loop stops
        /// before object, so typeof(object) as aBaseType gives false.
        /// </summary>
        public static bool IsSubclassOfGeneric(this Type aToCheck, Type aBaseType)
        {
            for (; aToCheck != typeof(object) && aToCheck != null; aToCheck = aToCheck.BaseType)
            {
                Type lCur = aToCheck.IsGenericType ? aToCheck.GetGenericTypeDefinition() : aToCheck;
                if (aBaseType == lCur)
                {
                    return true;
                }
            }
            return false;
        }
        public static bool IsComplex(this Type aType)
        {
            return aType.GetCustomAttributes(typeof(ComplexTypeAttribute), true).Any();
        }
        /// <summary>
        /// Returns the item whose selected value is nearest aValue, or null for an empty source.
        /// Only a strictly smaller distance replaces the pick, so ties keep the earlier item:
        /// values 1, 4, 6 with aValue 5 give distances 4, 1, 1, and the item with 4 wins.
        /// </summary>
        public static T ClosestTo<T>(this IEnumerable<T> aSource, Func<T, double> aSelector, double aValue) where T : CustomEFObject
        {
            double lMin = double.MaxValue;
            T result = null;
            foreach (T item in aSource)
            {
                double lCurrent = aSelector(item);

                if (Math.Abs(aValue - lCurrent) < lMin) { result = item; lMin = Math.Abs(aValue - lCurrent); }
            }
            return result;
        }
        /// <summary>
        /// Returns the element just before aItem, compared with ==. If aItem is first the result is
        /// null; if it is absent, the loop never breaks and the last element comes back.
        /// </summary>
        public static T Previous<T>(this IEnumerable<T> aSource, T aItem) where T : CustomEFObject
        {
            T result = null;
            foreach (T item in aSource)
            {
                if (item == aItem)
                {
                    break;
                }
                result = item;
            }
            return result;
        }
        /// <summary>
        /// At most one element is enumerated, even for long or lazy sequences.
        /// </summary>
        public static bool IsEmpty(this IEnumerable aSource)
        {
            foreach (object local in aSource)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Only the simple type name is compared, so a same-named class in another namespace also
        /// counts as mapped.
        /// </summary>
        public static bool IsMapped(this DbContext aContext, Type aEntity)
        {
            string entityName = aEntity.Name;
            return ((IObjectContextAdapter)aContext).ObjectContext.MetadataWorkspace.GetItems<EntityType>(DataSpace.CSpace).Any(e => e.Name == entityName);
        }
        public static bool IsMapped(this PropertyInfo aProperty)
        {
            return aProperty.GetCustomAttributes(typeof(NotMappedAttribute), true).Count() == 0;
        }
        /// <summary>
        /// Rolls back every tracked change except entries whose entity appears in aFilter; a null
        /// filter rolls back all.
        /// </summary>
        public static void UndoChanges(this DbContext aContext, List<System.Data.Entity.Infrastructure.DbEntityEntry> aFilter = null)
        {
            // Direct property edits show up in entry states only after detection, so without this
            // call edited entities could look Unchanged and be skipped.
            aContext.ChangeTracker.DetectChanges();

            // ToList snapshots the entries because Remove and Reload change states during the
            // loop.
            foreach (System.Data.Entity.Infrastructure.DbEntityEntry lItem in aContext.ChangeTracker.Entries().Where(e => e.State != EntityState.Unchanged).ToList())
            {
                object o = lItem.Entity;
                if (o != null && (aFilter == null || aFilter.Find(ee => ee.Entity == lItem.Entity) == null))
                {
                    //new entity, detaching it
                    if (lItem.State == EntityState.Added)
                    {
                        aContext.Set(o.GetType()).Remove(o);
                    }
                    //modified entity, setting property values back to originals
                    else if (lItem.State == EntityState.Modified)
                    {
                        lItem.Reload();
                    }
                    else if (lItem.State == EntityState.Deleted)
                    {
                        // Reloading a Deleted entry reads the row again and cancels the pending
                        // delete.
                        lItem.Reload();
                    }
                }
            }
        }
        /// <summary>
        /// Returns the first of "aBase 1", "aBase 2", … not already used as a Name in aSource,
        /// compared case-insensitively. Example: names "Item 1" and "item 2" with aBase "Item" give
        /// "Item 3". aBase itself is returned only when T has no writable Name.
        /// </summary>
        public static string GetUniqueName<T>(this IEnumerable<T> aSource, string aBase)
        {
            PropertyInfo lProp = typeof(T).GetProperty("Name");
            if (lProp != null && lProp.CanWrite)
            {
                int counter = 1;

                while (true)
                {
                    string lCandidate = string.Format("{0} {1}", aBase, counter);
                    if (!aSource.Any(t => string.Compare(lProp.GetValue(t, null)?.ToString(), lCandidate, true) == 0))
                    {
                        return lCandidate;
                    }

                    counter++;
                }
            }
            return aBase;
        }

        /// <summary>
        /// Appends the first free counter to aObject's current Name, writes it back and returns
        /// true, or returns false when there is no writable Name. Matching is case-sensitive. An
        /// object named "Copy" in a list holding "Copy 1" becomes "Copy 2".
        /// </summary>
        public static bool SetUniqueName(this IEnumerable aSource, object aObject)
        {
            PropertyInfo lProp = aObject.GetType().GetProperty("Name");
            if (lProp != null && lProp.CanWrite)
            {
                int counter = 1;

                while (true)
                {
                    string lCandidate = string.Format("{0} {1}", lProp.GetValue(aObject, null), counter);
                    if (!aSource.Cast<object>().Any(t => lProp.GetValue(t, null).Equals(lCandidate)))
                    {
                        lProp.SetValue(aObject, lCandidate, null);
                        return true;
                    }

                    counter++;
                }
            }
            return false;
        }
        public static string GetDisplayName(this Type aType)
        {
            DisplayNameAttribute attribute = aType.GetCustomAttributes(typeof(DisplayNameAttribute), true).FirstOrDefault() as DisplayNameAttribute;
            if (attribute == null)
            {
                return aType.Name;
            }

            return attribute.DisplayName;
        }
        /// <summary>
        /// Unlike the PropertyInfo overload, a missing Description gives an empty string, not the
        /// name.
        /// </summary>
        public static string GetDescription(this Type aType)
        {
            DescriptionAttribute attribute = aType.GetCustomAttributes(typeof(DescriptionAttribute), true).FirstOrDefault() as DescriptionAttribute;
            if (attribute == null)
            {
                return string.Empty;
            }

            return attribute.Description;
        }
        /// <summary>
        /// A Category is used only together with a DisplayName: Category "General" and DisplayName
        /// "Width" give "General. Width", while a Category alone yields the plain property name.
        /// </summary>
        public static string GetDisplayName(this PropertyInfo aProperty)
        {

            DisplayNameAttribute attribute = aProperty.GetCustomAttributes(typeof(DisplayNameAttribute), true).FirstOrDefault() as DisplayNameAttribute;
            if (attribute == null)
            {
                return aProperty.Name;
            }

            CategoryAttribute cat = aProperty.GetCustomAttributes(typeof(CategoryAttribute), true).FirstOrDefault() as CategoryAttribute;
            if (cat == null)
            {
                return attribute.DisplayName;
            }

            return string.Format("{0}. {1}", cat.Category, attribute.DisplayName);
        }

        public static string CalculatedFrom(this PropertyInfo aProperty)
        {
            object[] lAttributes = aProperty.GetCustomAttributes(typeof(Calculated2WaysAttribute), true);
            if (lAttributes.FirstOrDefault() == null)
            {
                return null;
            }

            return (lAttributes.FirstOrDefault() as Calculated2WaysAttribute).PropertyName;
        }
        public static string GetDescription(this PropertyInfo aProperty)
        {

            DescriptionAttribute attribute = aProperty.GetCustomAttributes(typeof(DescriptionAttribute), true).FirstOrDefault() as DescriptionAttribute;
            if (attribute == null)
            {
                return aProperty.Name;
            }

            return attribute.Description;
        }

        /// <summary>
        /// Translates a dotted path segment by segment, following each property's type to resolve
        /// the next. At the first unknown segment the loop stops and the rest stays as written:
        /// with Owner shown as "Holder", "Owner.Missing.Name" gives "Holder.Missing.Name".
        /// </summary>
        public static string GetDisplayName(this Type aType, string aMember)
        {
            string[] lMembers = aMember.Split('.');
            for (int i = 0; i < lMembers.Count(); i++)
            {
                PropertyInfo lCurr = aType.GetProperty(lMembers[i]);
                if (lCurr == null) { break; }
                lMembers[i] = lCurr.GetDisplayName();
                aType = lCurr.PropertyType;
            }
            return string.Join(".", lMembers);
        }

        /// <summary>
        /// Only double and double? getters are inspected. Their IL is scanned for the first call to
        /// a method named GetMeasured. The operand of the instruction two steps earlier is parsed
        /// as a long. Every other case returns -1.
        /// </summary>
        public static long GetDomainId(this PropertyInfo aProperty)
        {
            if (aProperty.PropertyType.Equals(typeof(double)) || aProperty.PropertyType.Equals(typeof(double?)))
            {
                MethodInfo method = aProperty.GetGetMethod();
                Instruction lIns = method.GetInstructions().FirstOrDefault(t => t.Operand is MethodInfo && (t.Operand as MethodInfo).Name.Equals("GetMeasured"));
                if (lIns != null)
                {
                    if (lIns.Previous?.Previous?.Operand != null)
                    {
                        return long.Parse(lIns.Previous.Previous.Operand.ToString());
                    }
                }
            }
            return -1;
        }
        /// <summary>
        /// Resolves a dotted path, looking each property up on the runtime type of the current
        /// value. A segment may end in [n] to take item n of a collection, as in "Items[2].Name". A
        /// missing property, null step, out-of-range index or empty path gives null.
        /// </summary>
        public static object GetValue(this object aObject, string aPath)
        {
            if (!string.IsNullOrEmpty(aPath))
            {
                string[] lPaths = aPath.Split('.');
                object lResult = aObject;

                foreach (string path in lPaths)
                {
                    if (lResult == null) break;

                    if (path.Contains("["))
                    {
                        // The index is the text between the first '[' and ']': "Items[2]" gives 2
                        // and property name "Items".
                        int lCounter = Convert.ToInt32(path.Substring(path.IndexOf("[") + 1, path.IndexOf("]") - path.IndexOf("[") - 1));
                        string lPropName = path.Substring(0, path.IndexOf("["));

                        PropertyInfo lProp = lResult.GetType().GetProperty(lPropName);
                        lResult = (lProp != null) ? lProp.GetValue(lResult, null) : null;

                        if (lResult != null)
                        {
                            // The collection must expose Count and an Item indexer; only indexes
                            // from 0 to below Count are read.
                            if (lCounter >= 0 && (int)lResult.GetType().GetProperty("Count").GetValue(lResult, null) > lCounter)
                            {
                                lResult = lResult.GetType().GetProperty("Item").GetValue(lResult, new object[] { lCounter });
                            }
                            else
                            {
                                lResult = null;
                            }
                        }
                    }
                    else
                    {
                        PropertyInfo lProp = lResult.GetType().GetProperty(path);
                        lResult = (lProp != null) ? lProp.GetValue(lResult, null) : null;
                    }
                }

                return lResult;
            }

            return null;
        }
    }
}
