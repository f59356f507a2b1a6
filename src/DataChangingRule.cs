/*
 * Base for rules that inspect a pending change and cancel it by setting Handeled; Message is the
 * constructor text, or null.
 */
using System.Linq.Expressions;

namespace EFCore
{
    public abstract class DataChangingRule
    {
        private string message;

        public abstract void Handle(CoreContext aContext, DataChangingEventArgs e);

        public DataChangingRule()
        { }
        public DataChangingRule(string aMessage)
        {
            message = aMessage;
        }

        public virtual string Message { get { return message; } }
    }
}
