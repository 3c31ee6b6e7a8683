using System.Runtime.Serialization;
using Autofac;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using SolviTra.Core.Infrastructure.Logging;

namespace SolviTra.Core.Infrastructure.Serialization
{
    /// <summary>
    /// Saves, loads and deep-copies object graphs as JSON. Only [JsonProperty] members are
    /// written; shared objects and cycles (e.g. Parent links) are kept as references, and
    /// abstract members carry their type. Dependencies are outside objects: a reference to one is
    /// written as a reference only and resolves to the object passed in when reading.
    /// </summary>
    public static class JsonConvertHelper
    {
        private static IContractResolver ContractResolver { get; set; } = new ContainerContractResolver(null);

        /// <summary>
        /// After this, objects of types registered in the container are created through it.
        /// </summary>
        public static void Initialize(IContainer container)
        {
            ContractResolver = container.Resolve<IContractResolver>();
        }

        public static void Save(string path, object obj) => Save(path, obj, Array.Empty<INamedEntity>());

        /// <summary>
        /// Throws when the object cannot be serialized or the file cannot be written.
        /// </summary>
        public static void Save(string path, object obj, params INamedEntity[] dependencies)
        {
            var serializer = CreateSerializer(dependencies, Path.GetDirectoryName(Path.GetFullPath(path)));
            using var writer = new StreamWriter(path);
            serializer.Serialize(writer, obj);
        }

        /// <summary>
        /// Returns default when the file is missing or cannot be read; the error is logged.
        /// </summary>
        public static T Load<T>(string path)
        {
            try
            {
                var serializer = CreateSerializer(Array.Empty<object>(), Path.GetDirectoryName(Path.GetFullPath(path)));
                using var reader = new JsonTextReader(new StreamReader(path));
                return serializer.Deserialize<T>(reader);
            }
            catch (Exception e)
            {
                LogHelper.Error($"{nameof(JsonConvertHelper)}.{nameof(Load)}: {path} 읽기 실패", e);
                return default;
            }
        }

        /// <summary>
        /// Overwrites the [JsonProperty] members of target with the file's values. Returns false,
        /// and logs, when the file is missing or cannot be read.
        /// </summary>
        public static bool LoadToExistingTarget<T>(string path, T target, params INamedEntity[] dependencies)
        {
            try
            {
                var serializer = CreateSerializer(dependencies, Path.GetDirectoryName(Path.GetFullPath(path)));
                using var reader = new JsonTextReader(new StreamReader(path));
                serializer.Populate(reader, target!);
                return true;
            }
            catch (Exception e)
            {
                LogHelper.Error($"{nameof(JsonConvertHelper)}.{nameof(LoadToExistingTarget)}: {path} 읽기 실패", e);
                return false;
            }
        }

        public static object DeepCopy(object obj, Type type) => DeepCopy(obj, type, null);

        /// <summary>
        /// parent, when given, is kept as an outside reference: the copy points at it rather than
        /// at a copy of it.
        /// </summary>
        public static object DeepCopy(object obj, Type type, object parent)
        {
            var serializer = CreateSerializer(Outside(parent), null);
            var json = new StringWriter();
            serializer.Serialize(json, obj, type);
            return CreateSerializer(Outside(parent), null).Deserialize(new StringReader(json.ToString()), type);
        }

        public static void DeepCopyToExistingTarget(object source, object target) => DeepCopyToExistingTarget(source, target, null);

        public static void DeepCopyToExistingTarget(object source, object target, object parent)
        {
            var json = new StringWriter();
            CreateSerializer(Outside(parent), null).Serialize(json, source);
            CreateSerializer(Outside(parent), null).Populate(new StringReader(json.ToString()), target);
        }

        private static object[] Outside(object parent) => parent is null ? Array.Empty<object>() : new[] { parent };

        private static JsonSerializer CreateSerializer(IEnumerable<object> dependencies, string directory) =>
            JsonSerializer.Create(new JsonSerializerSettings
            {
                ContractResolver = ContractResolver,
                TypeNameHandling = TypeNameHandling.Auto,
                PreserveReferencesHandling = PreserveReferencesHandling.Objects,
                ReferenceResolverProvider = () => new DependencyReferenceResolver(dependencies),
                ObjectCreationHandling = ObjectCreationHandling.Replace,
                ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
                Formatting = Formatting.Indented,
                Context = new StreamingContext(StreamingContextStates.All, directory),
            });

        /// <summary>
        /// Reference ids for one serialize or deserialize run, with the dependencies known in
        /// advance under fixed ids.
        /// </summary>
        private class DependencyReferenceResolver : IReferenceResolver
        {
            private readonly Dictionary<string, object> _objects = new();
            private readonly Dictionary<object, string> _ids = new(ReferenceEqualityComparer.Instance);

            public DependencyReferenceResolver(IEnumerable<object> dependencies)
            {
                foreach (var dependency in dependencies)
                    AddReference(null, $"dependency{_ids.Count}", dependency);
            }

            public void AddReference(object context, string reference, object value)
            {
                _objects[reference] = value;
                _ids[value] = reference;
            }

            public string GetReference(object context, object value)
            {
                if (!_ids.TryGetValue(value, out var reference))
                    AddReference(context, reference = (_objects.Count + 1).ToString(), value);
                return reference;
            }

            public bool IsReferenced(object context, object value) => _ids.ContainsKey(value);

            public object ResolveReference(object context, string reference) =>
                _objects.TryGetValue(reference, out var value) ? value : null;
        }
    }
}
