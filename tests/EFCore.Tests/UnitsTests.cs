/*
 * Checks UnitOfMeasure conversion to and from the base unit, its Validate results, and GetDomainId
 * on Gauge properties.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq;
using EFCore;
using Xunit;

namespace EFCore.Tests
{
    public class UnitsTests
    {
        [Fact]
        public void UnitConvertsToBaseAndBack()
        {
            // With A = 0, B = 1000, C = 1 and D = 0, ToBase(2) gives 2000 and FromBase(2000) gives
            // 2, as for kilometres to metres.
            var lKm = new UnitOfMeasure { _Factor_A = 0, _Factor_B = 1000, _Factor_C = 1, _Factor_D = 0 };
            Assert.Equal(2000, lKm.ToBase(2));
            Assert.Equal(2, lKm.FromBase(2000));
            Assert.Empty(lKm.Validate(new ValidationContext(lKm)));
        }

        [Fact]
        public void UnitValidateRefusesBAndDBothZero()
        {
            // With B and D both zero, Validate reports the OneOfFactorsBandDMustBeNotEqualZero
            // message.
            var lBad = new UnitOfMeasure { _Factor_A = 1, _Factor_B = 0, _Factor_C = 1, _Factor_D = 0 };
            var lMessages = lBad.Validate(new ValidationContext(lBad)).Select(t => t.ErrorMessage).ToList();
            Assert.Contains(EFCore.Properties.Resources.OneOfFactorsBandDMustBeNotEqualZero, lMessages);
        }

        [Fact]
        public void GetDomainIdReadsTheGetter()
        {
            // Length carries the Distance domain id, while _Length has none and gives -1.
            Assert.Equal(TestDatabase.DistanceDomain, typeof(Gauge).GetProperty("Length").GetDomainId());
            Assert.Equal(-1, typeof(Gauge).GetProperty("_Length").GetDomainId());
        }
    }
}
