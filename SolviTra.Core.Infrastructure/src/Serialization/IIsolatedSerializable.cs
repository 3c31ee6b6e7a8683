/*
 * Objects are serialized individually, each identified by a Guid and stored as a file under a
 * settable directory. A delivery service collects them from an object into a list and imports or
 * exports that list, reporting success.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace SolviTra.Core.Infrastructure.Serialization
{
    public interface IIsolatedDeliveryService
    {
        bool MakeList(object serializableObject, out IEnumerable<IIsolatedSerializable> isolatedSerializables);
        bool Import(IEnumerable<IIsolatedSerializable> isolatedSerializables);
        bool Export(IEnumerable<IIsolatedSerializable> isolatedSerializables);
    }


    /// <summary>
    /// Json.NET serializes this interface type through IsolatedJsonConverter.
    /// </summary>
    [JsonConverter(typeof(IsolatedJsonConverter))]
    public interface IIsolatedSerializable
    {
        string SerializationDirectory { get; set; }

        Guid Guid { get; }
        string FileName { get; }
        string FilePath { get; }
        bool IsLoaded { get; }

        void SerializeIsolated();
        void DeserializeIsolated();

        void RemoveFromFileSystem();
        void LoadFromFileSystem();
    }
}
