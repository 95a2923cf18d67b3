/*
 * Data contract for sync settings: mode, report URL, threshold, period, local port and listeners.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Registration
{
    [DataContract]
    public class syncsettings
    {
        [DataMember]
        public string mode;

        [DataMember]
        public string reporturl;

        /// <summary>
        /// Integer members keep 0 when they are absent from the input.
        /// </summary>
        [DataMember]
        public int syncthreshold;

        [DataMember]
        public int syncperiod;

        [DataMember]
        public int localport;

        [DataMember]
        public List<listener> listeners;
    }
}
