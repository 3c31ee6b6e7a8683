/*
 * Abstract base for JSON-serialized inspection objects, holding an ID counter and an object ID
 * beside the entity ID.
 */
using Newtonsoft.Json;
using SolviTra.Core.Infrastructure;

namespace DeepManager.Structure
{
    public abstract class InspObject : INamedEntity
    {
        [JsonProperty]
        public ulong NextID { get; private set; } = 0;

        public InspObject() { }

        public long EntityID { get; }

        [JsonProperty]
        public ulong InspObjectId { get; set; }
    }
}
