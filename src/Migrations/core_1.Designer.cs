namespace EFCore.Migrations
{
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;

    public sealed partial class core_1 : IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(core_1));
        
        string IMigrationMetadata.Id
        {
            get { return "201508110601004_core_1"; }
        }
        
        string IMigrationMetadata.Source
        {
            get { return null; }
        }
        
        string IMigrationMetadata.Target
        {
            get { return Resources.GetString("Target"); }
        }
    }
}
