/*
 * Records, for an XML import, which entity each source object read from the file was matched to or
 * created as, and offers lookups over those pairs. Import fills Resolver through Match, filters
 * candidates with IsMatched and resolves owners with GetMatched. Property comparisons first
 * translate source references into their matched targets, and FindByUniqueIndex uses this to pick
 * the candidate equal on all indexed properties.
 */
using Microsoft.SqlServer.Server;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Core.Metadata.Edm;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Data.Entity.Core.Objects.DataClasses;

namespace EFCore
{
    public class ImportContext
    {
        public ImportContext(DbContext aContext)
        {
            Resolver = new Dictionary<CustomEFObject, CustomEFObject>();
            Context = aContext;
        }

        public System.Data.Entity.DbContext Context { get; private set; }

        /// <summary>
        /// Keys are source objects and values are their targets; a value is null only if Match was
        /// given null.
        /// </summary>
        public Dictionary<CustomEFObject, CustomEFObject> Resolver { get; private set; }

        public void Match(CustomEFObject aSource, CustomEFObject aTarget)
        {
            if (Resolver.ContainsKey(aSource))
                Resolver[aSource] = aTarget;
            else
                Resolver.Add(aSource, aTarget);
        }

        /// <summary>
        /// Linear search over all values, so the cost grows with the number of pairs.
        /// </summary>
        public bool IsMatched(CustomEFObject aTarget)
        {
            return Resolver.Values.Contains(aTarget);
        }

        /// <summary>
        /// Returns null when neither an exact-type nor a subclass source has this Id.
        /// </summary>
        public CustomEFObject GetSource(Type aObjectType, Int64 aId)
        {
            var lResult = Resolver.Keys.FirstOrDefault(t => t.GetType().Equals(aObjectType) && t.Id == aId);
            
            // если не найден, то пытаемся найти субкласс
            
            if (lResult == null)
                lResult = Resolver.Keys.FirstOrDefault(t => t.GetType().IsSubclassOf(aObjectType) && t.Id == aId);
                            
            return lResult;
        }

        /// <summary>
        /// Throws KeyNotFoundException when aSource was never matched.
        /// </summary>
        public virtual CustomEFObject GetMatched(CustomEFObject aSource)
        {
            return Resolver[aSource];
        }

        public Boolean Terminate { get; set; }

        public Boolean IsEquals(PropertyInfo aProperty, CustomEFObject aSource, CustomEFObject aTarget)
        {
            var lSourceValue = aProperty.GetValue(aSource, null);
            var lTargetValue = aProperty.GetValue(aTarget, null);
            // When both values are CustomEFObject, the source value is replaced by its matched
            // target, so references compare by pairing; that source reference must already be
            // matched.
            if (lSourceValue is CustomEFObject && lTargetValue is CustomEFObject)
                lSourceValue = this.GetMatched(lSourceValue as CustomEFObject);

            return Object.Equals(lSourceValue, lTargetValue);
        }

        /// <summary>
        /// True when every property compares equal; an empty list yields true.
        /// </summary>
        public Boolean IsEquals(IEnumerable<PropertyInfo> aProperties, CustomEFObject aSource, CustomEFObject aTarget)
        {
            return !aProperties.Any(t => !this.IsEquals(t, aSource, aTarget));
        }
        


        /// <summary>
        /// Uses the same substitution of foreign keys by navigation properties as
        /// CoreContext.GetUniqueIndexes; returns null when the type has no indexed properties or no
        /// applicant matches them all.
        /// </summary>
        public CustomEFObject FindByUniqueIndex(CustomEFObject aSource, IEnumerable<CustomEFObject> aApplicants)
        {
            var lIndexes = aSource.GetType().GetProperties().Where(t => t.GetCustomAttributes(typeof(IndexAttribute), true).Count() > 0).ToList();

            var lEntityType = ((IObjectContextAdapter)Context).ObjectContext.MetadataWorkspace.GetItem<EntityType>(aSource.GetType().FullName, DataSpace.OSpace);
            if (lEntityType != null)
            {
                lEntityType = ((IObjectContextAdapter)Context).ObjectContext.MetadataWorkspace.GetEdmSpaceType(lEntityType) as EntityType;
                foreach (var lNP in lEntityType.NavigationProperties)
                {
                    var lDPs = lNP.GetDependentProperties();
                    if (lDPs.FirstOrDefault() != null)
                    {
                        var lProperty = lIndexes.FirstOrDefault(t => t.Name.Equals(lDPs.FirstOrDefault().Name));
                        if (lProperty != null)
                            lIndexes[lIndexes.IndexOf(lProperty)] = aSource.GetType().GetProperty(lNP.Name);
                    }
                }
            }

            if (lIndexes.Count() > 0)
                return aApplicants.FirstOrDefault(t => IsEquals(lIndexes,  aSource, t));
            
            return null;
        }
    }
}
