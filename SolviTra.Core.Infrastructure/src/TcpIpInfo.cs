/*
 * Holds a named network endpoint (name, IP address, port) that Json.NET serializes through its
 * marked properties; equality and hashing both use all three fields, so equal endpoints match as
 * keys.
 */
using Newtonsoft.Json;

namespace SolviTra.Core.Infrastructure
{
    public class TcpIpInfo
    {
        [JsonProperty] public string Name { get; set; } = string.Empty;
        [JsonProperty] public string IpAddress { get; set; } = string.Empty;
        [JsonProperty] public int Port { get; set; } = 0;

        public override string ToString()
        {
            return $"{Name} ({IpAddress}:{Port})";
        }
        public override bool Equals(object obj)
        {
            // Exact runtime-type comparison makes a subclass instance unequal to a base instance
            // with the same fields.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }
            TcpIpInfo other = (TcpIpInfo)obj;
            return Name == other.Name && IpAddress == other.IpAddress && Port == other.Port;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Name, IpAddress, Port);
        }
    }
}
