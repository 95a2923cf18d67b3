/*
 * Data contract holding the host, MAC, registration key and name, sync settings with their target
 * directory, software set, time zone and timestamps.
 */
using System;
using System.Runtime.Serialization;

namespace Registration
{
    [DataContract]
    public class InitializationData
    {
        [DataMember]
        public string DeliveryManagerHost;

        /// <summary>
        /// Nullable, so an update time that is absent stays null.
        /// </summary>
        [DataMember]
        public DateTime? Lastupdate;

        [DataMember]
        public string MAC;

        [DataMember]
        public string RegistrationKey;

        [DataMember]
        public string RegisteredName;

        [DataMember]
        public syncsettings Syncsettings;

        [DataMember]
        public string SyncsettingsTargetDir;

        [DataMember]
        public SoftwareSet SoftwareSet;

        [DataMember]
        public string TimeZone;

        /// <summary>
        /// Nullable like Lastupdate, so a missing registration time stays null.
        /// </summary>
        [DataMember]
        public DateTime? LocalRegisteredTime;

    }
}
