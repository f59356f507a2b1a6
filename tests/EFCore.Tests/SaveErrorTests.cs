/*
 * Checks that Save(true) returns a FailedToSave with exactly one error, whose message is built
 * from the library's resource strings. It covers three cases: a duplicate unit name, deleting a
 * unit that a domain uses, and linking to a record that another context has deleted. Each test
 * works on a fresh database from TestDatabase, so no state passes from one test to the next.
 */
using System.Linq;
using EFCore;
using EFCore.Properties;
using Xunit;

namespace EFCore.Tests
{
    public class SaveErrorTests
    {
        [Fact]
        public void SecondUnitWithTheSameNameAlreadyExists()
        {
            using (var lContext = new CoreContext(TestDatabase.NewLengthDatabase()))
            {
                // The Length database already holds a unit named metre in this measure, so this
                // second one clashes on its name. The expected message gives the key as the _Name
                // and Measure values.
                TestDatabase.AddUnit(lContext.Measures.Single(), "metre", "m", 1);
                var lResult = Assert.IsType<FailedToSave>(lContext.Save(true));
                Assert.Equal(string.Format(Resources.AlreadyExist_F2, Resources.UnitOfMeasure, "_Name: metre; Measure: Length"), Assert.Single(lResult.Errors).Message);
            }
        }

        [Fact]
        public void DeletingAUnitThatADomainUsesIsRefused()
        {
            using (var lContext = new CoreContext(TestDatabase.NewLengthDatabase()))
            {
                var lUnits = lContext.Measures.Single().Units;
                // In the Length database the base unit metre is the SourceUOM of the Distance
                // domain, so deleting it is refused when saving.
                lUnits.Delete(lUnits.First(t => t._Base));
                var lResult = Assert.IsType<FailedToSave>(lContext.Save(true));
                Assert.Equal(string.Format(Resources.ObjectIsUsed_F1, Resources.UnitOfMeasure), Assert.Single(lResult.Errors).Message);
            }
        }

        [Fact]
        public void JoiningARecordAnotherUserDeletedIsRefused()
        {
            string lDb = TestDatabase.NewConnectionString();
            using (var lContext = new CallerContext(lDb))
            {
                lContext._Gauges.Add(new Gauge { _Label = "A" });
                lContext._Stickers.Add(new Sticker());
                Assert.IsType<SuccessfullSave>(lContext.Save(true));
            }
            // lContext loads the gauge before lOther removes it and saves, so lContext still holds
            // a gauge that no longer exists in the database.
            using (var lContext = new CallerContext(lDb))
            {
                var lGauge = lContext._Gauges.Single();
                using (var lOther = new CallerContext(lDb))
                {
                    lOther._Gauges.Remove(lOther._Gauges.Single());
                    Assert.IsType<SuccessfullSave>(lOther.Save(true));
                }
                // Linking the stale gauge to the sticker is what makes the save refer to the
                // removed row. The message names Resources.Unknown rather than a type.
                lContext._Stickers.Single().Gauges.Add(lGauge);
                var lResult = Assert.IsType<FailedToSave>(lContext.Save(true));
                Assert.Equal(string.Format(Resources.ObjectReferToRemoved_F1, Resources.Unknown), Assert.Single(lResult.Errors).Message);
            }
        }
    }
}
