/*
 * Covers per-property checks on UnitOfMeasure and Sample: the string indexer gives one property's
 * message or an empty string, and Error gives the object's message. It also covers
 * CoreContext.Validate descending into owned lists and range checks run through the standard
 * Validator. The last test shows a distance property's limits converted into the current unit
 * system.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using EFCore;
using EFCore.Properties;
using Xunit;

namespace EFCore.Tests
{
    public class ValidationTests
    {
        /// <summary>
        /// Builds a unit whose only possible faults come from the arguments: a null aName or an
        /// aFactorC of zero.
        /// </summary>
        private static UnitOfMeasure Unit(string aName, double aFactorC)
        {
            return new UnitOfMeasure { _Name = aName, _Symbol = "u", _Factor_B = 1, _Factor_C = aFactorC };
        }

        [Fact]
        public void ErrorReportsAMissingNameAndAZeroDenominator()
        {
            var lNameless = Unit(null, 1);
            // Error puts the failing property's display name before its message. Symbol has a
            // value, so its indexer gives an empty string.
            Assert.Equal(Resources.Name + ": " + lNameless["Name"], lNameless.Error);
            Assert.NotEmpty(lNameless["Name"]);
            Assert.Equal(string.Empty, lNameless["Symbol"]);
            // A zero C factor is reported through Error as a zero denominator. A unit with a name
            // and C = 1 gives null, not an empty string.
            Assert.Equal(Resources.DenominatorOfFormulaConversionEqualZero, Unit("u", 0).Error);
            Assert.Null(Unit("u", 1).Error);
        }

        [Fact]
        public void ContextValidationDescendsIntoOwnedLists()
        {
            var lMeasure = new Measure { _Name = "Length" };
            lMeasure.Units.Add()._Factor_C = 1;
            var lShallow = new List<ValidationResult>();
            // With false only the measure itself is checked, and it is valid. With true the new
            // unit in Units is also checked, and its missing Name and Symbol give one result each.
            CoreContext.Validate(lMeasure, lShallow, false);
            Assert.Empty(lShallow);
            var lDeep = new List<ValidationResult>();
            CoreContext.Validate(lMeasure, lDeep, true);
            Assert.Equal(new[] { "Name", "Symbol" }, lDeep.Select(t => string.Join(",", t.MemberNames)));
        }

        [Fact]
        public void LimitsHoldAtTheBoundaryAndFailBeyondIt()
        {
            var lSample = new Sample { Width = 0, Reach = 1000, Span = 2000, Unit = Unit("u", 1) };
            // Width must be greater than 0, so 0 fails and 0.1 passes. Reach passes at 1000 and
            // fails at 999, so 1000 itself is allowed.
            Assert.Equal(string.Format(Resources.ValueMustGTh_F1, 0), lSample["Width"]);
            lSample.Width = 0.1;
            Assert.Equal(string.Empty, lSample["Width"]);
            Assert.Equal(string.Empty, lSample["Reach"]);
            lSample.Reach = 999;
            Assert.Equal(string.Format(Resources.ValueMustGTh_F1, 1000), lSample["Reach"]);
            // Span must lie between 500 and 2000, so 2000 fails and 1999 passes.
            Assert.Equal(string.Format(Resources.ValueMustBeGreaterThanAndLessThan, 500, 2000), lSample["Span"]);
            lSample.Span = 1999;
            Assert.Equal(string.Empty, lSample["Span"]);
            // An empty Steps list is an error until a step is added. Unit's message comes from the
            // unit's own check, so C = 0 shows the denominator message.
            Assert.Equal(Resources.ListIsEmpty, lSample["Steps"]);
            lSample.Steps.Add(new Step());
            Assert.Equal(string.Empty, lSample["Steps"]);
            Assert.Equal(string.Empty, lSample["Unit"]);
            lSample.Unit._Factor_C = 0;
            Assert.Equal(Resources.DenominatorOfFormulaConversionEqualZero, lSample["Unit"]);
        }

        [Fact]
        public void RangeHoldsForAnObjectOutsideTheLibrary()
        {
            // Beam is checked by the standard Validator with all properties. A Span of 2500 breaks
            // the 500 to 2000 range, and 1000 passes.
            var lBeam = new Beam { Span = 2500 };
            var lResults = new List<ValidationResult>();
            Assert.False(Validator.TryValidateObject(lBeam, new ValidationContext(lBeam), lResults, true));
            Assert.Equal(string.Format(Resources.ValueMustBeGreaterThanAndLessThan, 500, 2000), lResults.Single().ErrorMessage);
            lBeam.Span = 1000;
            Assert.True(Validator.TryValidateObject(lBeam, new ValidationContext(lBeam), lResults, true));
        }

        [Fact]
        public void LimitsOfADistanceAreConvertedToTheCurrentUnitSystem()
        {
            using (var lContext = new CoreContext(TestDatabase.NewLengthDatabase()))
            {
                // With Kilometres current, limits are converted from metres: 1000 m becomes 1 and
                // 500 to 2000 m becomes 0.5 to 2. So Reach 1 and Span 1.5 pass, while Reach 0.99
                // and Span 2 fail.
                CoreContext.CurrentUnitSystem = TestDatabase.AddKilometreSystem(lContext);
                try
                {
                    var lSample = new Sample { Width = 1, Reach = 1, Span = 1.5, Unit = Unit("u", 1) };
                    Assert.Equal(string.Empty, lSample["Reach"]);
                    Assert.Equal(string.Empty, lSample["Span"]);
                    lSample.Reach = 0.99;
                    lSample.Span = 2;
                    Assert.Equal(string.Format(Resources.ValueMustGTh_F1, 1), lSample["Reach"]);
                    Assert.Equal(string.Format(Resources.ValueMustBeGreaterThanAndLessThan, 0.5, 2), lSample["Span"]);
                }
                finally
                {
                    CoreContext.CurrentUnitSystem = null;
                }
            }
        }
    }
}
