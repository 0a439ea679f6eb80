// Stand-in for the framework's dependency container: a small registry that builds instances with
// Microsoft.Extensions.DependencyInjection's ActivatorUtilities.
using System;
using System.Collections.Generic;
using System.Linq;
using Braroro.Elvovia.TC.Libs.MicroserviceChassis;
using Microsoft.Extensions.DependencyInjection;

namespace Braroro.Elvovia.Libs.DependencyInjection
{
    public interface IDependencyFactory : IServiceProvider
    {
        T Resolve<T>();

        void Register(Type serviceType, string name, Func<object> create, bool singleton);

        void RegisterTypeAsSingleton(Type serviceType, Type implementationType);

        void RegisterTypeAsSingleton<TI, T>() where T : TI;

        void RegisterTypeAsSingleton<TI, T>(string name) where T : TI;

        /// <summary>
        /// Each resolve builds a new instance; <paramref name="args"/> fill the constructor
        /// parameters of their types before the others are resolved.
        /// </summary>
        void RegisterType<TI, T>(params object[] args) where T : TI;

        /// <summary>
        /// Runs after OnInitialize, in the order added.
        /// </summary>
        void AddInitializeAction(Action action);
    }

    public abstract class DependencyFactoryBase<T> : IDependencyFactory where T : DependencyFactoryBase<T>, new()
    {
        private static readonly Lazy<T> instance = new Lazy<T>(() => new T());
        private readonly Dictionary<(Type type, string name), Func<object>> registrations = new();
        private readonly List<Action> initializeActions = new();

        public static T Instance => instance.Value;

        protected DependencyFactoryBase()
        {
            Register(typeof(IDependencyFactory), null, () => this, true);
            ServiceProgram.RegisterFrameworkServices(this);
            OnInitialize();
            for (int i = 0; i < initializeActions.Count; i++)
            {
                initializeActions[i]();
            }
        }

        protected abstract void OnInitialize();

        public TI Resolve<TI>() => (TI)(GetService(typeof(TI)) ?? throw new InvalidOperationException($"{typeof(TI)} is not registered"));

        public object GetService(Type serviceType)
        {
            if (serviceType.IsGenericType && serviceType.GetGenericTypeDefinition() == typeof(IEnumerable<>))
            {
                Type itemType = serviceType.GetGenericArguments()[0];
                object[] items = registrations.Where(r => r.Key.type == itemType).Select(r => r.Value()).ToArray();
                Array result = Array.CreateInstance(itemType, items.Length);
                Array.Copy(items, result, items.Length);
                return result;
            }

            // An unnamed registration wins; otherwise the last one registered under any name.
            return registrations.TryGetValue((serviceType, null), out var create)
                ? create()
                : registrations.LastOrDefault(r => r.Key.type == serviceType).Value?.Invoke();
        }

        public void Register(Type serviceType, string name, Func<object> create, bool singleton)
        {
            if (singleton)
            {
                var single = new Lazy<object>(create);
                create = () => single.Value;
            }
            registrations[(serviceType, name)] = create;
        }

        public void RegisterTypeAsSingleton(Type serviceType, Type implementationType) =>
            Register(serviceType, null, () => ActivatorUtilities.CreateInstance(this, implementationType), true);

        public void RegisterTypeAsSingleton<TI, TC>() where TC : TI => RegisterTypeAsSingleton(typeof(TI), typeof(TC));

        public void RegisterTypeAsSingleton<TI, TC>(string name) where TC : TI =>
            Register(typeof(TI), name, () => ActivatorUtilities.CreateInstance(this, typeof(TC)), true);

        public void RegisterType<TI, TC>(params object[] args) where TC : TI =>
            Register(typeof(TI), null, () => ActivatorUtilities.CreateInstance(this, typeof(TC), args), false);

        public void AddInitializeAction(Action action) => initializeActions.Add(action);
    }
}
