/*
 * Adds a floating view's screen location and size to the view behavior flags.
 */
namespace DradaLio.Shared.TelerikSupport
{
    using System.Windows;


    public interface IFloatingViewBehavior : IViewBehavior
    {
        Point Location { get; }

        Size Size { get; }
    }
}
