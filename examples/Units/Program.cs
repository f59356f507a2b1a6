/*
 * Builds a Length measure with metre and kilometre units, a Distance domain whose source unit is
 * the metre, and a unit system that shows that domain in kilometres to two decimals, then saves
 * them to units.db in the folder given as the first argument. A second context on the same file
 * makes that unit system the static current one, converts 2500 from the source unit and back, and
 * clears it again. It then exports the measure to Length.xml, imports the file into a context on
 * imported.db, saves that context and prints each object the import's resolver holds.
 */
using System;
using System.Data.Entity;
using System.IO;
using System.Linq;
using EFCore;
using SqlServerStandIn;

namespace Units
{
    // Keeps a measure with its units and a unit system, shows a value in that unit system, and
    // carries the measure to a second database through an XML export.
    public static class Program
    {
        private const long DistanceDomain = 1;

        public static void Main(string[] aArgs)
        {
            // With no argument the current directory is used, and CreateDirectory does nothing
            // when the folder already exists.
            string lFolder = Path.GetFullPath(aArgs.Length > 0 ? aArgs[0] : ".");
            Directory.CreateDirectory(lFolder);
            // EF6 takes a configuration only before any context is used, so this call comes ahead
            // of the first CoreContext.
            DbConfiguration.SetConfiguration(new StandInConfiguration());
            string lFirst = "Data Source=" + Path.Combine(lFolder, "units.db");
            string lSecond = "Data Source=" + Path.Combine(lFolder, "imported.db");

            using (var lContext = new CoreContext(lFirst))
            {
                var lLength = lContext.Measures.Add();
                lLength._Name = "Length";
                var lMetre = AddUnit(lLength, "metre", "m", 1);
                lMetre._Base = true;
                var lKilometre = AddUnit(lLength, "kilometre", "km", 1000);
                var lDistance = lContext.Domains.Add();
                lDistance.Name = "Distance";
                lDistance._SystemId = DistanceDomain;
                lDistance.SourceUOM = lMetre;
                var lSystem = lContext.UnitSystems.Add();
                lSystem.Name = "Kilometres";
                // Single throws unless the new unit system holds exactly one domain entry, and the
                // kilometre and the precision both go on that entry.
                lSystem.Domains.Single().UOM = lKilometre;
                lSystem.Domains.Single().Precision = 2;
                Console.WriteLine("Saved: " + lContext.Save(true));
            }

            using (var lContext = new CoreContext(lFirst))
            {
                CoreContext.CurrentUnitSystem = lContext.UnitSystems.Single();
                double lShown = UnitSystem.FromSource(2500, DistanceDomain);
                Console.WriteLine("2500 m is shown as {0} {1}", lShown, Domain.GetCurrentOUMSymbol(lContext, DistanceDomain));
                Console.WriteLine("{0} {1} is stored as {2} m", lShown, Domain.GetCurrentOUMSymbol(lContext, DistanceDomain), UnitSystem.ToSource(lShown, DistanceDomain));
                // Cleared so that the export and import below run with no current unit system.
                CoreContext.CurrentUnitSystem = null;

                string lFile = Path.Combine(lFolder, "Length.xml");
                CoreContext.Export(lContext.Measures.Single(), t => true).Save(lFile);
                Console.WriteLine("Exported to " + lFile);
                using (var lTarget = new CoreContext(lSecond))
                {
                    var lImport = CoreContext.Import(lFile, lTarget, (t, c, i, f) => null, null, null);
                    Console.WriteLine("Imported: " + lTarget.Save(true));
                    foreach (var lCreated in lImport.Resolver.Values)
                        Console.WriteLine("  {0} {1}", lCreated.GetType().Name, lCreated);
                }
            }
        }

        private static UnitOfMeasure AddUnit(Measure aMeasure, string aName, string aSymbol, double aFactor)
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
