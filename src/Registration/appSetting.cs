/*
 * Data contract describing an application's type, target directory, executable and key/value
 * settings.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Registration
{
    [DataContract]
    public class appSetting
    {
        [DataMember]
        public string AppType;

        [DataMember]
        public string TargetDirectory;

        [DataMember]
        public List<appSettingValue> appSettingsValues;

        [DataMember]
        public string TargetEXE;
    }
}
