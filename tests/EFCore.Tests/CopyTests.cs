/*
 * Copies records of the seeded length database with ReadFrom. It checks that a measure's units are
 * duplicated with their values and attached to the copy, that a rule refusing additions leaves the
 * target list empty, and that a link to a part of the root that is not copied is refused with an
 * error.
 */
using System;
using System.Linq;
using System.Reflection;
using EFCore;
using Xunit;

namespace EFCore.Tests
{
    public class CopyTests
    {
        /// <summary>
        /// Marks each Adding change as handled and lets the other change types through; the empty
        /// list in the second test shows that a handled Adding change is not carried out.
        /// </summary>
        private class AddingRefused : DataChangingRule
        {
            public override void Handle(CoreContext aContext, DataChangingEventArgs e)
            {
                e.Handeled = e.DataChangingType == DataChangingType.Adding;
            }
        }

        [Fact]
        public void MeasureIsCopiedWithItsOwnUnits()
        {
            using (var lContext = new CoreContext(TestDatabase.NewLengthDatabase()))
            {
                var lLength = lContext.Measures.Single();
                var lCopy = lContext.Measures.Add();
                // The read context is rooted at the source measure, so the units it owns are
                // copied along with it rather than shared.
                using (var lRead = new ReadContext(lLength, lContext))
                    lCopy.ReadFrom(lLength, lRead);

                Assert.Equal(lLength._Name, lCopy._Name);
                Assert.Equal(lLength.Units.Select(t => t.Name + t.Symbol + t.Factor_B + t._Base), lCopy.Units.Select(t => t.Name + t.Symbol + t.Factor_B + t._Base));
                Assert.All(lCopy.Units, t => Assert.Same(lCopy, t.Measure));
                // No unit object appears in both lists, so each unit of the copy is a new record
                // even though its name, symbol, factor and base flag match.
                Assert.Empty(lCopy.Units.Intersect(lLength.Units));
            }
        }

        [Fact]
        public void CopyIntoAListThatRefusesAddsLeavesItEmpty()
        {
            using (var lContext = new CoreContext(TestDatabase.NewLengthDatabase()))
            {
                var lLength = lContext.Measures.Single();
                var lCopy = lContext.Measures.Add();
                lContext.Rules.Add(new AddingRefused());
                // ReadFromT receives a snapshot list of the source units and no read context; each
                // add it tries is refused by the rule, so nothing is copied.
                lCopy.Units.ReadFromT(lLength.Units.ToList(), null);
                Assert.Empty(lCopy.Units);
            }
        }

        [Fact]
        public void LinkToAnUncopiedPartOfTheRootIsRefused()
        {
            using (var lContext = new CoreContext(TestDatabase.NewLengthDatabase()))
            {
                var lLength = lContext.Measures.Single();
                var lDistance = lContext.Domains.Single();
                var lCopy = lContext.Domains.Add();
                // The domain links to metre, which belongs to the Length root of the read context
                // but is not being copied; the refusal comes wrapped in a
                // TargetInvocationException, and the code checked below is found in its inner
                // message.
                var lError = Assert.Throws<TargetInvocationException>(() => lCopy.ReadFrom(lDistance, new ReadContext(lLength, lContext)));
                Assert.Contains("25022019-1", lError.InnerException.Message);
            }
        }
    }
}
