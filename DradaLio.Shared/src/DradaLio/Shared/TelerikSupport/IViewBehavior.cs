/*
 * Read-only flags stating whether a view may close, float, dock or be pinned, and whether users
 * may close it.
 */
namespace DradaLio.Shared.TelerikSupport
{
    public interface IViewBehavior
    {
        bool CanClose { get; }

        bool CanUserClose { get; }

        bool CanFloat { get; }

        bool CanUserPin { get; }

        bool CanDock { get; }
    }
}
