/*
 * Checks ModificationsStack, reached through a context's Modifications. Property edits, adds and
 * deletes push entries whose Value is a description, and Undo reverses the latest entry.
 * BeginGroup and EndGroup fold edits into one entry named by the outer group, and setting Active
 * to false stops recording. Other tests cover the static UndoStarted and UndoFinished events, the
 * UI handler that Undo calls, and undone changes that must not reach the database, which
 * AssertKilometreEntry checks by reopening it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EFCore;
using EFCore.Properties;
using Xunit;

namespace EFCore.Tests
{
    public class UndoTests
    {
        /// <summary>
        /// Records each modification passed to Goto, so the test can see which entry Undo navigated
        /// to.
        /// </summary>
        private class NavigationRecorder : IUIHandler
        {
            public List<DataModification> Visited = new List<DataModification>();

            public void Goto(DataModification aModification)
            {
                Visited.Add(aModification);
            }
        }

        [Fact]
        public void EditIsUndone()
        {
            using (var lContext = new CoreContext(TestDatabase.NewLengthDatabase()))
            {
                var lMetre = lContext.Measures.Single().Units.First();
                lMetre.Name = "meter";
                // The single entry's Value names the changed property through the
                // PropertyChanged_F1 format.
                Assert.Equal(string.Format(Resources.PropertyChanged_F1, Resources.Name), lContext.Modifications.Modifications.Single().Value);
                lContext.Modifications.Undo();
                Assert.Equal("metre", lMetre.Name);
                Assert.False(lContext.Modifications.AllowUndo);
            }
        }

        [Fact]
        public void GroupUndoesAsOneUnderItsAlias()
        {
            using (var lContext = new CoreContext(TestDatabase.NewLengthDatabase()))
            {
                var lUnits = lContext.Measures.Single().Units;
                var lStack = lContext.Modifications;
                lUnits[0].Symbol = "M";
                // BeginGroup returns an id for the outer group. The nested call returns -1, and
                // EndGroup(-1) leaves the outer group open, so every edit up to EndGroup(lGroup)
                // becomes one entry.
                int lGroup = lStack.BeginGroup("Rename units");
                lUnits[0].Name = "meter";
                Assert.Equal(-1, lStack.BeginGroup("Inner"));
                lUnits[1].Name = "kilometer";
                lStack.EndGroup(-1);
                lUnits[1].Symbol = "KM";
                lStack.EndGroup(lGroup);

                // Modifications lists the newest entry first: the group under its alias, then the
                // Symbol edit made before the group began.
                Assert.Equal(new[] { "Rename units", string.Format(Resources.PropertyChanged_F1, Resources.Symbol) }, lStack.Modifications.Select(t => t.Value));
                // One Undo reverses the three edits inside the group, meaning both names and KM.
                // metre keeps the symbol M, which was set before the group.
                lStack.Undo();
                Assert.Equal(new[] { "metreM", "kilometrekm" }, lUnits.Select(t => t.Name + t.Symbol));
                Assert.Single(lStack.Modifications);
            }
        }

        [Fact]
        public void InactiveStackRecordsNothing()
        {
            using (var lContext = new CoreContext(TestDatabase.NewLengthDatabase()))
            {
                // With Active false, neither the rename nor the added measure is recorded, yet the
                // rename itself still takes effect.
                lContext.Modifications.Active = false;
                var lMetre = lContext.Measures.Single().Units.First();
                lMetre.Name = "meter";
                lContext.Measures.Add();
                Assert.Equal("meter", lMetre.Name);
                Assert.False(lContext.Modifications.AllowUndo);
                Assert.Empty(lContext.Modifications.Modifications);
            }
        }

        [Fact]
        public void OnDeletingRunsWithoutAHistory()
        {
            // A Route made outside any context has no history, yet deleting its step still counts
            // one call in DeletingCalls.
            var lRoute = new Route();
            var lLoose = lRoute.Steps.Add();
            lRoute.Steps.Delete(lLoose);
            Assert.Equal(1, lLoose.DeletingCalls);
            using (var lContext = new CallerContext(ListTests.NewRouteDatabase()))
            {
                // The same holds inside a context whose history is switched off.
                lContext.Modifications.Active = false;
                var lSteps = lContext._Routes.Single().Steps;
                var lStep = lSteps[0];
                lSteps.Delete(lStep);
                Assert.Equal(1, lStep.DeletingCalls);
            }
        }

        [Fact]
        public void UndoIsAnnouncedInPairsAndTheUIHandlerIsCalled()
        {
            using (var lContext = new CoreContext(TestDatabase.NewLengthDatabase()))
            {
                var lRecorder = new NavigationRecorder();
                // The stack calls this factory to get the handler, and Undo passes the undone
                // entry to its Goto.
                lContext.Modifications.GetUIHandller = () => lRecorder;
                var lEvents = new List<string>();
                EventHandler lStarted = (s, e) => lEvents.Add("started");
                EventHandler lFinished = (s, e) => lEvents.Add("finished");
                // The events are static, so the handlers are removed in finally to keep other
                // tests from adding to this list.
                ModificationsStack.UndoStarted += lStarted;
                ModificationsStack.UndoFinished += lFinished;
                try
                {
                    lContext.Measures.Single().Units.First().Name = "meter";
                    var lEdit = lContext.Modifications.Modifications.Single().Key;
                    lContext.Modifications.Undo();
                    Assert.Equal(new[] { lEdit }, lRecorder.Visited);
                    // Undo on an empty history throws InvalidOperationException, yet started and
                    // finished are still raised for it, giving two pairs.
                    Assert.Throws<InvalidOperationException>(() => lContext.Modifications.Undo());
                    Assert.Equal(new[] { "started", "finished", "started", "finished" }, lEvents);
                }
                finally
                {
                    ModificationsStack.UndoStarted -= lStarted;
                    ModificationsStack.UndoFinished -= lFinished;
                }
            }
        }

        /// <summary>
        /// Opens aDb in a new context and checks that the Kilometres system's only entry still maps
        /// Distance to km.
        /// </summary>
        private static void AssertKilometreEntry(string aDb)
        {
            using (var lContext = new CoreContext(aDb))
            {
                var lEntry = lContext.UnitSystems.Single().Domains.Single();
                Assert.Equal("km", lEntry.UOM.Symbol);
                Assert.Equal("Distance", lEntry.Domain.Name);
            }
        }

        [Fact]
        public void UndoneUnitChangeIsNotSaved()
        {
            string lDb = TestDatabase.NewLengthDatabase();
            using (var lContext = new CoreContext(lDb))
            {
                // The Kilometres system is saved first, so the second context loads its entry from
                // the database.
                TestDatabase.AddKilometreSystem(lContext);
                Assert.IsType<SuccessfullSave>(lContext.Save(true));
            }
            using (var lContext = new CoreContext(lDb))
            {
                var lMetre = lContext.Measures.Single().Units.Single(t => t.Symbol == "m");
                // Switching the entry to metre and undoing the change must leave the saved km,
                // which AssertKilometreEntry confirms after reopening.
                lContext.UnitSystems.Single().Domains.Single().UOM = lMetre;
                Assert.Equal(string.Format(Resources.PropertyChanged_F1, Resources.UnitOfMeasure), lContext.Modifications.Modifications.Single().Value);
                lContext.Modifications.Undo();
                Assert.IsType<SuccessfullSave>(lContext.Save(true));
            }
            AssertKilometreEntry(lDb);
        }

        [Fact]
        public void UndoneDeleteOfANewRecordKeepsItsLinks()
        {
            string lDb = TestDatabase.NewLengthDatabase();
            using (var lContext = new CoreContext(lDb))
            {
                var lDomains = TestDatabase.AddKilometreSystem(lContext).Domains;
                // Deleting the entry of a system that was never saved and then undoing must keep
                // its Domain and UOM, as the reopened database shows.
                lDomains.Delete(lDomains.Single());
                lContext.Modifications.Undo();
                Assert.IsType<SuccessfullSave>(lContext.Save(true));
            }
            AssertKilometreEntry(lDb);
        }

        [Fact]
        public void DeletedRecordWithAnInterfacePropertyDeletesItsChildren()
        {
            string lDb = ListTests.NewRouteDatabase();
            using (var lContext = new CallerContext(lDb))
            {
                EFSet<Route> lRoutes = null;
                // GetEntities fills lRoutes from _Routes. The route seeded by ListTests has three
                // steps.
                lContext.GetEntities(ref lRoutes, lContext._Routes);
                Assert.Equal(3, lRoutes.Single().Steps.Count);
                // Deleting the route through the set also removes its steps, which the second
                // context confirms by finding no Step rows.
                lRoutes.Delete(lRoutes.Single());
                Assert.IsType<SuccessfullSave>(lContext.Save(true));
            }
            using (var lContext = new CallerContext(lDb))
            {
                Assert.Empty(lContext.Set<Step>().ToList());
            }
        }
    }
}
