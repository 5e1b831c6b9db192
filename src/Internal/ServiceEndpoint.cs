/*
 * Describes one cluster node as a value object: its id, host name, raw address bytes, port, leader
 * or replica role, zone and leader session id. Equals and GetHashCode both cover every field. Host
 * name and zone are compared case-insensitively and the address byte by byte, so two separately
 * built endpoints for the same node are equal.
 */
using System.Net;
using System.Text;

namespace Amazon.DAX.Internal
{
    internal class ServiceEndpoint
    {
        /// <summary>
        /// Numeric ids for each endpoint property, listed in the same order as the properties
        /// below.
        /// </summary>
        public enum Field
        {
            Node = 0,
            HostName = 1,
            Address = 2,
            Port = 3,
            Role = 4,
            Zone = 5,
            LeaderSessionId = 6
        };

        public enum Role
        {
            Leader = 1,
            Replica = 2
        };

        public long NodeId { get; set; }
        public string HostName { get; set; }
        public byte[] Address { get; set; }
        public int Port { get; set; }
        public Role HostRole { get; set; }
        public string Zone { get; set; }
        public long LeaderSessionId { get; set; }

        public IPAddress IpAddress
        {
            get
            {
                // A null or empty address gives null. Otherwise the byte count must be an IPv4 (4)
                // or IPv6 (16) length, or the IPAddress constructor throws.
                return (this.Address != null && 0 < this.Address.Length) ? new IPAddress(this.Address) : null;
            }
        }

        public override string ToString()
        {
            // NodeId is printed as unsigned, so a negative stored id shows as its 64-bit
            // two's-complement value; for example, -1 prints as 18446744073709551615.
            StringBuilder s = new StringBuilder("ServiceEndpoint { ")
                .Append((ulong)this.NodeId).Append(", ")
                .Append(this.HostName).Append(", ")
                .Append(this.IpAddress == null ? string.Empty : this.IpAddress.ToString()).Append(", ")
                .Append(this.Port).Append(", ")
                .Append(this.HostRole).Append(", ")
                .Append(this.Zone).Append(", ")
                .Append(this.LeaderSessionId).Append(" }");
            return s.ToString();
        }

        public override bool Equals(object obj)
        {
            if (this == obj)
            {
                return true;
            }
            if (obj == null)
            {
                return false;
            }
            ServiceEndpoint other = obj as ServiceEndpoint;
            if (other == null)
            {
                return false;
            }
            // The addresses match when both references are the same, including both null, or when
            // both arrays hold equal bytes.
            return this.NodeId == other.NodeId &&
                this.Port == other.Port &&
                string.Equals(this.HostName, other.HostName, System.StringComparison.OrdinalIgnoreCase) &&
                this.HostRole == other.HostRole &&
                string.Equals(this.Zone, other.Zone, System.StringComparison.OrdinalIgnoreCase) &&
                this.LeaderSessionId == other.LeaderSessionId &&
                (this.Address == other.Address || (this.Address != null && other.Address != null && System.Linq.Enumerable.SequenceEqual<byte>(this.Address, other.Address)));
        }

        public override int GetHashCode()
        {
            ulong nodeId = (ulong)this.NodeId;
            ulong leaderSessionId = (ulong)this.LeaderSessionId;
            // Each 64-bit id is folded to 32 bits by xoring its upper half into its lower half
            // before truncating.
            int hashCode = (int)(nodeId ^ (nodeId >> 32));
            // HostName and Zone hash ignoring case, as Equals compares them.
            hashCode = (31 * hashCode) + (this.HostName == null ? 0 : System.StringComparer.OrdinalIgnoreCase.GetHashCode(this.HostName));
            if (this.Address != null)
            {
                foreach (byte b in this.Address)
                {
                    // Address bytes are mixed in order, so equal byte sequences hash equally,
                    // matching the SequenceEqual check in Equals.
                    hashCode = (31 * hashCode) + b;
                }
            }
            hashCode = (31 * hashCode) + this.Port;
            hashCode = (31 * hashCode) + this.HostRole.GetHashCode();
            hashCode = (31 * hashCode) + (this.Zone == null ? 0 : System.StringComparer.OrdinalIgnoreCase.GetHashCode(this.Zone));
            hashCode = (31 * hashCode) + (int)(leaderSessionId ^ (leaderSessionId >> 32));
            return hashCode;
        }
    }
}
