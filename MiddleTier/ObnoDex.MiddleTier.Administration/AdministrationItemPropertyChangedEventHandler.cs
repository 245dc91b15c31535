/*
 * Declares the callback signature for property-change notifications on administration items.
 */
namespace ObnoDex.MiddleTier.Administration
{
    public delegate void AdministrationItemPropertyChangedEventHandler(AdministrationItem sender, AdministrationItemPropertyChangedEventHandlerArgs args);
}
