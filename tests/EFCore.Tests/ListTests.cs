/*
 * Checks the ordered child lists of a route. Steps are loaded in position order, renumbered after
 * a delete or a move, and restored one undo at a time. A note list that is not mapped to a table
 * still supports delete and undo, marks stay ordered by name, and updates between BeginUpdate and
 * EndUpdate raise a single reset. NewRouteDatabase seeds the route with steps a, b and c, and
 * RuleTests uses it too.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using EFCore;
using Xunit;

namespace EFCore.Tests
{
    public class ListTests
    {
        /// <summary>
        /// Saves the route North with three steps added in order a, b, c, and returns the
        /// connection string so each test opens its own context on that data.
        /// </summary>
        internal static string NewRouteDatabase()
        {
            string lDb = TestDatabase.NewConnectionString();
            using (var lContext = new CallerContext(lDb))
            {
                var lRoute = new Route { _Name = "North" };
                lContext._Routes.Add(lRoute);
                foreach (var lName in new[] { "a", "b", "c" })
                    lRoute.Steps.Add()._Name = lName;
                Assert.IsType<SuccessfullSave>(lContext.Save(true));
            }
            return lDb;
        }

        /// <summary>
        /// Joins each step as its position followed by its name, so the seeded list reads "1a 2b
        /// 3c".
        /// </summary>
        private static string Order(IEnumerable<Step> aSteps)
        {
            return string.Join(" ", aSteps.Select(t => t._Position + t._Name));
        }

        [Fact]
        public void ChildrenLoadWithTheirOwnerInPositionOrder()
        {
            using (var lContext = new CallerContext(NewRouteDatabase()))
            {
                var lRoute = lContext._Routes.Single();
                Assert.Equal("1a 2b 3c", Order(lRoute.Steps));
                Assert.Same(lRoute, lRoute.Steps[0].Route);
                Assert.Equal("b", lRoute.Steps.Next(lRoute.Steps[0])._Name);
                Assert.Equal("a", lRoute.Steps.Previous(lRoute.Steps[1])._Name);
                Assert.Null(lRoute.Steps.Previous(lRoute.Steps[0]));
                // The list reports through IBindingList that it cannot be sorted.
                Assert.False(((IBindingList)lRoute.Steps).SupportsSorting);
            }
        }

        [Fact]
        public void ChildrenOfAnUnmappedTypeAreDeletedAndBroughtBack()
        {
            using (var lContext = new CallerContext(TestDatabase.NewConnectionString()))
            {
                var lRoute = new Route();
                lContext._Routes.Add(lRoute);
                var lNote = lRoute.Notes.Add();
                // Tracing the undo stack: the add, the DeleteAll and the single Delete are each
                // recorded; the first undo restores the note, the second undoes the single Delete,
                // and the third undoes the original add, leaving the list empty.
                lRoute.Notes.DeleteAll();
                lContext.Modifications.Undo();
                lRoute.Notes.Delete(lNote);
                Assert.Empty(lRoute.Notes);
                lContext.Modifications.Undo();
                Assert.Equal(new[] { lNote }, lRoute.Notes);
                lContext.Modifications.Undo();
                Assert.Empty(lRoute.Notes);
            }
        }

        [Fact]
        public void RecursiveNotificationRefreshesTheItemsOfAReadOnlyList()
        {
            var lFolder = new Folder();
            var lNote = lFolder.Notes.Add();
            var lEvents = new List<string>();
            lNote.PropertyChanged += (s, e) => lEvents.Add(e.PropertyName);
            // The recursive notification reaches the note in the folder's list, which raises one
            // PropertyChanged with an empty property name.
            lFolder.NotifyThatPropertiesChanged(true);
            Assert.Equal(new[] { string.Empty }, lEvents);
        }

        [Fact]
        public void PositionsRenumberAfterDeleteAndMoveAndEachStepUndoes()
        {
            using (var lContext = new CallerContext(NewRouteDatabase()))
            {
                var lSteps = lContext._Routes.Single().Steps;
                // Deleting b renumbers the rest to 1a 2c; moving c to position 1 gives 1c 2a, so
                // positions are 1-based.
                lSteps.Delete(lSteps[1]);
                Assert.Equal("1a 2c", Order(lSteps));
                lSteps.ChangePosition(lSteps[1], 1);
                Assert.Equal("1c 2a", Order(lSteps));

                // Each undo reverses one step, first the move and then the delete, which brings
                // back the original three steps.
                lContext.Modifications.Undo();
                Assert.Equal("1a 2c", Order(lSteps));
                lContext.Modifications.Undo();
                Assert.Equal("1a 2b 3c", Order(lSteps));
                Assert.IsType<SuccessfullSave>(lContext.Save(true));
            }
        }

        [Fact]
        public void DeleteAllUndoesAsOneAndReloadReadsTheDatabase()
        {
            using (var lContext = new CallerContext(NewRouteDatabase()))
            {
                var lSteps = lContext._Routes.Single().Steps;
                // All three deletions are recorded as one modification: a single undo restores
                // them all, after which AllowUndo is false.
                lSteps.DeleteAll();
                Assert.Empty(lSteps);
                lContext.Modifications.Undo();
                Assert.Equal("1a 2b 3c", Order(lSteps));
                Assert.False(lContext.Modifications.AllowUndo);

                lSteps.ListChanged += (s, e) => { };
                // Reloading with a ListChanged handler attached reads the steps again, and the
                // unchanged database gives the same order.
                lSteps.Reload();
                Assert.Equal("1a 2b 3c", Order(lSteps));
            }
        }

        [Fact]
        public void ComparableChildKeepsItsPlaceOnEdit()
        {
            using (var lContext = new CallerContext(TestDatabase.NewConnectionString()))
            {
                var lRoute = new Route();
                lContext._Routes.Add(lRoute);
                lRoute.Marks.Add()._Name = "b";
                var lMark = lRoute.Marks.Add();
                // Marks are ordered by name: the new mark named "a" goes before "b", and renaming
                // it "c" moves it after "b".
                lMark.Name = "a";
                Assert.Equal(new[] { "a", "b" }, lRoute.Marks.Select(t => t._Name));
                lMark.Name = "c";
                Assert.Equal(new[] { "b", "c" }, lRoute.Marks.Select(t => t._Name));
            }
        }

        [Fact]
        public void UpdateSendsOneReset()
        {
            using (var lContext = new CallerContext(NewRouteDatabase()))
            {
                var lSteps = lContext._Routes.Single().Steps;
                var lEvents = new List<ListChangedType>();
                lSteps.ListChanged += (s, e) => lEvents.Add(e.ListChangedType);
                // Between BeginUpdate and EndUpdate neither Add nor Attach raises an event;
                // EndUpdate raises one Reset, and both new steps are appended as positions 4 and
                // 5.
                lSteps.BeginUpdate();
                lSteps.Add();
                lSteps.Attach(new Step());
                lSteps.EndUpdate();
                Assert.Equal(new[] { ListChangedType.Reset }, lEvents);
                Assert.Equal(new[] { 1, 2, 3, 4, 5 }, lSteps.Select(t => t._Position));
            }
        }
    }
}
