/*
 * XmlSerializer model of a configuration document, where appSettings holds "add" elements.
 */
using System.Collections.Generic;
using System.Xml.Serialization;


namespace Registration
{
    public class configuration
    {
        public List<add> appSettings;
    }

    public class add
    {

        /// <summary>
        /// Serialized as XML attributes, not child elements, matching the add key="..." value="..."
        /// form.
        /// </summary>
        [XmlAttributeAttribute()]
        public string key;

        [XmlAttributeAttribute()]
        public string value;
    }
}
