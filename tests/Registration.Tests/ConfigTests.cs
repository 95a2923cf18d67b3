/*
 * Checks the Registration assembly's shipped .config file by loading it directly, without
 * depending on the test runner's own configuration.
 */
using System.Configuration;
using Xunit;

namespace Registration.Tests
{
    public class ConfigTests
    {
        /// <summary>
        /// Maps the given file as the exe configuration; ConfigurationUserLevel.None reads only
        /// that file, with no roaming or local user files merged in.
        /// </summary>
        private static Configuration Open(string path)
        {
            return ConfigurationManager.OpenMappedExeConfiguration(
                new ExeConfigurationFileMap { ExeConfigFilename = path }, ConfigurationUserLevel.None);
        }

        [Fact]
        public void ShippedConfigHoldsTheServerUrlsAndTheWindowsKeys()
        {
            // The .config file is expected beside the built assembly, named after it with
            // ".config" appended.
            Configuration config = Open(typeof(RegistrationConfig).Assembly.Location + ".config");

            RegistrationConfig registrationConfig = (RegistrationConfig)config.GetSection("RegistrationConfig");
            Assert.StartsWith("http://localhost:", registrationConfig.getKeyURL);
            Assert.EndsWith("/", registrationConfig.getInitURL);
            foreach (string key in new[] { "eventLog", "eventSource", "signalfilepath", "DeliveryManagerPackagesURL", "UpdateDirectory" })
            {
                // The null-conditional turns a missing key into a failed assertion instead of a
                // NullReferenceException, and passing the key as the message names the key that
                // failed.
                Assert.False(string.IsNullOrEmpty(config.AppSettings.Settings[key]?.Value), key);
            }
        }
    }
}
