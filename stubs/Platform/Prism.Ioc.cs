// Stand-in for Prism's Prism.Ioc (Prism.Core and Prism.Forms are not served here): the container
// interfaces that the library and an app call, and one container that hands registration and
// constructor injection on to the served Unity package.
using System;
using Unity;

namespace Prism.Ioc
{
    /// <summary>
    /// Resolves registered services.
    /// </summary>
    public interface IContainerProvider
    {
        /// <summary>
        /// Returns the service registered for the type, building it and its constructor
        /// arguments when needed.
        /// </summary>
        object Resolve(Type type);
    }

    /// <summary>
    /// Registers services.
    /// </summary>
    public interface IContainerRegistry
    {
        /// <summary>
        /// Registers TTo as the one shared instance served for TFrom, built on first resolve.
        /// </summary>
        void RegisterSingleton<TFrom, TTo>() where TTo : TFrom;

        /// <summary>
        /// Registers an instance the app made itself, such as its settings.
        /// </summary>
        void RegisterInstance<T>(T instance);
    }

    /// <summary>
    /// Typed resolve over IContainerProvider.
    /// </summary>
    public static class IContainerProviderExtensions
    {
        public static T Resolve<T>(this IContainerProvider containerProvider)
        {
            return (T)containerProvider.Resolve(typeof(T));
        }
    }

    /// <summary>
    /// The one container an app creates and hands to PersistenceRegistration.RegisterTypes as
    /// both registry and provider.
    /// </summary>
    public class AppContainer : IContainerProvider, IContainerRegistry
    {
        private readonly IUnityContainer _container = new UnityContainer();

        public object Resolve(Type type)
        {
            return _container.Resolve(type);
        }

        public void RegisterSingleton<TFrom, TTo>() where TTo : TFrom
        {
            _container.RegisterSingleton<TFrom, TTo>();
        }

        public void RegisterInstance<T>(T instance)
        {
            _container.RegisterInstance(instance);
        }
    }
}
