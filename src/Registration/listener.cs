/*
 * Data contract for one listener; the port is kept as a string.
 */
using System.Runtime.Serialization;

namespace Registration
{
    [DataContract]
    public class listener
    {
        [DataMember]
        public string address;

        [DataMember]
        public string port;
    }
}
