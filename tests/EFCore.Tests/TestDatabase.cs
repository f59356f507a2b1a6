using System;
using System.Data.Entity;
using System.IO;
using System.Linq;
using SqlServerStandIn;

namespace EFCore.Tests
{
    // Each test opens its own SQLite file in a fresh temporary folder through the SQL Server stand-in.
    public static class TestDatabase
    {
        public const long DistanceDomain = 12;

        static TestDatabase()
        {
            DbConfiguration.SetConfiguration(new StandInConfiguration());
        }

        public static string NewConnectionString()
        {
            string lFolder = Path.Combine(Path.GetTempPath(), "efcore-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(lFolder);
            return "Data Source=" + Path.Combine(lFolder, "test.db");
        }

        /// <summary>
        /// A new database holding the measure Length with metre (base) and kilometre, and the domain
        /// Distance on metre, made by the context that aOpen opens (a CoreContext by default).
        /// </summary>
        public static string NewLengthDatabase(Func<string, CoreContext> aOpen = null)
        {
            string lDb = NewConnectionString();
            using (var lContext = aOpen != null ? aOpen(lDb) : new CoreContext(lDb))
            {
                var lLength = lContext.Measures.Add();
                lLength._Name = "Length";
                var lMetre = AddUnit(lLength, "metre", "m", 1);
                lMetre._Base = true;
                AddUnit(lLength, "kilometre", "km", 1000);
                var lDistance = lContext.Domains.Add();
                lDistance.Name = "Distance";
                lDistance._SystemId = DistanceDomain;
                lDistance.SourceUOM = lMetre;
                if (!(lContext.Save(true) is SuccessfullSave))
                    throw new InvalidOperationException("The test database was not saved.");
            }
            return lDb;
        }

        /// <summary>
        /// Adds the unit system Kilometres, which shows Distance in km with precision 2.
        /// </summary>
        public static UnitSystem AddKilometreSystem(CoreContext aContext)
        {
            var lSystem = aContext.UnitSystems.Add();
            lSystem.Name = "Kilometres";
            var lDistance = lSystem.Domains.Single();
            lDistance.UOM = aContext.Measures.Single().Units.Single(t => t.Symbol == "km");
            lDistance.Precision = 2;
            return lSystem;
        }

        public static UnitOfMeasure AddUnit(Measure aMeasure, string aName, string aSymbol, double aFactor)
        {
            var lUnit = aMeasure.Units.Add();
            lUnit.Name = aName;
            lUnit.Symbol = aSymbol;
            lUnit.Factor_B = aFactor;
            lUnit.Factor_C = 1;
            return lUnit;
        }
    }
}
