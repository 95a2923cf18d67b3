/*
 * Data contract that carries one path string.
 */
using System.Runtime.Serialization;

namespace Registration
{
    [DataContract]
    public class DeliveryManagerPath
    {
        [DataMember]
        public string Path;
    }
}
