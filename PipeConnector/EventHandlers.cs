/*
 * Declares delegate types for new-data, connected and numeric events, each with its own argument
 * type.
 */
namespace PipeConnector
{
    #region EventHandlers

    public delegate void NewDataEventHandler(object sender, NewDataEventArgs e);
    public delegate void ConnectedEventHandler(object sender, ConnectedEventArgs e);
    public delegate void NumericEventHandler(object sender, NumericEventArgs e);

    #endregion //EventHandlers
}
