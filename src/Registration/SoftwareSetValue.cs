/*
 * Data contract for one software package: its name, path, update path and app settings.
 */
using System.Runtime.Serialization;

namespace Registration
{
    [DataContract]
    public class SoftwareSetValue
    {
        [DataMember]
        public string PackageName;

        [DataMember]
        public string Path;

        [DataMember]
        public string UpdatePath;

        [DataMember]
        public appSetting appSetting;
    }
}
