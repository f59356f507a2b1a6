/*
 * Rules that cancel a pending change by setting Handeled. DeletingReferedObjectRule and
 * ChangePropertyOfReferedObjectRule share a two-step check. First, the entity's related collection
 * ends in the given context are read through the ObjectContext state manager. Then, unless the
 * entity is still Added, each Locals context's same-Id copy is checked for unsaved local entities
 * referencing it through foreign-key associations. ChangingSystemObject looks only at _SystemId.
 */
using System;
using System.ComponentModel;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Core.Objects.DataClasses;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Reflection;

namespace EFCore
{
    public class DeletingReferedObjectRule : DataChangingRule
    {
        public DeletingReferedObjectRule() : base(Properties.Resources.CanNotDeleteObjectReferencedByOthers) {}
        public DeletingReferedObjectRule(string aMessage) : base(aMessage) { }
        /// <summary>
        /// Locals are further contexts whose unsaved Local entities are also searched for
        /// references; without them only the relationship check runs.
        /// </summary>
        public DeletingReferedObjectRule(params CoreContext[] aLocals) : base(Properties.Resources.CanNotDeleteObjectReferencedByOthers) { Locals = aLocals; }
        public DeletingReferedObjectRule(string aMessage, params CoreContext[] aLocals) : base(aMessage) { Locals = aLocals; }
        public CoreContext[] Locals { get; private set; }

        /// <summary>
        /// Reacts only to Deleting. A delete is refused when a related end still lists dependents
        /// under a relationship without delete behavior, or when a Locals entity points at this
        /// object.
        /// </summary>
        public override void Handle(CoreContext aContext, DataChangingEventArgs e)
        {
            if (e.DataChangingType != DataChangingType.Deleting)
            {
                return;
            }
            // Assumes Deleting always arrives as ListChangingEventArgs; other arg types make le
            // null and the next line throws.
            ListChangingEventArgs le = e as ListChangingEventArgs;

            //Check DB relationships
            foreach (IRelatedEnd lRelatedEnd in ((IObjectContextAdapter)aContext).ObjectContext.ObjectStateManager.GetObjectStateEntry(le.Object).RelationshipManager.GetAllRelatedEnds())
            {
                // Only ends implementing IListSource, the collection side of a one-to-many
                // relationship, are examined.
                if (lRelatedEnd is IListSource)
                {
                    //its one to many
                    RelationshipEndMember lRelationOwnerEnd = (((AssociationType)lRelatedEnd.RelationshipSet.ElementType).Constraint.FromRole);
                    // Applies only when the deleted object's type is the FromRole of the
                    // association and that role has no delete behavior, so cascade-delete
                    // relationships never block.
                    if (((RefType)lRelationOwnerEnd.TypeUsage.EdmType).ElementType.Name.Equals(le.Object.GetType().Name) && lRelationOwnerEnd.DeleteBehavior == OperationAction.None)
                    {
                        //cancel operation
                        if (!((lRelatedEnd as System.Collections.IEnumerable).IsEmpty()))
                        {
                            e.Handeled = true;
                            return;
                        }
                    }
                }
            }

            // Check not persisted refrences
            if (aContext.Entry(le.Object).State == System.Data.Entity.EntityState.Added)
            {
                // An Added object skips the Locals search, leaving only the relationship check
                // above.
                return;
            }

            // A null Locals, from constructors without it, acts as an empty list.
            foreach (CoreContext lContext in Locals ?? new CoreContext[0])
            {
                // The copy in another context is matched by Id only, within the set of the same
                // runtime type.
                CustomEFObject lObject = lContext.Set(le.Object.GetType()).Local.Cast<CustomEFObject>().FirstOrDefault(t => t.Id == le.Object.Id);

                if (lObject != null)
                {
                    Type lType = lObject.GetType();
                    MetadataWorkspace lSpace = ((IObjectContextAdapter)lContext).ObjectContext.MetadataWorkspace;
                    var lCollection = lSpace.GetItems<AssociationType>(DataSpace.CSpace).Where(t => t.IsForeignKey
                                                                                                    && t.Constraint.FromRole is AssociationEndMember
                                                                                                    && (t.Constraint.FromRole as AssociationEndMember).DeleteBehavior == OperationAction.None
                                                                                                    && (t.Constraint.FromRole as AssociationEndMember).GetEntityType().FullName == lType.FullName);
                    var typeMap = (lSpace.GetItemCollection(DataSpace.OSpace) as ObjectItemCollection);
                    foreach (AssociationType lAssociation in lCollection)
                    {
                        // The CLR type of the first association end and the ClrPropertyInfo of the
                        // first relationship end are used to read references from that type's
                        // Local entities.
                        Type lRefType = typeMap.GetClrType(lSpace.GetObjectSpaceType(lAssociation.AssociationEndMembers[0].GetEntityType()));
                        PropertyInfo lProp = lAssociation.RelationshipEndMembers[0].MetadataProperties.FirstOrDefault(t => t.Name == "ClrPropertyInfo").Value as PropertyInfo;
                        //cancel operation
                        e.Handeled = lContext.Set(lRefType).Local.Cast<CustomEFObject>().Any(t => lProp.GetValue(t, null) == lObject);
                        if (e.Handeled)
                        {
                            return;
                        }
                    }
                }
            }
        }
    }
    /// <summary>
    /// Blocks editing, moving or removing records whose _SystemId is above zero; other change
    /// types leave lObject null and Handeled false.
    /// </summary>
    public class ChangingSystemObject : DataChangingRule
    {
        public ChangingSystemObject() : base(Properties.Resources.CanNotDeleteOrChangeSystemObject) { }
        public ChangingSystemObject(string aMessage) : base(aMessage) { }

        public override void Handle(CoreContext aContext, DataChangingEventArgs e)
        {
            CustomEFObject lObject = null;
            if (e.DataChangingType == DataChangingType.Changing)
            {
                // A move in a list is a Changing event too, carried by ListChangingEventArgs.
                lObject = e is ListChangingEventArgs ? (e as ListChangingEventArgs).Object : (e as ObjectChangingEventArgs).Object;
            }
            else if (e.DataChangingType == DataChangingType.Deleting)
            {
                lObject = (e as ListChangingEventArgs).Object;
            }

            // The result replaces any earlier Handeled value; objects without ISystem, or with
            // _SystemId of zero or below, pass.
            e.Handeled = lObject is ISystem && (lObject as ISystem)._SystemId > 0;
        }
    }
    public class ChangePropertyOfReferedObjectRule : DataChangingRule
    {
        public ChangePropertyOfReferedObjectRule(Type aEntity, string aProperty) : base(Properties.Resources.CanNotChangePropertyOfReferecedObject)
        {
            Entity = aEntity;
            Property = aProperty;
        }
        public ChangePropertyOfReferedObjectRule(Type aEntity, string aProperty, string aMessage) : base(aMessage)
        {
            Entity = aEntity;
            Property = aProperty;
        }
        /// <summary>
        /// Locals work as in the deletion rule: contexts whose Local entities are searched for
        /// references.
        /// </summary>
        public ChangePropertyOfReferedObjectRule(Type aEntity, string aProperty, params CoreContext[] aLocals) : base(Properties.Resources.CanNotChangePropertyOfReferecedObject)
        {
            Entity = aEntity;
            Property = aProperty;
            Locals = aLocals;
        }
        public ChangePropertyOfReferedObjectRule(Type aEntity, string aProperty, string aMessage, params CoreContext[] aLocals) : base(aMessage)
        {
            Entity = aEntity;
            Property = aProperty;
            Locals = aLocals;
        }
        public CoreContext[] Locals { get; private set; }
        public Type Entity { get; private set; }
        public string Property { get; private set; }

        /// <summary>
        /// Only edits to the named Property of exactly the Entity type count, since GetType is
        /// compared with Equals and subclasses do not match. Unlike the deletion rule, neither step
        /// checks delete behavior. Any non-empty child collection where the object is principal, or
        /// any unsaved Locals reference, blocks the change.
        /// </summary>
        public override void Handle(CoreContext aContext, DataChangingEventArgs e)
        {
            if (!(e is ObjectChangingEventArgs))
            {
                return;
            }
            ObjectChangingEventArgs le = e as ObjectChangingEventArgs;
            if (!le.Object.GetType().Equals(Entity) || !le.Property.Equals(Property))
            {
                return;
            }

            // Check DB relationships
            foreach (IRelatedEnd lRelatedEnd in ((IObjectContextAdapter)aContext).ObjectContext.ObjectStateManager.GetObjectStateEntry(le.Object).RelationshipManager.GetAllRelatedEnds())
            {
                if (lRelatedEnd is IListSource && ((lRelatedEnd.RelationshipSet.ElementType as AssociationType).Constraint.FromRole.TypeUsage.EdmType as RefType).ElementType.Name.Equals(le.Object.GetType().Name))
                {
                    if (!((lRelatedEnd as System.Collections.IEnumerable).IsEmpty()))
                    {
                        //cancel operation
                        e.Handeled = true;
                        return;
                    }
                }
            }

            // Check not persisted refrences
            if (aContext.Entry(le.Object).State == System.Data.Entity.EntityState.Added)
            {
                return;
            }

            foreach (CoreContext lContext in Locals ?? new CoreContext[0])
            {
                CustomEFObject lObject = lContext.Set(le.Object.GetType()).Local.Cast<CustomEFObject>().FirstOrDefault(t => t.Id == le.Object.Id);

                if (lObject != null)
                {
                    Type lType = lObject.GetType();
                    MetadataWorkspace lSpace = ((IObjectContextAdapter)lContext).ObjectContext.MetadataWorkspace;
                    var lCollection = lSpace.GetItems<AssociationType>(DataSpace.CSpace).Where(t => t.IsForeignKey
                                                                                                    && t.Constraint.FromRole is AssociationEndMember
                                                                                                    && (t.Constraint.FromRole as AssociationEndMember).GetEntityType().FullName == lType.FullName);
                    var typeMap = (lSpace.GetItemCollection(DataSpace.OSpace) as ObjectItemCollection);
                    foreach (AssociationType lAssociation in lCollection)
                    {
                        Type lRefType = typeMap.GetClrType(lSpace.GetObjectSpaceType(lAssociation.AssociationEndMembers[0].GetEntityType()));
                        PropertyInfo lProp = lAssociation.RelationshipEndMembers[0].MetadataProperties.FirstOrDefault(t => t.Name == "ClrPropertyInfo").Value as PropertyInfo;
                        //cancel operation
                        e.Handeled = lContext.Set(lRefType).Local.Cast<CustomEFObject>().Any(t => lProp.GetValue(t, null) == lObject);
                        if (e.Handeled)
                        {
                            return;
                        }
                    }
                }
            }
        }
    }
}
