// Stand-in for SQL Server: EF6's own SQL Server provider gives the manifest and writes the SQL, which
// then runs on SQLite; the schema is created from EF's store model.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Infrastructure.Annotations;
using System.Data.Entity.SqlServer;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
    public class StandInProviderServices : DbProviderServices
    {
        public const string ManifestToken = "2008";
        public static readonly StandInProviderServices Instance = new StandInProviderServices();

        private const string IndexAnnotation = "http://schemas.microsoft.com/ado/2013/11/edm/customannotation:Index";

        protected override string GetDbProviderManifestToken(DbConnection aConnection)
        {
            // Every connection gets 2008, where SqlProviderServices derives the token from the
            // server's version.
            return ManifestToken;
        }

        protected override DbProviderManifest GetDbProviderManifest(string aManifestToken)
        {
            return SqlProviderServices.Instance.GetProviderManifest(aManifestToken);
        }

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest aManifest, DbCommandTree aCommandTree)
        {
            return new StandInCommandDefinition(SqlProviderServices.Instance.CreateCommandDefinition(aManifest, aCommandTree).CreateCommand(), ResultTypes(aCommandTree));
        }

        /// <summary>
        /// CLR types of the columns the command returns, so that SQLite's values are read as EF expects them.
        /// </summary>
        private static Type[] ResultTypes(DbCommandTree aCommandTree)
        {
            TypeUsage lResult = null;
            if (aCommandTree is DbQueryCommandTree)
                lResult = ((CollectionType)((DbQueryCommandTree)aCommandTree).Query.ResultType.EdmType).TypeUsage;
            else if (aCommandTree is DbInsertCommandTree && ((DbInsertCommandTree)aCommandTree).Returning != null)
                lResult = ((DbInsertCommandTree)aCommandTree).Returning.ResultType;
            else if (aCommandTree is DbUpdateCommandTree && ((DbUpdateCommandTree)aCommandTree).Returning != null)
                lResult = ((DbUpdateCommandTree)aCommandTree).Returning.ResultType;
            RowType lRow = lResult == null ? null : lResult.EdmType as RowType;
            return lRow == null ? new Type[0] : lRow.Properties.Select(t => t.TypeUsage.EdmType is PrimitiveType ? ((PrimitiveType)t.TypeUsage.EdmType).ClrEquivalentType : null).ToArray();
        }

        protected override bool DbDatabaseExists(DbConnection aConnection, int? aCommandTimeout, StoreItemCollection aStoreItemCollection)
        {
            // A database counts as existing as soon as the SQLite file holds any table, where
            // SqlProviderServices looks up the database itself.
            return Convert.ToInt64(Run(aConnection, "SELECT count(*) FROM sqlite_master WHERE type = 'table'", t => t.ExecuteScalar())) > 0;
        }

        protected override void DbCreateDatabase(DbConnection aConnection, int? aCommandTimeout, StoreItemCollection aStoreItemCollection)
        {
            // aCommandTimeout is ignored here, unlike in SqlProviderServices.
            Run(aConnection, DbCreateDatabaseScript(ManifestToken, aStoreItemCollection), t => t.ExecuteNonQuery());
        }

        /// <summary>
        /// Runs aSql on the connection, opening and closing it when it was closed.
        /// </summary>
        private static object Run(DbConnection aConnection, string aSql, Func<DbCommand, object> aExecute)
        {
            bool lOpened = aConnection.State != ConnectionState.Open;
            if (lOpened)
                aConnection.Open();
            try
            {
                using (var lCommand = aConnection.CreateCommand())
                {
                    lCommand.CommandText = aSql;
                    return aExecute(lCommand);
                }
            }
            finally
            {
                if (lOpened)
                    aConnection.Close();
            }
        }

        /// <summary>
        /// Tables with their keys (an identity key as an autoincrement key), foreign keys with the
        /// model's cascade rule, and the unique indexes that the model's Index annotations carry.
        /// </summary>
        protected override string DbCreateDatabaseScript(string aProviderManifestToken, StoreItemCollection aStoreItemCollection)
        {
            var lScript = new StringBuilder();
            var lContainer = aStoreItemCollection.GetItems<EntityContainer>().Single();
            var lAssociations = lContainer.BaseEntitySets.OfType<AssociationSet>().ToList();
            foreach (EntitySet lSet in lContainer.BaseEntitySets.OfType<EntitySet>())
            {
                var lColumns = new List<string>();
                var lKeys = lSet.ElementType.KeyMembers;
                bool lIdentityKey = lKeys.Count == 1 && ((EdmProperty)lKeys[0]).IsStoreGeneratedIdentity;
                foreach (EdmProperty lProperty in lSet.ElementType.Properties)
                {
                    if (lIdentityKey && lKeys.Contains(lProperty))
                        lColumns.Add(Quote(lProperty.Name) + " INTEGER PRIMARY KEY AUTOINCREMENT");
                    else
                        lColumns.Add(Quote(lProperty.Name) + " " + lProperty.TypeUsage.EdmType.Name.Split('(')[0] + (lProperty.Nullable ? " NULL" : " NOT NULL"));
                }
                if (!lIdentityKey)
                    lColumns.Add("PRIMARY KEY (" + string.Join(", ", lKeys.Select(t => Quote(t.Name))) + ")");
                foreach (AssociationSet lAssociation in lAssociations)
                {
                    var lConstraint = lAssociation.ElementType.Constraint;
                    if (lConstraint == null || lAssociation.AssociationSetEnds[lConstraint.ToRole.Name].EntitySet != lSet)
                        continue;
                    var lPrincipal = lAssociation.AssociationSetEnds[lConstraint.FromRole.Name].EntitySet;
                    lColumns.Add("FOREIGN KEY (" + string.Join(", ", lConstraint.ToProperties.Select(t => Quote(t.Name))) + ") REFERENCES "
                        + Quote(TableName(lPrincipal)) + " (" + string.Join(", ", lConstraint.FromProperties.Select(t => Quote(t.Name))) + ")"
                        + (((AssociationEndMember)lConstraint.FromRole).DeleteBehavior == OperationAction.Cascade ? " ON DELETE CASCADE" : string.Empty));
                }
                lScript.Append("CREATE TABLE " + Quote(TableName(lSet)) + " (\n  " + string.Join(",\n  ", lColumns) + "\n);\n");

                var lIndexes = lSet.ElementType.Properties
                    .SelectMany(p => p.MetadataProperties.Where(m => m.Name == IndexAnnotation).SelectMany(m => ((IndexAnnotation)m.Value).Indexes).Select(i => new { Property = p, Index = i }))
                    .Where(t => t.Index.IsUnique)
                    .GroupBy(t => t.Index.Name ?? "IX_" + t.Property.Name);
                foreach (var lIndex in lIndexes)
                {
                    lScript.Append("CREATE UNIQUE INDEX " + Quote(TableName(lSet) + "_" + lIndex.Key) + " ON " + Quote(TableName(lSet))
                        + " (" + string.Join(", ", lIndex.OrderBy(t => t.Index.Order).Select(t => Quote(t.Property.Name))) + ");\n");
                }
            }
            return lScript.ToString();
        }

        private static string TableName(EntitySet aSet)
        {
            return aSet.Table ?? aSet.Name;
        }

        private static string Quote(string aName)
        {
            return "[" + aName + "]";
        }
    }
}
