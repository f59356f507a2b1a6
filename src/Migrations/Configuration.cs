/*
 * Sets up Entity Framework migrations for CoreContext, with automatic migrations turned off and a
 * seed step that adds no data.
 */
namespace EFCore.Migrations
{
    using System.Data.Entity;
    using System.Data.Entity.Migrations;

    internal sealed class Configuration : DbMigrationsConfiguration<EFCore.CoreContext>
    {
        public Configuration()
        {
            AutomaticMigrationsEnabled = false;
        }

        protected override void Seed(EFCore.CoreContext context)
        {
        }
    }
}
