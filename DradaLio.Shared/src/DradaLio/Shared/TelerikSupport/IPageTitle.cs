/*
 * Supplies a read-only title string for a page or view.
 */
namespace DradaLio.Shared.TelerikSupport
{
    public interface IPageTitle
    {
        string PageTitle { get; }
    }
}
