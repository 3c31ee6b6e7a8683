using Autofac;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace SolviTra.Core.Infrastructure.Serialization
{
    /// <summary>
    /// Serializes only members marked [JsonProperty]. A type registered in the container is
    /// created through it, so a single instance is filled in place rather than duplicated.
    /// </summary>
    public class ContainerContractResolver : DefaultContractResolver
    {
        private readonly ILifetimeScope _scope;

        internal ContainerContractResolver(ILifetimeScope scope)
        {
            _scope = scope;
        }

        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization) =>
            base.CreateProperties(type, MemberSerialization.OptIn);

        protected override JsonObjectContract CreateObjectContract(Type objectType)
        {
            var contract = base.CreateObjectContract(objectType);
            if (_scope != null && _scope.IsRegistered(objectType))
                contract.DefaultCreator = () => _scope.Resolve(objectType);
            return contract;
        }
    }
}
