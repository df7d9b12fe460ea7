/*
 * Provides the string identifier under which a view is serialized.
 */
namespace DradaLio.Shared.TelerikSupport
{
    public interface IViewSerializes
    {
        string SerializationIdentifier { get; }
    }
}
