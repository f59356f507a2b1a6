// Stand-in for SQL Server: registers the SQLite-backed provider with EF6 (see StandInProviderServices).
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.SqlClient;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// Set once with DbConfiguration.SetConfiguration(new StandInConfiguration()) before the first context.
    /// </summary>
    public class StandInConfiguration : DbConfiguration
    {
        public const string InvariantName = "Microsoft.Data.Sqlite";

        public StandInConfiguration()
        {
            SetProviderFactory(InvariantName, SqliteFactory.Instance);
            SetProviderServices(InvariantName, StandInProviderServices.Instance);
            SetDefaultConnectionFactory(new StandInConnectionFactory());
            SetManifestTokenResolver(new StandInManifestTokenResolver());
        }
    }

    /// <summary>
    /// A string with '=' is a SQLite connection string, a bare name becomes the file name.db;
    /// foreign keys are enforced either way.
    /// </summary>
    public class StandInConnectionFactory : IDbConnectionFactory
    {
        public DbConnection CreateConnection(string aNameOrConnectionString)
        {
            var lBuilder = aNameOrConnectionString.Contains("=")
                ? new SqliteConnectionStringBuilder(aNameOrConnectionString)
                : new SqliteConnectionStringBuilder { DataSource = aNameOrConnectionString + ".db" };
            lBuilder.ForeignKeys = true;
            return new SqliteConnection(lBuilder.ConnectionString);
        }
    }

    /// <summary>
    /// Answers "2008" for a SqlConnection without opening it, so migrations can script offline.
    /// </summary>
    public class StandInManifestTokenResolver : IManifestTokenResolver
    {
        private readonly IManifestTokenResolver defaultResolver = new DefaultManifestTokenResolver();

        public string ResolveManifestToken(DbConnection aConnection)
        {
            return aConnection is SqlConnection ? StandInProviderServices.ManifestToken : defaultResolver.ResolveManifestToken(aConnection);
        }
    }
}
