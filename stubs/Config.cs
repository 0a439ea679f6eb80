// Stand-in for the framework's configuration binding, on Microsoft.Extensions.Configuration.
using System;
using System.Reflection;
using Braroro.Elvovia.Libs.DependencyInjection;
using Microsoft.Extensions.Configuration;

namespace Braroro.Elvovia.TC.Libs.Abstractions.Config
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ConfigSectionAttribute : Attribute
    {
        public ConfigSectionAttribute(string name) => Name = name;

        public string Name { get; }
    }

    public static class ConfigExtensions
    {
        /// <summary>
        /// Registers the one <typeparamref name="TI"/>: section [ConfigSection] of appsettings.json,
        /// overridden by environment variables (Section__Key), bound to a new <typeparamref name="T"/>.
        /// </summary>
        public static void RegisterConfig<TI, T>(this IDependencyFactory factory) where T : TI, new()
        {
            string section = typeof(T).GetCustomAttribute<ConfigSectionAttribute>().Name;
            factory.Register(typeof(TI), null, () => factory.Resolve<IConfiguration>().GetSection(section).Get<T>() ?? new T(), true);
        }
    }
}
