/*
 * A service that also registers other service types, given by a generic parameter constrained to
 * IService.
 */
namespace DradaLio.Shared.Interfaces
{
	public interface IServiceManager:IService
	{
		void RegisterService<T>() where T : IService;
	}
}
