/*
 * Checks the data-changing rules added to a context. A rule that protects system records refuses
 * to delete or edit them but lets other records move. Rules on referenced records refuse to delete
 * a referenced unit or to change a guarded property of one, including a reference held unsaved in
 * another context. Refusals are reported through DataChangingError, which RecordErrors collects.
 */
using System.Collections.Generic;
using System.Linq;
using EFCore;
using EFCore.Properties;
using Xunit;

namespace EFCore.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Each error report adds its rule to the returned list, so a test can count refusals and
        /// see which rule refused.
        /// </summary>
        private static List<DataChangingRule> RecordErrors(CoreContext aContext)
        {
            var lTriggered = new List<DataChangingRule>();
            aContext.DataChangingError += (c, e, r) => lTriggered.Add(r);
            return lTriggered;
        }

        [Fact]
        public void SystemRecordIsNeitherDeletedNorEdited()
        {
            // The factory seeds the database through a CallerContext, so the seeded Distance
            // domain is a system record and its delete is refused.
            using (var lContext = new CallerContext(TestDatabase.NewLengthDatabase(t => new CallerContext(t))))
            {
                var lRule = new ChangingSystemObject();
                lContext.Rules.Add(lRule);
                var lTriggered = RecordErrors(lContext);
                var lDistance = lContext.Domains.Single();
                lContext.Domains.Delete(lDistance);
                Assert.Contains(lDistance, lContext.Domains);

                var lGauge = new Gauge { _SystemId = 3, _Label = "A" };
                lContext._Gauges.Add(lGauge);
                // The gauge carries a system id, so its label change is refused as well; the two
                // refusals both come from the same rule.
                lGauge.Label = "B";
                Assert.Equal("A", lGauge.Label);
                Assert.Equal(new[] { lRule, lRule }, lTriggered);
                Assert.Equal(Resources.CanNotDeleteOrChangeSystemObject, lRule.Message);
            }
        }

        [Fact]
        public void RecordWithoutSystemIdMovesUnderTheSystemRule()
        {
            using (var lContext = new CallerContext(ListTests.NewRouteDatabase()))
            {
                lContext.Rules.Add(new ChangingSystemObject());
                var lSteps = lContext._Routes.Single().Steps;
                // The steps have no system id, so the rule lets c move to position 1, giving c, a,
                // b.
                lSteps.ChangePosition(lSteps[2], 1);
                Assert.Equal(new[] { "c", "a", "b" }, lSteps.Select(t => t._Name));
            }
        }

        [Fact]
        public void ReferencedUnitIsNotDeleted()
        {
            using (var lContext = new CoreContext(TestDatabase.NewLengthDatabase()))
            {
                var lRule = new DeletingReferedObjectRule();
                lContext.Rules.Add(lRule);
                var lTriggered = RecordErrors(lContext);
                Assert.NotNull(lContext.Domains.Single().SourceUOM);
                var lUnits = lContext.Measures.Single().Units;
                var lMetre = lUnits.Single(t => t._Base);
                // Metre is the Distance domain's source unit, so its delete is refused; kilometre
                // has no reference and is deleted.
                lUnits.Delete(lMetre);
                Assert.Contains(lMetre, lUnits);
                Assert.Equal(lRule, Assert.Single(lTriggered));
                Assert.Equal(Resources.CanNotDeleteObjectReferencedByOthers, lRule.Message);
                lUnits.Delete(lUnits.Single(t => !t._Base));
                Assert.Single(lUnits);
            }
        }

        [Fact]
        public void UnsavedReferenceInAnotherContextIsFound()
        {
            string lDb = TestDatabase.NewLengthDatabase();
            using (var lOther = new CoreContext(lDb))
            using (var lContext = new CoreContext(lDb))
            {
                var lSpan = lOther.Domains.Add();
                lSpan.Name = "Span";
                lSpan.SourceUOM = lOther.Measures.Single().Units.Single(t => !t._Base);
                // This rule is given the other context, where an unsaved domain points at
                // kilometre, so the delete in this context is refused.
                var lRule = new DeletingReferedObjectRule(lOther);
                lContext.Rules.Add(lRule);
                var lTriggered = RecordErrors(lContext);
                var lUnits = lContext.Measures.Single().Units;
                var lKilometre = lUnits.Single(t => !t._Base);
                lUnits.Delete(lKilometre);
                Assert.Contains(lKilometre, lUnits);
                Assert.Equal(lRule, Assert.Single(lTriggered));
                Assert.Equal(Resources.CanNotDeleteObjectReferencedByOthers, lRule.Message);

                // The rule built without a context does not see that unsaved reference, so the
                // same delete now goes through.
                lContext.Rules[0] = new DeletingReferedObjectRule();
                lUnits.Delete(lKilometre);
                Assert.DoesNotContain(lKilometre, lUnits);
            }
        }

        [Fact]
        public void GuardedPropertyOfAReferencedUnitDoesNotChange()
        {
            using (var lContext = new CoreContext(TestDatabase.NewLengthDatabase()))
            {
                lContext.Rules.Add(new ChangePropertyOfReferedObjectRule(typeof(UnitOfMeasure), "Name"));
                Assert.NotNull(lContext.Domains.Single().SourceUOM);
                var lUnits = lContext.Measures.Single().Units;
                // Only Name on units is guarded: renaming the referenced metre is refused, while
                // the unreferenced kilometre takes its new name.
                lUnits.Single(t => t._Base).Name = "meter";
                lUnits.Single(t => !t._Base).Name = "klick";
                Assert.Equal(new[] { "metre", "klick" }, lUnits.Select(t => t.Name));
            }
        }
    }
}
