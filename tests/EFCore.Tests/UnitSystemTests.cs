/*
 * Checks unit conversion through the static CoreContext.CurrentUnitSystem. With no system set,
 * values stay in the source unit metre. With the Kilometres system set, Gauge.Length,
 * UnitSystem.FromSource and ToSource, and the shown symbol all use km. The current system is
 * static, so each test sets it back to null in finally.
 */
using System;
using System.Linq;
using EFCore;
using Xunit;

namespace EFCore.Tests
{
    public class UnitSystemTests
    {
        /// <summary>
        /// The id that TestDatabase gives the Distance domain.
        /// </summary>
        private const long Distance = TestDatabase.DistanceDomain;

        [Fact]
        public void ValueIsShownInTheCurrentUnitSystemAndStoredBack()
        {
            using (var lContext = new CallerContext(TestDatabase.NewLengthDatabase(t => new CallerContext(t))))
            {
                var lSystem = TestDatabase.AddKilometreSystem(lContext);
                var lGauge = new Gauge { _Length = 2500 };
                lContext._Gauges.Add(lGauge);
                // With no current system, Length returns _Length unchanged: 2500 stays 2500.
                Assert.Equal(2500, lGauge.Length);
                Assert.Equal(2500, UnitSystem.FromSource(2500, Distance));
                Assert.Equal("m", Domain.GetCurrentOUMSymbol(lContext, Distance));
                CoreContext.CurrentUnitSystem = lSystem;
                try
                {
                    // With km current, 2500 m reads as 2500 / 1000 = 2.5, and ToSource turns 2.5
                    // back into 2500.
                    Assert.Equal(2.5, lGauge.Length);
                    Assert.Equal(2.5, UnitSystem.FromSource(2500, Distance));
                    Assert.Equal(2500, UnitSystem.ToSource(2.5, Distance));
                    // The text uses the precision 2 that AddKilometreSystem set, hence the n2
                    // format.
                    Assert.Equal(2.5.ToString("n2"), lGauge.GetMeasuredAsString(2.5, Distance));
                    Assert.Equal("km", Domain.GetCurrentOUMSymbol(lContext, Distance));
                    // For the unknown domain id 99, GetCurrentOUMSymbol gives an empty string,
                    // while GetMeasured throws ArgumentNullException.
                    Assert.Equal(string.Empty, Domain.GetCurrentOUMSymbol(lContext, 99));
                    Assert.Throws<ArgumentNullException>(() => lGauge.GetMeasured(1.0, 99));

                    // Setting 3 km stores 3 × 1000 = 3000 in _Length, and Undo restores 2500, so
                    // the write was recorded in the history.
                    lGauge.Length = 3;
                    Assert.Equal(3000, lGauge._Length);
                    lContext.Modifications.Undo();
                    Assert.Equal(2500, lGauge._Length);
                }
                finally
                {
                    CoreContext.CurrentUnitSystem = null;
                }
            }
        }

        [Fact]
        public void NewUnitSystemHasOneEntryPerDomainInItsSourceUnit()
        {
            using (var lContext = new CoreContext(TestDatabase.NewLengthDatabase()))
            {
                var lSpan = lContext.Domains.Add();
                lSpan.Name = "Span";
                lSpan.SourceUOM = lContext.Measures.Single().BaseUnit;
                var lSystem = lContext.UnitSystems.Add();
                // The new system gets one entry per domain in order, each starting at its domain's
                // SourceUOM, so both show m.
                Assert.Equal(new[] { "Distance m", "Span m" }, lSystem.Domains.Select(t => t.Domain.Name + " " + t.UOM.Symbol));
                // GetProperties gives one property per domain, named after it, whose value is the
                // matching entry.
                Assert.Equal(new[] { "Distance", "Span" }, lSystem.GetProperties().Select(t => t.Name));
                Assert.Same(lSystem.Domains[1], lSystem.GetProperties()[1].GetValue(lSystem, null));
                Assert.Equal("metre", lContext.Measures.Single().BaseUnit.Name);
            }
        }

        [Fact]
        public void ChangingTheCurrentUnitSystemIsAnnouncedOnce()
        {
            int lCount = 0;
            EventHandler lHandler = (s, e) => lCount++;
            CoreContext.CurrentUnitSystemChanged += lHandler;
            try
            {
                var lSystem = new UnitSystem();
                // null to lSystem is a change and is announced. Setting the same system again
                // changes nothing and raises no event.
                CoreContext.CurrentUnitSystem = lSystem;
                CoreContext.CurrentUnitSystem = lSystem;
                Assert.Equal(1, lCount);
            }
            finally
            {
                CoreContext.CurrentUnitSystem = null;
                CoreContext.CurrentUnitSystemChanged -= lHandler;
            }
        }
    }
}
