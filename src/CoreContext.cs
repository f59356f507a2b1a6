/*
 * Provides an Entity Framework 6 context over domains, measures, unit systems, units of measure,
 * key/value system data and lock rows, plus static helpers that export an object graph to XML,
 * import such XML back and validate CustomEFObject trees. Every CustomEFObject the state manager
 * adds is handed this context. Import reads elements in document order and pairs each one with an
 * existing or new entity in an ImportContext. New targets keep their notifications locked until
 * the loop ends. Object locks are LockedObjects rows keyed by type name and id and tied to the SQL
 * Server session id.
 */
using Microsoft.SqlServer.Server;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Validation;
using System.Xml;
using System.Reflection;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using EFCore.Properties;
using System.Data.Entity.Core.EntityClient;
using System.Data.SqlClient;
using System.Data;
using System.Data.Entity.Core.Metadata.Edm;

namespace EFCore
{
	public class CoreContext : DbContext
	{
        private static UnitSystem currentUnitSystem;
        public ModificationsStack Modifications { get; private set; } = new ModificationsStack();
        public List<DataChangingRule> Rules { get; private set; } = new List<DataChangingRule>();


        public event DataChangingErrorEventHandler DataChangingError;
        

        public CoreContext() : base()
        {
            ((IObjectContextAdapter)this).ObjectContext.ObjectStateManager.ObjectStateManagerChanged += new CollectionChangeEventHandler(ObjectStateManagerChanged);
            // With proxies and automatic change detection off, entities are plain objects, so
            // edits to tracked entities reach the context only through DetectChanges or explicit
            // entry states. This constructor keeps lazy loading off; the connection-string
            // constructor turns it on.
            Configuration.LazyLoadingEnabled = false;
            Configuration.ProxyCreationEnabled = false;
            Configuration.AutoDetectChangesEnabled = false;
        }

        public CoreContext(string nameOrConnectionString) : base(nameOrConnectionString)
        {
            ((IObjectContextAdapter)this).ObjectContext.ObjectStateManager.ObjectStateManagerChanged += new CollectionChangeEventHandler(ObjectStateManagerChanged);
            Configuration.LazyLoadingEnabled = true;
            Configuration.ProxyCreationEnabled = false;
            Configuration.AutoDetectChangesEnabled = false;
        }

        #region Domains
        [Browsable(false)]
        public DbSet<Domain> _Domains { get; set; }
        #endregion

        #region Measures
        [Browsable(false)]
        public DbSet<Measure> _Measures { get; set; }
        #endregion

        #region UnitSystems
        [Browsable(false)]
        public DbSet<UnitSystem> _UnitSystems { get; set; }
        #endregion


        [Browsable(false)]
        public DbSet<UnitOfMeasure> _UnitOfMeasures { get; set; }


		protected override void OnModelCreating(DbModelBuilder modelBuilder)
		{
			base.OnModelCreating(modelBuilder);
			modelBuilder.Configurations.Add(new EntitiesConfiguration.Domain());
			modelBuilder.Configurations.Add(new EntitiesConfiguration.UnitOfMeasure());
            modelBuilder.Configurations.Add(new EntitiesConfiguration.DomainInUS());
        }

        /// <summary>
        /// Only additions of CustomEFObject instances get SetContext(this). These cover objects
        /// that are added, attached or materialized by a query, so each tracked object can reach
        /// the context that tracks it.
        /// </summary>
        private void ObjectStateManagerChanged(object sender, CollectionChangeEventArgs e)
        {
            if ((e.Element is CustomEFObject) && e.Action == CollectionChangeAction.Add)
            {
                (e.Element as CustomEFObject).SetContext(this);
            }
        }

        public static UnitSystem CurrentUnitSystem
        {
            get 
            {
                return currentUnitSystem;
            }
            set 
            {                
                // Assigning the value already held returns early, so handlers run only when a
                // different object (compared by ==) is set.
                if (currentUnitSystem == value)
                    return;

                currentUnitSystem = value;
                _CurrentUnitSystemChanged();
            }
        }

        public static event EventHandler CurrentUnitSystemChanged;
        /// <summary>
        /// Handlers get a null sender and null args, so they must read CurrentUnitSystem to learn
        /// the new value.
        /// </summary>
        public static void _CurrentUnitSystemChanged()
        {
            if(CurrentUnitSystemChanged!=null)
                CurrentUnitSystemChanged(null, null);
        }

        /// <summary>
        /// Builds the EFSet through the ref field and calls Load only on the first call; later
        /// calls return the same cached set without loading again.
        /// </summary>
        public EFSet<Entity> GetEntities<Entity>(ref EFSet<Entity> aEFSet, DbSet<Entity> aDBSet) where Entity : CustomEFObject, new()
        {
            if (aEFSet == null)
            {
                aEFSet = new EFSet<Entity>(this);
                aEFSet.Load();
            }

            return aEFSet;
        }


		[DisplayNameRes(typeof(Resources), "Domains")]
		public EFSet<Domain> Domains { get { return GetEntities(ref domains, _Domains); } } EFSet<Domain> domains;
        [DisplayNameRes(typeof(Resources), "Measures")]
        public EFSet<Measure> Measures { get { return GetEntities(ref measures, _Measures); } } EFSet<Measure> measures;
        [DisplayNameRes(typeof(Resources), "UnitSystems")]
        public EFSet<UnitSystem> UnitSystems { get { return GetEntities(ref unitSystems, _UnitSystems); } } EFSet<UnitSystem> unitSystems;
        [Browsable(false)]
        public DbSet<SystemData> _SystemDatas { get; set; }


        string LockCommand = "declare @RowId bigint, @LockedSession bigint, @LockedTime datetime, @LoginTime datetime\r\nset @Locked = 1;\r\n\r\nbegin transaction\r\nselect @LockedSession = SessionId, @LockedTime = Date, @RowId = Id\r\nfrom LockedObjects with(updlock, holdlock)\r\nwhere EntityName = @Entity and EntityId = @EntityId\r\n\r\nif (@LockedSession is null) begin\r\n   insert into LockedObjects(EntityName, EntityId, SessionId, Date)\r\n   values(@Entity, @EntityId, @SessionId, @LockDate);\r\nend else begin\r\n   select @LoginTime = login_time from sys.dm_exec_sessions where session_id = @LockedSession\r\n   if (@LoginTime is null or @LockedTime<@LoginTime or (@SessionId = @LockedSession and @LockedTime > @LoginTime) )\r\n   begin\r\n      update LockedObjects set SessionId = @SessionId, Date = @LockDate\r\n      where Id = @RowId\r\n   end\r\n   else begin\r\n     set @Locked = 0;\r\n   end\r\nend\r\n\r\ncommit transaction ";

        public DbSet<LockedObject> _LockedObjects { get; set; }
        #region Export

        internal static int objectsToExport;
        /// <summary>
        /// Progress is split into halves: FillExportSequence collects the objects (up to 50), then
        /// each becomes a child element of the Export root (50 to 100). Returns null when
        /// collection fails or when aProgress returns false while writing; the result of the call
        /// that reports 50 is ignored.
        /// </summary>
        public static XmlDocument Export(CustomEFObject aObject, Func<int, bool> aProgress, Func<CustomEFObject, string, bool> aSkip = null)
        {
            objectsToExport = 0;
            var lSequence = new List<CustomEFObject>();
            if (!aObject.FillExportSequence(lSequence, null, aProgress, aSkip))
                return null;

            if (aProgress != null)
                aProgress(50);
            // The root records the starting object's assembly, type name and ToString text; each
            // child element is named after its object's type and holds the assembly-qualified type
            // name in Assembly.
            XmlDocument lResult = new XmlDocument();
            var lRoot = lResult.CreateElement("Export");
            var lAttr = lResult.CreateAttribute("DefaultAssembly");
            lAttr.Value = aObject.GetType().Assembly.FullName;
            lRoot.Attributes.Append(lAttr);
            lAttr = lResult.CreateAttribute("RootObjectType");
            lAttr.Value = aObject.GetType().Name;
            lRoot.Attributes.Append(lAttr);
            lAttr = lResult.CreateAttribute("RootObjectName");
            lAttr.Value = aObject.ToString();
            lRoot.Attributes.Append(lAttr);
            lResult.AppendChild(lRoot);

            var lCount = 0;
            foreach (CustomEFObject lDataRow in lSequence)
            {
                var lNode = lResult.CreateElement(lDataRow.GetType().Name);
                lAttr = lResult.CreateAttribute("Assembly");
                lAttr.Value = lDataRow.GetType().AssemblyQualifiedName;
                lNode.Attributes.Append(lAttr);
                lRoot.AppendChild(lNode);

                lDataRow.Write(lNode, false);

                lCount++;
                // Integer division: with 4 objects the reports are 62, 75, 87 and 100. A false
                // return discards the partly built document.
                if (aProgress != null)
                    if (!aProgress(50 + lCount * 50 / lSequence.Count))
                        return null;
            }

            return lResult;
        }

        #endregion

        #region Import
        public static ImportContext Import(String aPath, DbContext aContext, Func<CustomEFObject, IEnumerable<CustomEFObject>, ImportContext, Func<String>, CustomEFObject> aObjectsMatcher, Action<int> aProgress, Func<bool> aCancel)
        {
            XmlDocument lDataSource = new XmlDocument();
            lDataSource.Load(aPath);

            return Import(lDataSource, aContext, aObjectsMatcher, aProgress, aCancel, null);
        }

        /// <summary>
        /// Each element is paired with a target in aContext: one found by system id, one chosen by
        /// aObjectsMatcher among unmatched candidates, or a new entity filled from the source.
        /// aCancel is polled before each element and the matcher may set Terminate. Either one
        /// stops the loop, but the pairs made so far are still returned and their notifications
        /// unlocked.
        /// </summary>
        public static ImportContext Import(XmlDocument aDataSource, DbContext aContext, Func<CustomEFObject, IEnumerable<CustomEFObject>, ImportContext, Func<String>, CustomEFObject> aObjectsMatcher, Action<int> aProgress, Func<bool> aCancel, Action<CustomEFObject> OnNew)
        {
            ImportContext lResult = new ImportContext(aContext);

            String lMessage = String.Empty;

            if (!XMLImportHandler.Handle(aDataSource, aContext, out lMessage))
                throw new ApplicationException(lMessage);

            // lPrQuanta keeps the last reported percentage, so aProgress runs only when the
            // integer percentage rises.
            int lPrQuanta = 0, lProcessed = 0;
            foreach (XmlElement lNode in aDataSource.DocumentElement.ChildNodes)
            {
                if (aCancel != null)
                {
                    lResult.Terminate = aCancel();
                    if (lResult.Terminate)
                        break;
                }

                var lSource = CustomEFObject.Read(lNode, lResult);
                CustomEFObject lTargetFromSource = null;
                IEnumerable<CustomEFObject> lApplicants = null;
                CustomEFObject lForDependentParent = null;

                // A property of an EFOwnership<,> type marks the source as owned. Unowned types
                // take candidates from the whole DbSet after loading it into Local; owned types
                // take them from the ownership's GetList for the parent's matched target.
                var lOwnership = lSource.GetType().GetProperties().FirstOrDefault(t => t.PropertyType.IsSubclassOfGeneric(typeof(EFOwnership<,>)));
                if (lOwnership == null)
                {
                    aContext.Set(lSource.GetType()).Load();
                    lApplicants = aContext.Set(lSource.GetType()).Local.Cast<CustomEFObject>();
                }
                else
                {
                    var lParentOwnership = lOwnership.GetValue(lSource, null);
                    var lParent = lParentOwnership.GetType().GetProperty("Owner").GetValue(lParentOwnership, null) as CustomEFObject;
                    // The owner must come earlier in the document and already be matched;
                    // GetMatched uses the dictionary indexer and throws KeyNotFoundException
                    // otherwise.
                    lForDependentParent = lResult.GetMatched(lParent);
                    lApplicants = lParentOwnership.GetType().GetMethod("GetList", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).Invoke(lParentOwnership, new object[] { lForDependentParent }) as IEnumerable<CustomEFObject>;
                }

                List<CustomEFObject> lPossTargets = null;

                // A matched parent with Id 0 is not stored yet and has no existing children, so
                // its owned objects are always created. Otherwise, candidates exclude targets
                // already paired, so no two sources share one target, and each candidate must pass
                // AllowToMatch.
                if (lForDependentParent != null && lForDependentParent.Id == 0)
                    lPossTargets = new List<CustomEFObject>();
                else
                    lPossTargets = lApplicants.Where(t => !lResult.IsMatched(t) && lSource.AllowToMatch(t, lResult)).ToList();

                // A positive _SystemId picks the candidate with the same id directly and skips the
                // matcher; other objects fall through to it.
                if (lSource is ISystem && (lSource as ISystem)._SystemId > 0)
                {
                    lTargetFromSource = lPossTargets.Cast<ISystem>().FirstOrDefault(t => t._SystemId == (lSource as ISystem)._SystemId) as CustomEFObject;
                }

                Func<String> lFormat = () =>
                {
                    return lNode.OuterXml;
                };

                // The matcher may return null to ask for a new object; setting Terminate stops the
                // import before this element is recorded.
                if (lPossTargets.Count() > 0 && lTargetFromSource == null)
                {
                    lTargetFromSource = aObjectsMatcher(lSource, lPossTargets, lResult, lFormat);

                    if (lResult.Terminate)
                        break;
                }

                if (lTargetFromSource == null)
                {
                    // Unowned types are created by reflection and added to their DbSet. Owned ones
                    // are created through the parent's IEFList, or through its IEFSingleChild,
                    // whose new child is read back as the first item.
                    if (lOwnership == null)
                    {
                        lTargetFromSource = Activator.CreateInstance(lSource.GetType()) as CustomEFObject;
                        aContext.Set(lSource.GetType()).Add(lTargetFromSource);
                    }
                    else
                    {
                        if (lApplicants is IEFList)
                            lTargetFromSource = (lApplicants as IEFList).AddChild(lSource.GetType(), false);
                        else if (lApplicants is IEFSingleChild)
                        {
                            (lApplicants as IEFSingleChild).AddChild(lSource.GetType(), false);
                            lTargetFromSource = lApplicants.FirstOrDefault();
                        }
                    }

                    // importContext is set on the source only while ReadFrom copies it, so
                    // references resolve through lResult.
                    lSource.importContext = lResult;
                    lTargetFromSource.ReadFrom(lSource, null, null);
                    lTargetFromSource.LockNotifications();
                    lSource.importContext = null;

                    if (OnNew != null)
                        OnNew(lTargetFromSource);
                }

                lResult.Match(lSource, lTargetFromSource);

                lProcessed++;
                // With 300 elements, the first two compute 0 and report nothing, and the third
                // reports 1; with 3 elements, each step reports 33, 66 and 100.
                if (lProcessed * 100 / aDataSource.DocumentElement.ChildNodes.Count > lPrQuanta)
                {
                    if (aProgress != null)
                        aProgress(lProcessed * 100 / aDataSource.DocumentElement.ChildNodes.Count);

                    lPrQuanta = lProcessed * 100 / aDataSource.DocumentElement.ChildNodes.Count;
                }
            }

            lResult.Resolver.Values.Where(t => t != null).ToList().ForEach(t => t.UnLockNotifications());

            return lResult;
        }

        #endregion

        /// <summary>
        /// An indexed property that is the first foreign-key property of a navigation property is
        /// replaced in place by that navigation property, so comparisons use the related object.
        /// For example, an indexed ParentId keying navigation Parent yields Parent in the list. The
        /// type is found in object space and then mapped to its conceptual type, which holds the
        /// navigation properties.
        /// </summary>
        public IList<PropertyInfo> GetUniqueIndexes(Type aType)
        {
            var lResult = aType.GetProperties().Where(t => t.GetCustomAttributes(typeof(IndexAttribute), true).Count() > 0).ToList();
            var lEntityType = ((IObjectContextAdapter)this).ObjectContext.MetadataWorkspace.GetItem<EntityType>(aType.FullName, DataSpace.OSpace);
            if (lEntityType != null)
            {
                lEntityType = ((IObjectContextAdapter)this).ObjectContext.MetadataWorkspace.GetEdmSpaceType(lEntityType) as EntityType;
                foreach (var lNP in lEntityType.NavigationProperties)
                {
                    var lDPs = lNP.GetDependentProperties();
                    if (lDPs.FirstOrDefault() != null)
                    {
                        var lProperty = lResult.FirstOrDefault(t => t.Name.Equals(lDPs.FirstOrDefault().Name));
                        if (lProperty != null)
                            lResult[lResult.IndexOf(lProperty)] = aType.GetProperty(lNP.Name);
                    }
                }
            }
            return lResult;
        }

        /// <summary>
        /// Rules run in list order; the first one to set Handeled has DataChangingError raised for
        /// it and stops the loop. With no rules, or none setting it, no event is raised.
        /// </summary>
        public bool OnDataChanging(DataChangingEventArgs e)
        {
            foreach (var lRule in this.Rules)
            {
                lRule.Handle(this, e);
                if(e.Handeled)
                {
                    if (DataChangingError != null)
                        DataChangingError(this, e, lRule);
                    break;
                }
            }

            return e.Handeled;
        }
        #region Validate
        public static void Validate(IEnumerable<CustomEFObject> aObjects, ICollection<ValidationResult> aValidationResults, bool aRecursive)
        {
            foreach (var lObject in aObjects)
            {
                Validate(lObject, aValidationResults, aRecursive);
            }
        }
        public static void Validate(CustomEFObject aObject, ICollection<ValidationResult> aValidationResults, bool aRecursive)
        {
            ValidationContext lContext = new ValidationContext(aObject, null, null);
            // All validation attributes are checked, and IValidatableObject.Validate runs only if
            // they all pass; results are appended to the caller's collection.
            Validator.TryValidateObject(aObject, lContext, aValidationResults, true);
            if (aRecursive)
            {
                // Recursion covers three kinds of member. The first is EFList<,> properties with
                // no setter on their declaring type. The second is the Child of EFSingleChild<,>
                // and EFOneToOne<,> holders. The third is CustomEFObject properties for which
                // IsComplex() holds and whose name has an underscore after the first character:
                // Main_Part qualifies, while _Owner and Owner do not.
                foreach (var lProperty in aObject.GetType().GetProperties().Where(t => t.PropertyType.IsSubclassOfGeneric(typeof(EFList<,>)) && !t.DeclaringType.GetProperty(t.Name).CanWrite))
                {
                    var lChildList = lProperty.GetValue(aObject, null) as IEnumerable<CustomEFObject>;
                    if (lChildList != null)
                        Validate(lChildList, aValidationResults, true);
                }

                foreach (var lProperty in aObject.GetType().GetProperties().Where(t => t.PropertyType.IsSubclassOfGeneric(typeof(EFSingleChild<,>))))
                {
                    object lChild = lProperty.GetValue(aObject, null);
                    if (lChild != null)
                    {
                        lChild = lChild.GetType().GetProperty("Child").GetValue(lChild, null) as CustomEFObject;
                        if (lChild != null)
                            Validate(lChild as CustomEFObject, aValidationResults, true);
                    }
                }

                foreach (var lProperty in aObject.GetType().GetProperties().Where(t => t.PropertyType.IsSubclassOfGeneric(typeof(EFOneToOne<,>))))
                {
                    object lChild = lProperty.GetValue(aObject, null);
                    if (lChild != null)
                    {
                        lChild = lChild.GetType().GetProperty("Child").GetValue(lChild, null) as CustomEFObject;
                        if (lChild != null)
                            Validate(lChild as CustomEFObject, aValidationResults, true);
                    }
                }

                foreach (var lProperty in aObject.GetType().GetProperties().Where(t => t.PropertyType.IsSubclassOf(typeof(CustomEFObject)) && t.PropertyType.IsComplex() && t.Name.IndexOf('_') > 0))
                {
                    CustomEFObject lChild = lProperty.GetValue(aObject, null) as CustomEFObject;
                    if (lChild != null)
                        Validate(lChild, aValidationResults, true);
                }
            }
        }

        /// <summary>
        /// ValidatingByContext is true only while EF's entity validation runs, and it is reset in
        /// finally even if that validation throws.
        /// </summary>
        protected override DbEntityValidationResult ValidateEntity(DbEntityEntry entityEntry, IDictionary<object, object> items)
        {
            try
            {
                CustomEFObject.ValidatingByContext = true;
                return base.ValidateEntity(entityEntry, items);
            }
            finally
            {
                CustomEFObject.ValidatingByContext = false;
            }
        }

        #endregion

        /// <summary>
        /// Uses the runtime type name, so a subclass and its base type with the same Id lock
        /// different rows.
        /// </summary>
        public bool LockObject(CustomEFObject aObject)
        {
            return LockObject(aObject.GetType().Name, aObject.Id);
        }


        public bool LockObject(string Entity, long Id)
        {
            // @@SPID is the SQL Server session id, a smallint, hence Int16; LockCommand stores it
            // and checks it against sys.dm_exec_sessions.
            var spid = this.Database.SqlQuery<Int16>("SELECT @@SPID").FirstOrDefault();
            
            // LockCommand sets this output to 0 when another live session holds the row; its final
            // value is the result.
            SqlParameter lLockedParameter = new SqlParameter("@Locked", 1);
            lLockedParameter.Direction = ParameterDirection.Output;
            
            this.Database.ExecuteSqlCommand(
              this.LockCommand,
              new SqlParameter("@Entity", Entity),
              new SqlParameter("@EntityId", Id),
              new SqlParameter("@SessionId", spid),
              new SqlParameter("@LockDate", DateTime.Now),
              lLockedParameter);

            return Convert.ToBoolean(lLockedParameter.Value);
        }

        public void UnlockObject(CustomEFObject aObject)
        {
            UnlockObject(aObject.GetType().Name, aObject.Id);
        }

        /// <summary>
        /// Deletes only a row owned by the current session; another session's lock or a missing row
        /// leaves the table unchanged without error.
        /// </summary>
        public void UnlockObject(string Entity, long Id)
        {
            var spid = this.Database.SqlQuery<Int16>("SELECT @@SPID").FirstOrDefault();
            
            string lSQL = "delete from LockedObjects where SessionId = @SessionId and EntityName = @Entity and EntityId = @EntityId";
            this.Database.ExecuteSqlCommand(lSQL,
              new SqlParameter("@SessionId", spid),
              new SqlParameter("@Entity", (object)Entity ?? DBNull.Value),
              new SqlParameter("@EntityId", Id));
        }
    }
    public class SystemData : CustomEFObject
	{
		public string _Key { get; set; }
		public string _Value { get; set; }
	}
}
