/*
 * Reads the "RegistrationConfig" section from the application configuration, exposing the key and
 * initialization URLs as required attributes.
 */
using System;
using System.Configuration;

namespace Registration
{
    public class RegistrationConfig : ConfigurationSection
    {
        public static RegistrationConfig GetConfig()
        {
            // Falls back to a new empty section when the configuration has none, so callers never
            // get null.
            return (RegistrationConfig)System.Configuration.ConfigurationManager.GetSection("RegistrationConfig") ?? new RegistrationConfig();
        }


        [ConfigurationProperty("GetKeyURL", IsRequired = true)]
        public String getKeyURL
        {
            get
            {
                return (String)this["GetKeyURL"];
            }
            set
            {
                this["GetKeyURL"] = value;
            }
        }

        [ConfigurationProperty("GetInitURL", IsRequired = true)]
        public String getInitURL
        {
            get
            {
                return (String)this["GetInitURL"];
            }
            set
            {
                this["GetInitURL"] = value;
            }
        }
    }
}
