// Plain stand-in of Prism.Ioc (Prism is not served): the registry/provider contracts, handing on to Unity.Container.
using Unity;
using Unity.Injection;
using Unity.Lifetime;

namespace Prism.Ioc
{
    public interface IContainerProvider
    {
        T Resolve<T>();
        object Resolve(Type type);
    }

    public interface IContainerRegistry
    {
        IContainerRegistry Register<TFrom, TTo>() where TTo : TFrom;
        IContainerRegistry Register<T>();
        IContainerRegistry Register<T>(Func<IContainerProvider, T> factory);
        IContainerRegistry RegisterSingleton<TFrom, TTo>() where TTo : TFrom;
        IContainerRegistry RegisterSingleton<T>();
        IContainerRegistry RegisterInstance<T>(T instance);
    }

    public static class ContainerLocator
    {
        public static IContainerProvider Container { get; set; } = null!;
    }

    public class UnityContainerExtension : IContainerRegistry, IContainerProvider
    {
        private IUnityContainer Instance { get; } = new UnityContainer();

        /// <summary>
        /// Only IContainerProvider is mapped to this object here, whereas Prism's extension also
        /// registers itself as IContainerExtension.
        /// </summary>
        public UnityContainerExtension() => Instance.RegisterInstance<IContainerProvider>(this);

        public IContainerRegistry Register<TFrom, TTo>() where TTo : TFrom { Instance.RegisterType<TFrom, TTo>(); return this; }
        public IContainerRegistry Register<T>() { Instance.RegisterType<T>(); return this; }
        public IContainerRegistry Register<T>(Func<IContainerProvider, T> factory)
        { Instance.RegisterFactory<T>(_ => factory(this)!); return this; }
        public IContainerRegistry RegisterSingleton<TFrom, TTo>() where TTo : TFrom
        { Instance.RegisterType<TFrom, TTo>(new ContainerControlledLifetimeManager()); return this; }
        public IContainerRegistry RegisterSingleton<T>()
        { Instance.RegisterType<T>(new ContainerControlledLifetimeManager()); return this; }
        public IContainerRegistry RegisterInstance<T>(T instance) { Instance.RegisterInstance(instance); return this; }

        public T Resolve<T>() => Instance.Resolve<T>();
        public object Resolve(Type type) => Instance.Resolve(type);
    }
}
