// Stand-in for Prism 8 (Prism.Core/Prism.Wpf/Prism.Unity), not served here: the container
// abstraction and its Unity implementation. Only the members the program calls; the work is
// handed to the Unity container (the Unity package), which also builds unregistered concrete
// types by constructor injection.
using System;
using Unity;

namespace Prism.Ioc
{
    public interface IContainerRegistry
    {
        IContainerRegistry Register<TFrom, TTo>() where TTo : TFrom;
        IContainerRegistry Register<T>();
        IContainerRegistry RegisterSingleton<TFrom, TTo>() where TTo : TFrom;
        IContainerRegistry RegisterSingleton<T>();
    }

    public interface IContainerProvider
    {
        T Resolve<T>();
        object Resolve(Type type);
        object Resolve(Type type, string name);
    }

    public interface IContainerExtension : IContainerRegistry, IContainerProvider
    {
    }
}

namespace Prism.Unity
{
    using Prism.Ioc;

    public class UnityContainerExtension : IContainerExtension
    {
        public UnityContainerExtension(IUnityContainer unityContainer)
        {
            Instance = unityContainer;
        }

        public IUnityContainer Instance { get; }

        public IContainerRegistry Register<TFrom, TTo>() where TTo : TFrom
        {
            Instance.RegisterType<TFrom, TTo>();
            return this;
        }

        public IContainerRegistry Register<T>()
        {
            Instance.RegisterType<T>();
            return this;
        }

        public IContainerRegistry RegisterSingleton<TFrom, TTo>() where TTo : TFrom
        {
            Instance.RegisterSingleton<TFrom, TTo>();
            return this;
        }

        public IContainerRegistry RegisterSingleton<T>()
        {
            Instance.RegisterSingleton<T>();
            return this;
        }

        public T Resolve<T>() => Instance.Resolve<T>();

        public object Resolve(Type type) => Instance.Resolve(type);

        public object Resolve(Type type, string name) => Instance.Resolve(type, name);
    }
}
