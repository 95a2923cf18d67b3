/*
 * Data contract that wraps one key string in its Value property.
 */
using System.Runtime.Serialization;

namespace Registration
{
    [DataContract]
    public class RegistrationKey
    {
        [DataMember]
        public string Value { get; set; }
    }
}
