/*
 * Exports the seeded Length measure to XML and imports it again. The export lists the measure
 * before its units and can be cancelled through a progress callback. The import can create new
 * records or map them onto existing ones through a matcher callback. It refuses files written by a
 * newer or different data model, and it can be stopped through a cancel callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using EFCore;
using EFCore.Properties;
using Xunit;

namespace EFCore.Tests
{
    public class ExchangeTests
    {
        /// <summary>
        /// The context is disposed after the export, so the XmlDocument returned to the tests
        /// stands on its own; the callback that accepts every value lets the export run to the end.
        /// </summary>
        private static XmlDocument ExportLength(string aDb)
        {
            using (var lContext = new CoreContext(aDb))
                return CoreContext.Export(lContext.Measures.Single(), t => true);
        }

        [Fact]
        public void MeasureIsExportedBeforeItsUnits()
        {
            var lExport = ExportLength(TestDatabase.NewLengthDatabase());
            var lNodes = lExport.DocumentElement.ChildNodes.Cast<XmlElement>().ToList();
            // The measure element comes before its two units, and each element's Assembly
            // attribute resolves with Type.GetType to the class it was written from.
            Assert.Equal(new[] { "Measure", "UnitOfMeasure", "UnitOfMeasure" }, lNodes.Select(t => t.Name));
            Assert.Equal(new[] { typeof(Measure), typeof(UnitOfMeasure), typeof(UnitOfMeasure) }, lNodes.Select(t => Type.GetType(t.GetAttribute("Assembly"))));
            Assert.Equal("metre", lNodes[1]["_Name"].InnerText);
        }

        [Fact]
        public void CancelledExportGivesNull()
        {
            using (var lContext = new CoreContext(TestDatabase.NewLengthDatabase()))
                Assert.Null(CoreContext.Export(lContext.Measures.Single(), t => t < 50));
        }

        [Fact]
        public void ImportRecreatesTheRecordsWithTheirLinks()
        {
            var lExport = ExportLength(TestDatabase.NewLengthDatabase());
            string lDb = TestDatabase.NewConnectionString();
            var lCreated = new List<CustomEFObject>();
            using (var lContext = new CoreContext(lDb))
            {
                // A matcher that returns null finds no existing record, so every element is
                // created; lCreated receives them in export order, the measure first and then its
                // two units.
                CoreContext.Import(lExport, lContext, (s, c, i, f) => null, null, null, lCreated.Add);
                Assert.IsType<SuccessfullSave>(lContext.Save(true));
            }
            Assert.Equal(new[] { "Length", "metre", "kilometre" }, lCreated.Select(t => t.ToString()));
            using (var lContext = new CoreContext(lDb))
            {
                Assert.Equal(new[] { "m", "km" }, lContext.Measures.Single().Units.Select(t => t.Symbol));
            }
        }

        [Fact]
        public void MatcherMapsOntoExistingRecords()
        {
            string lDb = TestDatabase.NewLengthDatabase();
            var lExport = ExportLength(lDb);
            using (var lContext = new CoreContext(lDb))
            {
                // The matcher maps each element onto the existing record with the same ToString
                // text, so nothing is created, which the callback that fails the test checks, and
                // the unit count stays 2 after saving.
                var lImport = CoreContext.Import(lExport, lContext, (s, c, i, f) => c.FirstOrDefault(t => t.ToString() == s.ToString()), null, null, t => Assert.Fail("created " + t));
                Assert.Equal(lContext.Measures.Single(), lImport.Resolver.Values.First());
                Assert.IsType<SuccessfullSave>(lContext.Save(true));
                Assert.Equal(2, lContext._UnitOfMeasures.Count());
            }
        }

        [Fact]
        public void ForeignOrNewerFilesAreRefusedAndCancelStopsTheImport()
        {
            var lExport = ExportLength(TestDatabase.NewLengthDatabase());
            using (var lContext = new CoreContext(TestDatabase.NewConnectionString()))
            {
                var lRoot = lExport.DocumentElement;
                var lAssembly = lRoot.GetAttribute("DefaultAssembly");
                // The checks are tried one after another on the DefaultAssembly attribute: a
                // higher version gives FileFromNewerVersion, another assembly name gives
                // DataModelMismatch, and a missing attribute gives NotDataExchangeFile.
                lRoot.SetAttribute("DefaultAssembly", lAssembly.Replace("Version=1.0.0.0", "Version=99.0.0.0"));
                Assert.Equal(Resources.FileFromNewerVersion, Assert.Throws<ApplicationException>(() => CoreContext.Import(lExport, lContext, null, null, null, null)).Message);
                lRoot.SetAttribute("DefaultAssembly", "OtherModel, Version=1.0.0.0");
                Assert.Equal(Resources.DataModelMismatch, Assert.Throws<ApplicationException>(() => CoreContext.Import(lExport, lContext, null, null, null, null)).Message);
                lRoot.RemoveAttribute("DefaultAssembly");
                Assert.Equal(Resources.NotDataExchangeFile, Assert.Throws<ApplicationException>(() => CoreContext.Import(lExport, lContext, null, null, null, null)).Message);

                lRoot.SetAttribute("DefaultAssembly", lAssembly);
                // With the original attribute restored, a cancel callback that returns true stops
                // the import before any record is resolved or created.
                var lImport = CoreContext.Import(lExport, lContext, null, null, () => true, t => Assert.Fail("created " + t));
                Assert.True(lImport.Terminate);
                Assert.Empty(lImport.Resolver);
            }
        }
    }
}
