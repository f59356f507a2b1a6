/*
 * Checks the extension helpers used on records and lists. These cover unique names with a counter,
 * the item closest to a value, the previous item, values and display names read along a property
 * path, undoing context changes, unique index names and the text built from an exception chain.
 * Display names are compared against the resource strings they come from.
 */
using System;
using System.Linq;
using EFCore;
using EFCore.Properties;
using Xunit;

namespace EFCore.Tests
{
    public class HelperTests
    {
        [Fact]
        public void UniqueNamesTakeTheLowestFreeCounter()
        {
            // Counter 1 is taken and 2 is free, so the lowest free name is "Unit 2"; for a list
            // holding one unnamed Step the bare base name "Step" is returned without a counter.
            var lUnits = new[] { new UnitOfMeasure { Name = "Unit 1" }, new UnitOfMeasure { Name = "unit 3" } };
            Assert.Equal("Unit 2", lUnits.GetUniqueName("Unit"));
            Assert.Equal("Step", new[] { new Step() }.GetUniqueName("Step"));
            var lNew = new UnitOfMeasure { Name = "Unit" };
            // SetUniqueName renames the record in place and returns true, and it returns false for
            // a Step.
            Assert.True(lUnits.SetUniqueName(lNew));
            Assert.Equal("Unit 2", lNew.Name);
            Assert.False(lUnits.SetUniqueName(new Step()));
        }

        [Fact]
        public void ClosestAndPreviousItems()
        {
            var lUnits = new[] { 10.0, 14.0, 20.0 }.Select(t => new UnitOfMeasure { _Factor_B = t }).ToList();
            // Both 10 and 14 lie 2 away from 12, and the earlier item wins; for 18 the distances
            // are 8, 4 and 2, so the last item is chosen.
            Assert.Same(lUnits[0], lUnits.ClosestTo(t => t._Factor_B, 12));
            Assert.Same(lUnits[2], lUnits.ClosestTo(t => t._Factor_B, 18));
            Assert.Null(new UnitOfMeasure[0].ClosestTo(t => t._Factor_B, 1));
            // Previous gives null for the first item and the last item for an object that is not
            // in the list.
            Assert.Same(lUnits[1], lUnits.Previous(lUnits[2]));
            Assert.Null(lUnits.Previous(lUnits[0]));
            Assert.Same(lUnits[2], lUnits.Previous(new UnitOfMeasure()));
        }

        [Fact]
        public void ValuesAndDisplayNamesFollowAPath()
        {
            var lMeasure = new Measure { _Name = "Length" };
            lMeasure.Units.Add()._Name = "metre";
            lMeasure.Units[0].Measure = lMeasure;
            // Paths may hold list indexes and nested properties; an index past the end or an
            // unknown property name gives null instead of throwing.
            Assert.Equal("metre", lMeasure.GetValue("Units[0]._Name"));
            Assert.Equal("Length", lMeasure.GetValue("Units[0].Measure._Name"));
            Assert.Null(lMeasure.GetValue("Units[1]._Name"));
            Assert.Null(lMeasure.GetValue("Nothing.Name"));
            Assert.Equal("Size. Width", typeof(Sample).GetProperty("Width").GetDisplayName());
            // Each segment of the path is replaced by its display name from the resources, and a
            // segment without one, such as Length on a string, is kept as written.
            Assert.Equal(Resources.UnitOfMeasure + "." + Resources.Symbol + ".Length", typeof(DomainInUS).GetDisplayName("UOM.Symbol.Length"));
        }

        [Fact]
        public void UndoChangesDropsAddedRecordsAndReloadsModifiedOnes()
        {
            using (var lContext = new CoreContext(TestDatabase.NewLengthDatabase()))
            {
                var lLength = lContext.Measures.Single();
                lLength._Name = "Distance";
                var lMass = lContext._Measures.Add(new Measure { _Name = "Mass" });
                // UndoChanges puts the loaded value back on the modified record and detaches the
                // record that was only added.
                lContext.UndoChanges();
                Assert.Equal("Length", lLength._Name);
                Assert.Equal(System.Data.Entity.EntityState.Detached, lContext.Entry(lMass).State);
            }
        }

        [Fact]
        public void UniqueIndexesNameTheNavigationInsteadOfItsId()
        {
            using (var lContext = new CoreContext(TestDatabase.NewConnectionString()))
            {
                // The unique index on units is reported with the navigation name Measure rather
                // than the name of its key column.
                Assert.Equal(new[] { "_Name", "Measure" }, lContext.GetUniqueIndexes(typeof(UnitOfMeasure)).Select(t => t.Name));
            }
        }

        [Fact]
        public void ExceptionDescriptionCoversInnerExceptions()
        {
            // The description starts with the outer exception type, and each inner exception
            // follows as its type, a line break and its message.
            var lDescription = CustomEFObject.GetDescription(new InvalidOperationException("outer", new ArgumentException("inner")));
            Assert.StartsWith(CustomEFObject.KeyExceptionType + " System.InvalidOperationException", lDescription);
            Assert.Contains(CustomEFObject.KeyExceptionType + " System.ArgumentException" + Environment.NewLine + "inner", lDescription);
        }

        [Fact]
        public void DisplayNamesComeFromTheResources()
        {
            Assert.Equal(Resources.UnitSystem, typeof(UnitSystem).GetDisplayName());
            Assert.Equal(Resources.FactorA, typeof(UnitOfMeasure).GetProperty("Factor_A").GetDisplayName());
            Assert.Equal(Resources.DeletingAnObject, ((System.ComponentModel.DescriptionAttribute)typeof(DataChangingType).GetField("Deleting").GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false).Single()).Description);
            using (var lContext = new CoreContext(TestDatabase.NewLengthDatabase()))
            {
                lContext.Measures.Single().Units.First().Factor_A = 1;
                // One change of Factor_A records a single modification whose text is
                // PropertyChanged_F1 filled in with the property's display name.
                Assert.Equal(string.Format(Resources.PropertyChanged_F1, Resources.FactorA), lContext.Modifications.Modifications.Single().Value);
            }
        }
    }
}
