using Autofac;
using Newtonsoft.Json.Serialization;

namespace SolviTra.Core.Infrastructure.Serialization
{
    /// <summary>
    /// Registers the contract resolver that JsonConvertHelper.Initialize takes from the container.
    /// </summary>
    public class JsonSerializationModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<ContainerContractResolver>()
                .As<IContractResolver>()
                .FindConstructorsWith(new AllConstructorFinder())
                .SingleInstance();
        }
    }
}
