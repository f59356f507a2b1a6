/*
 * Opens the seeded length database and checks its measure, its two units in order and its domain,
 * then adds and saves a unit system. A second context on the same database confirms that the saved
 * unit system holds an entry for the Distance domain, although only a name was set on it.
 */
using System.Linq;
using EFCore;
using Xunit;

namespace EFCore.Tests
{
    public class DatabaseTests
    {
        [Fact]
        public void NewDatabaseIsCreatedAndSavedRecordsAreListedByTheNextContext()
        {
            string lDb = TestDatabase.NewLengthDatabase();
            using (var lContext = new CoreContext(lDb))
            {
                var lLength = Assert.Single(lContext.Measures);
                Assert.Equal("Length", lLength._Name);
                Assert.Equal(new[] { "m", "km" }, lLength.Units.Select(t => t.Symbol));
                Assert.Equal("metre", Assert.Single(lContext.Domains).SourceUOM.Name);
                Assert.Empty(lContext.UnitSystems);
                lContext.UnitSystems.Add()._Name = "SI";
                Assert.IsType<SuccessfullSave>(lContext.Save(true));
            }
            using (var lContext = new CoreContext(lDb))
            {
                Assert.Equal("Distance", Assert.Single(lContext.UnitSystems).Domains.Single().Domain.Name);
            }
        }
    }
}
