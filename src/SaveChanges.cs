/*
 * Saves a CoreContext inside a database transaction and turns known failures into readable errors.
 * Save sets ValidateOnSaveEnabled for the call and restores it afterwards, and optionally detects
 * changes. It then loops: open a transaction, run the queued actions, call SaveChanges, then
 * commit and clear the undo history on success or roll back on failure. Handlers see a failure in
 * list order and return null to pass, false after adding errors to end with FailedToSave, or true
 * to retry with any actions they queued. If the last handler also passes, the exception is
 * rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Entity.Infrastructure;
using System.Data;
using System.Data.Entity.Core.Objects;
using System.Data.Entity;
using EFCore.Properties;
using System.Data.Entity.Validation;
using System.ComponentModel.DataAnnotations;
using System.Collections;

namespace EFCore
{
    public static class SaveChanges
    {
        /// <summary>
        /// The order in which handlers are asked. AddHandler puts new handlers first, so they see
        /// an exception before the built-in ones, and the last entry decides when an unhandled
        /// exception is rethrown.
        /// </summary>
        static List<UpdateErrorHandler> updateErrorHandlers = new List<UpdateErrorHandler>
        {
                new ConcurrencyError(),
                new UniqueKeyError(),
                new DeleteUsedObject(),
                new SQLError(),
                new ValidationErrorHandler()
        };

        public static SaveResult Save(this CoreContext aContext, bool aDetectChanges, bool aValidate = true)
        {
            var lErrorHandlers = new List<Action>();
            var lErrors = new List<SavingError>();


            // Saved here and restored in the outer finally, so aValidate affects only this call.
            var lValidation = aContext.Configuration.ValidateOnSaveEnabled;
            aContext.Configuration.ValidateOnSaveEnabled = aValidate;


            try
            {
                if (aDetectChanges)
                {
                    aContext.ChangeTracker.DetectChanges();
                }
                var lResult = false;
                while (true)
                {
                    using (var lTransaction = aContext.Database.BeginTransaction())
                    {
                        try
                        {
                            // Every action queued so far runs again on each attempt, inside the
                            // new transaction.
                            lErrorHandlers.ForEach(t => { t(); });
                            aContext.SaveChanges();
                            lResult = true;
                            break;
                        }
                        catch (Exception e)
                        {
                            foreach (var lHandler in updateErrorHandlers)
                            {
                                // The callback lets a handler queue an action for the next
                                // attempt; lErrors collects messages from all handlers.
                                var lHandlerResult = lHandler.Handle(e, (Action h) => lErrorHandlers.Add(h), lErrors);
                                if (lHandlerResult == null)
                                {
                                    if (lHandler == updateErrorHandlers.LastOrDefault())
                                    {
                                        throw e;
                                    }
                                }
                                else
                                {
                                    if (lHandlerResult == true)
                                    {
                                        // true leaves the handler loop; finally rolls back and the
                                        // while loop tries again.
                                        break;
                                    }
                                    // false makes the errors final; finally rolls back before
                                    // FailedToSave is returned.
                                    return new FailedToSave(lErrors);
                                }
                            }
                        }
                        finally
                        {
                            if (lResult)
                            {
                                lTransaction.Commit();
                                // The undo history is emptied only after a commit.
                                aContext.Modifications.Clear();
                            }
                            else
                            {
                                lTransaction.Rollback();
                            }
                        }
                    }
                }

                if (lResult)
                {
                    return new SuccessfullSave();
                }

                return new FailedToSave(lErrors);
            }
            finally
            {
                aContext.Configuration.ValidateOnSaveEnabled = lValidation;
            }
        }

        /// <summary>
        /// Inserts at index 0, so the most recently added handler is asked first.
        /// </summary>
        public static void AddHandler(UpdateErrorHandler handler)
        {
            updateErrorHandlers.Insert(0, handler);
        }
    }

    /// <summary>
    /// Base result of Save; callers are free to use Tag.
    /// </summary>
    public class SaveResult
    {
        public object Tag { get; set; }
    }

    public class FailedToSave : SaveResult
    {
        public FailedToSave(IList<SavingError> errors)
        {
            Errors = errors;
        }
        /// <summary>
        /// Wraps a single message as the only error.
        /// </summary>
        public FailedToSave(string error)
        {
            Errors = new List<SavingError>();
            Errors.Add(new SavingError { Message = error});
        }
        public IList<SavingError> Errors { get; private set; }

        public override string ToString()
        {
            return Resources.SaveFailed;
        }
    }

    public class SuccessfullSave : SaveResult
    {
        public override string ToString()
        {
            return Resources.SaveSuccesfull;
        }
    }

    public abstract class UpdateErrorHandler
    {
        public abstract bool? Handle(Exception e, Action<Action> AddHandler, IList<SavingError> errors);

        /// <summary>
        /// True only when e wraps an UpdateException that itself wraps a SqlException with exactly
        /// this number.
        /// </summary>
        protected static bool IsSQLException(Exception e, int Number)
        {
            return e.InnerException is System.Data.Entity.Core.UpdateException && e.InnerException.InnerException is System.Data.SqlClient.SqlException && (e.InnerException.InnerException as System.Data.SqlClient.SqlException).Number == Number;
        }

        /// <summary>
        /// Entity of the first state entry of the inner UpdateException, or null when that entity
        /// is not a CustomEFObject.
        /// </summary>
        protected static CustomEFObject Entity(Exception e)
        {
            return ((e.InnerException as System.Data.Entity.Core.UpdateException).StateEntries.FirstOrDefault().Entity as CustomEFObject);
        }
    }

    /// <summary>
    /// A concurrency failure ends the save with one fixed message.
    /// </summary>
    public class ConcurrencyError : UpdateErrorHandler
    {
        public override bool? Handle(Exception e, Action<Action> AddHandler, IList<SavingError> errors)
        {
            if (e is DbUpdateConcurrencyException)
            {
                errors.Add(new SavingError { Message = Resources.DataWasChangedOrDeleted });
                return false;
            }
            return null;
        }
    }

    /// <summary>
    /// Turns any wrapped SqlException into a message with its number and the exception description.
    /// It sits after the specific SQL handlers in the list, so it catches what they pass.
    /// </summary>
    public class SQLError : UpdateErrorHandler
    {
        public override bool? Handle(Exception e, Action<Action> AddHandler, IList<SavingError> errors)
        {
            if (e.InnerException is System.Data.Entity.Core.UpdateException && e.InnerException.InnerException is System.Data.SqlClient.SqlException)
            {
                errors.Add(new SavingError { Message = string.Format(Resources.UnhandledErrorWhileSaving_F1, (e.InnerException.InnerException as System.Data.SqlClient.SqlException).Number) + Environment.NewLine + CustomEFObject.GetDescription(e) });
                return false;
            }
            return null;
        }
    }

    public class UniqueKeyError : UpdateErrorHandler
    {
        public override bool? Handle(Exception e, Action<Action> AddHandler, IList<SavingError> errors)
        {
            if (IsSQLException(e, 2601))
            {
                CustomEFObject lObject = Entity(e);
                if (lObject != null)
                {
                    var lConstraints = lObject.Context.GetUniqueIndexes(lObject.GetType());
                    // One "name: value" pair per unique-index property, joined with "; ". Example:
                    // Code 7 and Title Box give "Code: 7; Title: Box".
                    var lErrorText = string.Join("; ", lConstraints.Select(t => string.Format("{0}: {1}", t.Name, t.GetValue(lObject, null))));
                    errors.Add(new SavingError { Message = string.Format(Resources.AlreadyExist_F2, lObject.GetType().GetDisplayName(), lErrorText) });
                }
                else
                {
                    errors.Add(new SavingError { Message = Resources.SaveTwoObjectsWithSameName});
                }
                return false;
            }
            return null;
        }
    }

    public class DeleteUsedObject : UpdateErrorHandler
    {
        public override bool? Handle(Exception e, Action<Action> AddHandler, IList<SavingError> errors)
        {
            if (IsSQLException(e, 547))
            {
                var lObject = Entity(e);
                // The SQL message decides the wording: text containing DELETE picks the
                // object-is-used message, anything else the refers-to-removed one. The type name
                // falls back to Unknown.
                var lMessage = e.InnerException.InnerException.Message.Contains("DELETE") ? Resources.ObjectIsUsed_F1 : Resources.ObjectReferToRemoved_F1;
                errors.Add(new SavingError { Message = string.Format(lMessage, lObject != null ? lObject.GetType().GetDisplayName() : Resources.Unknown) });
                return false;
            }
            return null;
        }
    }

    public class ValidationErrorHandler : UpdateErrorHandler
    {
        public override bool? Handle(Exception e, Action<Action> AddHandler, IList<SavingError> errors)
        {
            if (e is DbEntityValidationException)
            {
                // Adds one ValidationError per failed rule, and turns the property name into its
                // display name when there is one.
                foreach (var lEntityValidation in (e as DbEntityValidationException).EntityValidationErrors)
                {
                    foreach (var lValidationError in lEntityValidation.ValidationErrors)
                    {
                        var lPropertyName = lValidationError.PropertyName;
                        if (!string.IsNullOrEmpty(lPropertyName))
                        {
                            lPropertyName = lEntityValidation.Entry.Entity.GetType().GetDisplayName(lPropertyName);
                        }
                        errors.Add(new ValidationError
                        {
                            Entity = lEntityValidation.Entry.Entity,
                            Property = lPropertyName,
                            Message = lValidationError.ErrorMessage
                        });
                    }
                }
                return false;
            }

            return null;
        }
    }

    public class SavingError
    {
        public string Message { get; set; }

        public override string ToString()
        {
            return Message;
        }
    }

    /// <summary>
    /// Error tied to an entity and, when known, to a property display name.
    /// </summary>
    public class ValidationError : SavingError
    {
        public object Entity { get; set; }

        public string EntityName
        {
            get
            {
                // Avoids repeating the type name when ToString already contains it. Example: for
                // type Order, text "Order 15" stays "Order 15" and text "15" becomes "Order - 15".
                var lTypeName = Entity.GetType().GetDisplayName();
                var lResult = Entity.ToString();
                if (lResult.Contains(lTypeName))
                {
                    return lResult;
                }

                return string.Format("{0} - {1}", Entity.GetType().GetDisplayName(), Entity.ToString()
                    ); 
            }
        }

        public string Property { get; set; }

        /// <summary>
        /// Prefixes the message with the property's display name only when both Property and Entity
        /// are set; otherwise returns the plain message.
        /// </summary>
        public override string ToString()
        {
            if (string.IsNullOrEmpty(Property))
            {
                return base.ToString();
            }
            if (Entity != null)
            {
                return string.Format("{0}: {1}", Entity.GetType().GetDisplayName(Property), Message);
            }

            return base.ToString();
        }
    }
}
