/*
 * Covers what Save reports and how it treats the undo history. A successful save empties the
 * history, while a validation failure keeps it and names the invalid entity and property. An error
 * that no handler turns into a SavingError is rethrown, and a database error without its own
 * handler gives a message holding its number. A handler added through SaveChanges.AddHandler
 * answers before the others, and because it stays registered for every later save, it is switched
 * off afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EFCore;
using EFCore.Properties;
using Xunit;

namespace EFCore.Tests
{
    public class SaveTests
    {
        /// <summary>
        /// While inactive it returns null and adds nothing, so other handlers deal with the error.
        /// While active it adds one error named first and returns false.
        /// </summary>
        private class FirstHandler : UpdateErrorHandler
        {
            public bool Active;

            public override bool? Handle(Exception e, Action<Action> AddHandler, IList<SavingError> errors)
            {
                if (!Active)
                    return null;
                errors.Add(new SavingError { Message = "first" });
                return false;
            }
        }

        [Fact]
        public void SuccessfulSaveClearsTheUndoHistory()
        {
            using (var lContext = new CoreContext(TestDatabase.NewLengthDatabase()))
            {
                // Renaming metre records one history entry, so AllowUndo turns true before the
                // save.
                lContext.Measures.Single().Units.First().Name = "meter";
                Assert.True(lContext.Modifications.AllowUndo);
                Assert.Equal(Resources.SaveSuccesfull, lContext.Save(true).ToString());
                Assert.False(lContext.Modifications.AllowUndo);
            }
        }

        [Fact]
        public void InvalidRecordGivesAValidationErrorNamingTheProperty()
        {
            using (var lContext = new CoreContext(TestDatabase.NewLengthDatabase()))
            {
                // The new unit gets a name but no symbol, so validation fails on Symbol. Nothing
                // was saved, so the history keeps the add and the rename.
                var lUnit = lContext.Measures.Single().Units.Add();
                lUnit.Name = "mile";
                var lResult = Assert.IsType<FailedToSave>(lContext.Save(true));
                var lError = Assert.IsType<ValidationError>(Assert.Single(lResult.Errors));
                Assert.Same(lUnit, lError.Entity);
                Assert.Equal(Resources.Symbol, lError.Property);
                Assert.True(lContext.Modifications.AllowUndo);
            }
        }

        [Fact]
        public void ErrorNoHandlerKnowsIsRethrown()
        {
            using (var lContext = new CallerContext(TestDatabase.NewConnectionString()))
            {
                // A Sensor added with no values makes Save throw a NullReferenceException, which
                // reaches the caller rather than becoming a SavingError.
                lContext._Sensors.Add(new Sensor());
                Assert.Throws<NullReferenceException>(() => lContext.Save(true));
            }
        }

        [Fact]
        public void DatabaseErrorWithoutItsOwnHandlerGivesItsNumber()
        {
            using (var lContext = new CoreContext(TestDatabase.NewLengthDatabase()))
            {
                // A Measure with no name is saved with the second argument false. The failure
                // message must start with the unhandled-error text formatted with 515.
                lContext.Measures.Add();
                var lResult = Assert.IsType<FailedToSave>(lContext.Save(true, false));
                Assert.StartsWith(string.Format(Resources.UnhandledErrorWhileSaving_F1, 515), Assert.Single(lResult.Errors).Message);
            }
        }

        [Fact]
        public void AddedHandlerRunsFirst()
        {
            var lHandler = new FirstHandler { Active = true };
            // The handler stays registered for all later saves, so the finally block deactivates
            // it to keep it out of other tests. Without it, the duplicate metre would give the
            // AlreadyExist message.
            SaveChanges.AddHandler(lHandler);
            try
            {
                using (var lContext = new CoreContext(TestDatabase.NewLengthDatabase()))
                {
                    TestDatabase.AddUnit(lContext.Measures.Single(), "metre", "m", 1);
                    var lResult = Assert.IsType<FailedToSave>(lContext.Save(true));
                    Assert.Equal("first", Assert.Single(lResult.Errors).Message);
                }
            }
            finally
            {
                lHandler.Active = false;
            }
        }
    }
}
