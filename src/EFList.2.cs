/*
 * Declares the change-notification delegate and the interfaces a UI exposes to navigate to a
 * modification.
 */
namespace EFCore
{
    public delegate void DataChanged(CoreContext aContext, DataModification e);

    public interface IUIHandler {
        void Goto(DataModification aModification);        
    }

    public interface IUIHandlerSource {
        IUIHandler GetUIHandler();
    }
}
