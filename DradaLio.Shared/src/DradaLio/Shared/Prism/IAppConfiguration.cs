/*
 * Typed settings store in which values are read and saved by string key.
 */
namespace DradaLio.Shared.Prism
{
    public interface IAppConfiguration
    {
        T GetSetting<T>(string key);
        void SaveSetting<T>(string key, T value);
    }
}
