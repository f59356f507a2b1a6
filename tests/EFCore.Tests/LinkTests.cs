/*
 * Checks the link and ownership wrappers on seeded records. A link shows both the stored id and
 * the loaded entity, and clearing the navigation clears the id. An owned unit exposes its measure
 * and the measure's unit list. A domain entry offers the units of its measure as choices. Undoing
 * a link change restores the stored empty value.
 */
using System.Linq;
using EFCore;
using EFCore.Properties;
using Xunit;

namespace EFCore.Tests
{
    public class LinkTests
    {
        [Fact]
        public void SavedLinkIsFoundAgainAfterReopening()
        {
            string lDb = TestDatabase.NewLengthDatabase();
            long lMetreId;
            using (var lContext = new CoreContext(lDb))
            {
                var lDistance = lContext.Domains.Single();
                // The link's Id holds the key of the linked unit and matches the Id of the
                // SourceUOM navigation; the next lines show that setting the navigation to null
                // also clears the Id.
                lMetreId = lDistance.SourceUOMLink.Id.Value;
                Assert.Equal("metre", lDistance.SourceUOMLink.Entity.Name);
                Assert.Equal(lMetreId, lDistance.SourceUOM.Id);
                lDistance.SourceUOM = null;
                Assert.Null(lDistance.SourceUOMLink.Id);
                Assert.IsType<SuccessfullSave>(lContext.Save(true));
            }
            using (var lContext = new CoreContext(lDb))
            {
                Assert.Null(lContext.Domains.Single().SourceUOM);
            }
        }

        [Fact]
        public void OwnershipLoadsTheOwnerAndItsList()
        {
            using (var lContext = new CoreContext(TestDatabase.NewLengthDatabase()))
            {
                var lMetre = lContext.Domains.Single().SourceUOM;
                // The ownership link loads the owning measure and its unit list, and the unit is
                // found in that list.
                Assert.Equal("Length", lMetre._Measure.Owner._Name);
                Assert.Contains(lMetre, lMetre._Measure.List);
            }
        }

        [Fact]
        public void DomainUnitChoicesAreTheUnitsOfItsMeasure()
        {
            using (var lContext = new CoreContext(TestDatabase.NewLengthDatabase()))
            {
                var lEntry = lContext.UnitSystems.Add().Domains.Single();
                // The choices are the two units of the Distance domain's measure; a DomainInUS
                // built outside a context has no domain, and AvailableEntities is null.
                Assert.Equal(new[] { "m", "km" }, lEntry.UOMLink.AvailableEntities.Select(t => t.Symbol));
                Assert.Null(new DomainInUS().UOMLink.AvailableEntities);
            }
        }

        [Fact]
        public void LinkSetFromNoneAndUndoneStoresNone()
        {
            string lDb = TestDatabase.NewLengthDatabase();
            using (var lContext = new CoreContext(lDb))
            {
                var lDistance = lContext.Domains.Single();
                var lMetre = lDistance.SourceUOM;
                lDistance.SourceUOM = null;
                Assert.IsType<SuccessfullSave>(lContext.Save(true));
                // Restoring the unit after the save records one change; undoing it goes back to
                // the saved empty link, so the second save stores no unit, as the reopened context
                // shows.
                lDistance.SourceUOM = lMetre;
                Assert.Equal(string.Format(Resources.PropertyChanged_F1, Resources.UnitOfMeasure), lContext.Modifications.Modifications.Single().Value);
                lContext.Modifications.Undo();
                Assert.IsType<SuccessfullSave>(lContext.Save(true));
            }
            using (var lContext = new CoreContext(lDb))
            {
                Assert.Null(lContext.Domains.Single().SourceUOM);
            }
        }
    }
}
