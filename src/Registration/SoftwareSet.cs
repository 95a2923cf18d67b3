/*
 * Data contract pairing a deployment type with the list of software entries.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Registration
{
    [DataContract]
    public class SoftwareSet
    {
        [DataMember]
        public string DeploymentType;

        [DataMember]
        public List<SoftwareSetValue> SoftwareSetValues;
    }
}
