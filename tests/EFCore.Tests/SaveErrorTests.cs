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
                lUnits.Delete(lUnits.First(t => t._Base));
                var lResult = Assert.IsType<FailedToSave>(lContext.Save(true));
                Assert.Equal(string.Format(Resources.ObjectIsUsed_F1, Resources.UnitOfMeasure), Assert.Single(lResult.Errors).Message);
            }
        }
    }
}
