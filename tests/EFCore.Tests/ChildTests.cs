/*
 * Exercises the single-child properties of a route, its plate and its badge. It checks that a
 * child is added only once, that it can be of a chosen derived type, that it is removed through
 * ChildExist or DeleteChild and that ReadFrom copies it onto another owner. The database tests
 * take a fresh connection string and open a new CallerContext for each phase, so every later block
 * sees only what the previous block saved.
 */
using System;
using System.Linq;
using EFCore;
using EFCore.Properties;
using Xunit;

namespace EFCore.Tests
{
    public class ChildTests
    {
        [Fact]
        public void SingleChildIsAddedOnceAndDeletedThroughChildExist()
        {
            string lDb = TestDatabase.NewConnectionString();
            using (var lContext = new CallerContext(lDb))
            {
                var lRoute = new Route { _Name = "North" };
                lContext._Routes.Add(lRoute);
                // Passing a type creates the child as that derived class; the following AddChild
                // without a type finds a child already present and throws with the
                // ChildAlreadyExist message.
                lRoute._Plate.AddChild(typeof(SteelPlate));
                Assert.Equal(Resources.ChildAlreadyExist, Assert.Throws<Exception>(() => lRoute._Plate.AddChild()).Message);
                Assert.IsType<SuccessfullSave>(lContext.Save(true));
            }
            using (var lContext = new CallerContext(lDb))
            {
                var lPlates = lContext._Routes.Single()._Plate;
                Assert.IsType<SteelPlate>(lPlates.Child);
                // Clearing ChildExist removes the child, and the save below stores that removal,
                // as the next block reads ChildExist as false.
                lPlates.ChildExist = false;
                Assert.Null(lPlates.Child);
                Assert.IsType<SuccessfullSave>(lContext.Save(true));
            }
            using (var lContext = new CallerContext(lDb))
            {
                var lPlates = lContext._Routes.Single()._Plate;
                Assert.False(lPlates.ChildExist);
                // Setting ChildExist back to true creates a child of the base Plate type, not the
                // SteelPlate that was stored before.
                lPlates.ChildExist = true;
                Assert.IsType<Plate>(lPlates.Child);
                // The creation is recorded as a modification, so undoing it leaves the route
                // without a child again.
                lContext.Modifications.Undo();
                Assert.False(lPlates.ChildExist);
            }
        }

        [Fact]
        public void RequiredChildIsNotDeletedWithValidation()
        {
            var lRoute = new Route();
            // Built by hand from the owner, a selector for the property, a setter for the
            // back-link and a true flag; the asserts show the flag makes the child required, so
            // DeleteChild(true) throws and keeps it while DeleteChild(false) removes it.
            var lPlates = new EFSingleChild<Route, Plate>(lRoute, t => t._Plate, (c, o) => c.Route = o, true);
            lPlates.AddChild();
            Assert.Equal(Resources.RequiredChildCantDelete, Assert.Throws<Exception>(() => lPlates.DeleteChild(true)).Message);
            Assert.True(lPlates.ChildExist);
            lPlates.DeleteChild(false);
            Assert.False(lPlates.ChildExist);
        }

        [Fact]
        public void ReadFromReplacesAChildOfAnotherType()
        {
            var lSource = new Route();
            lSource._Plate.AddChild(typeof(SteelPlate));
            ((SteelPlate)lSource._Plate.Child)._Grade = "S355";
            var lTarget = new Route();
            lTarget._Plate.AddChild();
            // The target's plain Plate is replaced by a SteelPlate carrying the copied grade; the
            // null second argument passes no read context.
            lTarget._Plate.ReadFrom(lSource._Plate, null);
            Assert.Equal("S355", Assert.IsType<SteelPlate>(Assert.Single(lTarget._Plate))._Grade);
            // The copied child is linked back to the target route, not to the source it was read
            // from.
            Assert.Same(lTarget, lTarget._Plate.Child.Route);
        }

        [Fact]
        public void OneToOnePartIsAddedOnceCopiedAndDeleted()
        {
            string lDb = TestDatabase.NewConnectionString();
            using (var lContext = new CallerContext(lDb))
            {
                var lRoute = new Route { _Name = "North" };
                lContext._Routes.Add(lRoute);
                lRoute.Badge.AddChild();
                lRoute.Badge.Child._Text = "N";
                Assert.Equal(Resources.ChildAlreadyExist, Assert.Throws<Exception>(() => lRoute.Badge.AddChild()).Message);
                Assert.IsType<SuccessfullSave>(lContext.Save(true));
            }
            using (var lContext = new CallerContext(lDb))
            {
                var lRoute = lContext._Routes.Single();
                var lCopy = new Route { _Name = "South" };
                lContext._Routes.Add(lCopy);
                lCopy.Badge.ReadFrom(lRoute.Badge, null);
                Assert.Equal("N", lCopy.Badge.Child._Text);
                Assert.Same(lCopy, lCopy.Badge.Child.Route);
                // Deleting the original badge after the copy leaves the copy in place, so only the
                // South route keeps a badge after saving.
                lRoute.Badge.DeleteChild();
                Assert.IsType<SuccessfullSave>(lContext.Save(true));
            }
            using (var lContext = new CallerContext(lDb))
            {
                // ToList loads the routes first, so the Badge.Child test runs on the loaded
                // objects.
                Assert.Equal(new[] { "South" }, lContext._Routes.ToList().Where(t => t.Badge.Child != null).Select(t => t._Name));
            }
        }
    }
}
