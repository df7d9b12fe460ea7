/*
 * Minimal read-only device identity: a serial number and a product ID.
 */
namespace DradaLio.Shared.Interfaces
{
	public interface IDevice
    {
        string SerialNumber { get; }
        string ProductID { get; }
    }
}
