/*
 * Exercises EFSet operations on Measures and Domains: adding through IBindingList.AddNew,
 * attaching, deleting, undoing those changes, and a delete that a rule blocks. Results are checked
 * either by reopening the database in a second context or by comparing the set's contents in
 * order.
 */
using System.ComponentModel;
using System.Linq;
using EFCore;
using Xunit;

namespace EFCore.Tests
{
    public class SetTests
    {
        [Fact]
        public void AddedAttachedAndDeletedRecordsReachTheDatabase()
        {
            string lDb = TestDatabase.NewLengthDatabase();
            using (var lContext = new CoreContext(lDb))
            {
                ((Measure)((IBindingList)lContext.Measures).AddNew())._Name = "Mass";
                // The measure attached here and the one from AddNew above both become rows after
                // the save, as the reopened context shows.
                lContext.Measures.Attach(new Measure { _Name = "Time" });
                lContext.Domains.Delete(lContext.Domains.Single());
                // The set reports through IBindingList that it cannot sort, so IsSorted stays
                // false.
                Assert.False(((IBindingList)lContext.Measures).SupportsSorting);
                Assert.False(((IBindingList)lContext.Measures).IsSorted);
                Assert.IsType<SuccessfullSave>(lContext.Save(true));
            }
            using (var lContext = new CoreContext(lDb))
            {
                // The names are sorted before comparing, so the test does not depend on the
                // reopened set's order. Length comes from the seeded database.
                Assert.Equal(new[] { "Length", "Mass", "Time" }, lContext.Measures.Select(t => t._Name).OrderBy(t => t));
                Assert.Empty(lContext.Domains);
            }
        }

        [Fact]
        public void UndoRemovesAnAddedRecordAndBringsADeletedOneBackAtItsPlace()
        {
            using (var lContext = new CoreContext(TestDatabase.NewLengthDatabase()))
            {
                var lLength = lContext.Measures.Single();
                var lMass = lContext.Measures.Add();
                lMass._Name = "Mass";
                // Adding Mass and then deleting Length gives two history entries. Each Undo
                // reverses the latest one, so the first Undo puts Length back at index 0 ahead of
                // Mass, and the second removes Mass.
                lContext.Measures.Delete(lLength);
                Assert.Equal(new[] { lMass }, lContext.Measures);

                lContext.Modifications.Undo();
                Assert.Equal(new[] { lLength, lMass }, lContext.Measures);
                lContext.Modifications.Undo();
                Assert.Equal(new[] { lLength }, lContext.Measures);
                Assert.IsType<SuccessfullSave>(lContext.Save(true));
                // After the save _Measures has one entry, so Mass, which was added and then
                // undone, was not written.
                Assert.Equal(1, lContext._Measures.Count());
            }
        }

        [Fact]
        public void DeleteRefusedByARuleLeavesTheSetAsItWas()
        {
            using (var lContext = new CoreContext(TestDatabase.NewLengthDatabase()))
            {
                // With ChangingSystemObject in Rules, deleting the Distance domain (given a
                // _SystemId by TestDatabase) is refused. The set still holds the domain and no
                // history entry is made.
                lContext.Rules.Add(new ChangingSystemObject());
                var lDistance = lContext.Domains.Single();
                lContext.Domains.Delete(lDistance);
                Assert.Equal(new[] { lDistance }, lContext.Domains);
                Assert.False(lContext.Modifications.AllowUndo);
            }
        }
    }
}
