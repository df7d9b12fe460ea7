/*
 * Gives a pane's docking position as a Telerik DockState value.
 */
using Telerik.Windows.Controls.Docking;

namespace DradaLio.Shared.TelerikSupport
{
    public interface IPaneModel
    {
        DockState Position { get; }
    }
}
