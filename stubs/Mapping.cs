// Stand-in for the framework's mapping abstractions, handing on to AutoMapper 14.
using System.Collections.Generic;
using Braroro.Elvovia.TC.Libs.Abstractions.Mapping;

namespace Braroro.Elvovia.TC.Libs.Abstractions.Mapping
{
    public interface IMapperConfig
    {
    }

    public interface IMapperResolver
    {
        T Map<T>(object source);
    }
}

namespace Braroro.Elvovia.TC.Libs.Mapping.AutoMapper
{
    public abstract class MapperConfigBase : global::AutoMapper.Profile, IMapperConfig
    {
        protected MapperConfigBase() => OnRegisterMappings();

        protected abstract void OnRegisterMappings();
    }

    /// <summary>
    /// Maps with one AutoMapper configuration made of every registered IMapperConfig.
    /// </summary>
    public class AutoMapperResolver : IMapperResolver
    {
        private readonly global::AutoMapper.IMapper mapper;

        public AutoMapperResolver(IEnumerable<IMapperConfig> configs)
        {
            mapper = new global::AutoMapper.MapperConfiguration(cfg =>
            {
                foreach (IMapperConfig config in configs)
                {
                    cfg.AddProfile((global::AutoMapper.Profile)config);
                }
            }).CreateMapper();
        }

        public T Map<T>(object source) => mapper.Map<T>(source);
    }
}
