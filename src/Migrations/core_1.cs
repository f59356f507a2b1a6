namespace EFCore.Migrations
{
    using System;
    using System.Data.Entity.Migrations;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("EntityFramework.Migrations", "6.1.3-40302")]
    public sealed partial class core_1 : DbMigration
    {
        public override void Up()
        {
            DropForeignKey("dbo.DomainInUSs", "DomainId", "dbo.Domains");
            AddColumn("dbo.UnitOfMeasures", "_Symbol", c => c.String());
            AddForeignKey("dbo.DomainInUSs", "DomainId", "dbo.Domains", "Id",
                cascadeDelete: false);
        }
        
        public override void Down()
        {
            DropForeignKey("dbo.DomainInUSs", "DomainId", "dbo.Domains");
            DropColumn("dbo.UnitOfMeasures", "_Symbol");
            AddForeignKey("dbo.DomainInUSs", "DomainId", "dbo.Domains", "Id",
                cascadeDelete: true);
        }
    }
}
