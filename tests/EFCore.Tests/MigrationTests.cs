/*
 * Builds an SQL Server script for every migration from an empty database without running it on a
 * server. The script must add the _Symbol column, drop and re-create the foreign key from
 * DomainInUSs to Domains, contain no cascade, and insert the history row of the core_1 migration.
 */
using System;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Migrations;
using System.Data.Entity.Migrations.Infrastructure;
using EFCore;
using Xunit;

namespace EFCore.Tests
{
    public class MigrationTests
    {
        [Fact]
        public void UpgradeToCore1IsScriptedForSqlServerWithoutAServer()
        {
            TestDatabase.NewConnectionString(); // sets the stand-in configuration, which answers the manifest token
            // The migrations configuration type is looked up by name in the context's assembly and
            // created with nonPublic set to true, so a constructor that is not public can be used.
            var lConfiguration = (DbMigrationsConfiguration)Activator.CreateInstance(typeof(CoreContext).Assembly.GetType("EFCore.Migrations.Configuration"), true);
            // The target names the SqlClient provider, which decides that the script is written
            // for SQL Server.
            lConfiguration.TargetDatabase = new DbConnectionInfo("Data Source=(local);Initial Catalog=EFCore;Integrated Security=True;Connect Timeout=1", "System.Data.SqlClient");
            // ScriptUpdate from InitialDatabase to null targets the latest migration and returns
            // the SQL text instead of applying it.
            string lScript = new MigratorScriptingDecorator(new DbMigrator(lConfiguration)).ScriptUpdate(DbMigrator.InitialDatabase, null);

            Assert.Contains("ALTER TABLE [dbo].[UnitOfMeasures] ADD [_Symbol] [nvarchar](max)", lScript);
            Assert.Contains("ALTER TABLE [dbo].[DomainInUSs] DROP CONSTRAINT [FK_dbo.DomainInUSs_dbo.Domains_DomainId]", lScript);
            Assert.Contains("ALTER TABLE [dbo].[DomainInUSs] ADD CONSTRAINT [FK_dbo.DomainInUSs_dbo.Domains_DomainId] FOREIGN KEY ([DomainId]) REFERENCES [dbo].[Domains] ([Id])", lScript);
            // The re-created key must have no cascade, so deleting a domain does not delete its
            // unit system entries at the database level.
            Assert.DoesNotContain("CASCADE", lScript);
            Assert.Contains("VALUES (N'201508110601004_core_1'", lScript);
        }
    }
}
