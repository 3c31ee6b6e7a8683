/*
 * Writing fills in the directory, saves the side file, then emits the JSON. Reading reverses the
 * order: it builds the instance, sets the members found in the JSON, and only then loads the side
 * file. Instances come from the contract's DefaultCreator, so types that ContainerContractResolver
 * finds registered are taken from the container.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace SolviTra.Core.Infrastructure.Serialization
{
    /// <summary>
    /// Writes an IIsolatedSerializable as its type and [JsonProperty] members (Guid, directory)
    /// and stores its content in its own file; reading creates the object and loads that file.
    /// An empty SerializationDirectory takes the directory of the JSON file being saved; with
    /// neither, no file is written or read.
    /// </summary>
    public class IsolatedJsonConverter : JsonConverter
    {
        private const string TypeProperty = "$type";

        public override bool CanConvert(Type objectType) => typeof(IIsolatedSerializable).IsAssignableFrom(objectType);

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var isolated = (IIsolatedSerializable)value;
            // The directory is the Context string that JsonConvertHelper passes; DeepCopy passes
            // null, so copies write no file.
            if (string.IsNullOrEmpty(isolated.SerializationDirectory) && serializer.Context.Context is string directory)
                isolated.SerializationDirectory = directory;
            // The directory is set before the properties are written, so the saved JSON records
            // the directory that was used.
            if (!string.IsNullOrEmpty(isolated.SerializationDirectory))
                isolated.SerializeIsolated();

            var type = value.GetType();
            writer.WriteStartObject();
            writer.WritePropertyName(TypeProperty);
            // Full name plus the assembly's short name, with no version, which Type.GetType
            // resolves in ReadJson.
            writer.WriteValue($"{type.FullName}, {type.Assembly.GetName().Name}");
            foreach (var property in Properties(serializer, type).Where(p => p.Readable))
            {
                writer.WritePropertyName(property.PropertyName!);
                serializer.Serialize(writer, property.ValueProvider!.GetValue(value), property.PropertyType);
            }
            writer.WriteEndObject();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A JSON null yields null without creating an instance.
            if (reader.TokenType == JsonToken.Null)
                return null;

            var json = JObject.Load(reader);
            // Without $type the declared type is used; an unknown type name throws.
            var type = json[TypeProperty] is JToken typeName ? Type.GetType(typeName.ToString(), true)! : objectType;
            var contract = (JsonObjectContract)serializer.ContractResolver.ResolveContract(type);
            // With nonPublic true, a private parameterless constructor is also accepted.
            var target = contract.DefaultCreator?.Invoke() ?? Activator.CreateInstance(type, true)!;
            foreach (var property in Properties(serializer, type).Where(p => p.Writable))
            {
                // Members absent from the JSON keep the value the constructor gave them.
                if (json[property.PropertyName!] is JToken token)
                    property.ValueProvider!.SetValue(target, token.ToObject(property.PropertyType!, serializer));
            }

            var isolated = (IIsolatedSerializable)target;
            // This runs after the members are set, so it sees the directory read from the JSON.
            if (!string.IsNullOrEmpty(isolated.SerializationDirectory))
                isolated.DeserializeIsolated();
            return target;
        }

        private static IEnumerable<JsonProperty> Properties(JsonSerializer serializer, Type type) =>
            ((JsonObjectContract)serializer.ContractResolver.ResolveContract(type)).Properties.Where(p => !p.Ignored);
    }
}
