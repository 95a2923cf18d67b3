/*
 * Data contract that sends a single MAC address string.
 */
using System.Runtime.Serialization;

namespace Registration
{
    [DataContract]
    public class RegistrationData
    {
        [DataMember]
        public string MAC;
    }
}
