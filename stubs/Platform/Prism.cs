// Stand-in for Prism (not served here): only the members the module calls, written from its
// callers. The container hands every registration and resolution on to Unity.Container.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Prism.Ioc;
using Prism.Mvvm;
using Unity;

namespace Prism.Mvvm
{
    public abstract class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Stores a new value and raises PropertyChanged; returns false when the value is equal.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value))
            {
                return false;
            }

            storage = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// A null name tells bindings that every property changed.
        /// </summary>
        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

namespace Prism.Commands
{
    public class DelegateCommand : ICommand
    {
        private readonly Action executeMethod;
        private readonly Func<bool> canExecuteMethod;

        public DelegateCommand(Action executeMethod)
            : this(executeMethod, () => true)
        {
        }

        /// <summary>
        /// This stub has no null check. Prism's DelegateCommand throws ArgumentNullException for a
        /// null execute or canExecute delegate, while this one fails only when the command runs.
        /// </summary>
        public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod)
        {
            this.executeMethod = executeMethod;
            this.canExecuteMethod = canExecuteMethod;
        }

        public event EventHandler CanExecuteChanged;

        public void Execute() => executeMethod();

        public bool CanExecute() => canExecuteMethod();

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

        void ICommand.Execute(object parameter) => Execute();

        bool ICommand.CanExecute(object parameter) => CanExecute();
    }
}

namespace Prism.Events
{
    public interface IEventAggregator
    {
    }

    /// <summary>
    /// Empty here. Prism's EventAggregator hands out events through GetEvent&lt;TEventType&gt;,
    /// which this stub lacks.
    /// </summary>
    public class EventAggregator : IEventAggregator
    {
    }
}

namespace Prism.Ioc
{
    public interface IContainerProvider
    {
        object Resolve(Type type);

        object Resolve(Type type, string name);
    }

    public interface IContainerRegistry
    {
        /// <summary>
        /// A new instance of <paramref name="to"/> on each resolve; a name makes a named registration.
        /// </summary>
        IContainerRegistry Register(Type from, Type to, string name = null);

        IContainerRegistry RegisterSingleton(Type from, Type to);

        IContainerRegistry RegisterInstance(Type type, object instance);

        /// <summary>
        /// The factory runs on each resolve.
        /// </summary>
        IContainerRegistry RegisterFactory(Type type, Func<object> factory);
    }

    /// <summary>
    /// The container: Unity resolves unregistered classes and Func&lt;T&gt; by itself.
    /// </summary>
    public class UnityContainerExtension : IContainerProvider, IContainerRegistry
    {
        private readonly IUnityContainer container = new UnityContainer();

        /// <summary>
        /// A failed resolve surfaces Unity's own exception here, while Prism's Unity container
        /// extension wraps it in ContainerResolutionException.
        /// </summary>
        public object Resolve(Type type) => container.Resolve(type);

        public object Resolve(Type type, string name) => container.Resolve(type, name);

        public IContainerRegistry Register(Type from, Type to, string name = null)
        {
            container.RegisterType(from, to, name);
            return this;
        }

        public IContainerRegistry RegisterSingleton(Type from, Type to)
        {
            container.RegisterSingleton(from, to);
            return this;
        }

        public IContainerRegistry RegisterInstance(Type type, object instance)
        {
            container.RegisterInstance(type, instance);
            return this;
        }

        public IContainerRegistry RegisterFactory(Type type, Func<object> factory)
        {
            container.RegisterFactory(type, _ => factory());
            return this;
        }
    }

    public static class ContainerLocator
    {
        /// <summary>
        /// Settable here. In Prism this property is read-only and is filled through
        /// ContainerLocator.SetContainerExtension.
        /// </summary>
        public static IContainerProvider Container { get; set; }
    }

    public static class ContainerExtensions
    {
        public static T Resolve<T>(this IContainerProvider containerProvider) => (T)containerProvider.Resolve(typeof(T));

        public static IContainerRegistry Register<TFrom, TTo>(this IContainerRegistry containerRegistry)
            where TTo : TFrom => containerRegistry.Register(typeof(TFrom), typeof(TTo));

        public static IContainerRegistry RegisterSingleton<TFrom, TTo>(this IContainerRegistry containerRegistry)
            where TTo : TFrom => containerRegistry.RegisterSingleton(typeof(TFrom), typeof(TTo));

        public static IContainerRegistry RegisterInstance<T>(this IContainerRegistry containerRegistry, T instance) =>
            containerRegistry.RegisterInstance(typeof(T), instance);

        /// <summary>
        /// Registers the view under its class name, the name a navigation asks for.
        /// </summary>
        public static IContainerRegistry RegisterForNavigation<TView>(this IContainerRegistry containerRegistry) =>
            containerRegistry.Register(typeof(object), typeof(TView), typeof(TView).Name);
    }
}

namespace Prism.Modularity
{
    public interface IModule
    {
        void RegisterTypes(IContainerRegistry containerRegistry);

        void OnInitialized(IContainerProvider containerProvider);
    }
}

namespace Prism.Regions
{
    public interface IRegionManager
    {
        void RequestNavigate(string regionName, string source, Action<NavigationResult> navigationCallback,
            NavigationParameters navigationParameters);
    }

    /// <summary>
    /// Because this is a Dictionary, adding a key twice throws. Prism's NavigationParameters keeps
    /// its entries in a list and accepts a repeated key.
    /// </summary>
    public class NavigationParameters : Dictionary<string, object>
    {
    }

    public class NavigationContext
    {
        public NavigationContext(NavigationParameters parameters)
        {
            Parameters = parameters;
        }

        public NavigationParameters Parameters { get; }
    }

    public class NavigationResult
    {
        public NavigationResult(bool? result, Exception error = null)
        {
            Result = result;
            Error = error;
        }

        public bool? Result { get; }

        public Exception Error { get; }
    }
}
