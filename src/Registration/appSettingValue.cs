/*
 * Data contract for one key/value setting pair.
 */
using System.Runtime.Serialization;

namespace Registration
{
    [DataContract]
    public class appSettingValue
    {
        [DataMember]
        public string key;

        [DataMember]
        public string value;
    }
}
