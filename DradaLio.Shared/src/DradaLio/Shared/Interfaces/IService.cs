/*
 * Asynchronous start-up and shut-down contract; both return tasks for callers to await.
 */
using System.Threading.Tasks;

namespace DradaLio.Shared.Interfaces
{
	public interface IService
	{
		Task StartUp();
		Task ShutDown();
	}
}
