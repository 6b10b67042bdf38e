/*
 * An EventLayer that is also constructed with the running game and an ISync.
 */
namespace UISync
{
    public class SyncEventLayer(UI.BaseGame game, GraphicsDevice device, EventManager eventManager, ISync sync) : UI.EventLayer(device, eventManager);
}
