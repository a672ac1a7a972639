/*
 * Declares the callback signature for handlers that receive configuration event arguments.
 */
using norleRen;

namespace norleRen
{
    public delegate void ConfigureEventHandler(ConfigureEventArgs e);
}
