/*
 * Pins the JSON shapes exchanged with the registration server through DataContractJsonSerializer,
 * and checks that InitializationData also survives an XmlSerializer round trip through a file. A
 * single sample of initialization data is shared by the read test and the round-trip test.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml.Serialization;
using Xunit;

namespace Registration.Tests
{
    public class DataContractTests
    {
        /// <summary>
        /// The sample covers nulls (Lastupdate, the first package's appSetting, TargetDirectory),
        /// nested lists, a number kept as a string (listener port) and a date in
        /// DataContractJsonSerializer's /Date(milliseconds since the Unix epoch)/ form.
        /// </summary>
        private const string InitJson =
            "{\"DeliveryManagerHost\":\"localhost:8080\",\"Lastupdate\":null,\"LocalRegisteredTime\":\"\\/Date(1796947200000)\\/\"," +
            "\"MAC\":\"00-15-5D-01-02-03\",\"RegisteredName\":\"KIOSK-01\",\"RegistrationKey\":\"k1\"," +
            "\"SoftwareSet\":{\"DeploymentType\":\"Kiosk\",\"SoftwareSetValues\":[" +
            "{\"PackageName\":\"PackageDownloadManager\",\"Path\":\"C:\\\\Software\\\\PackageDownloadManager\\\\PackageDownloadManager.exe\",\"UpdatePath\":\"C:\\\\Updates\\\\PackageDownloadManager\",\"appSetting\":null}," +
            "{\"PackageName\":\"KioskApp\",\"Path\":\"C:\\\\Software\\\\KioskApp\\\\KioskApp.exe\",\"UpdatePath\":\"C:\\\\Updates\\\\KioskApp\"," +
            "\"appSetting\":{\"AppType\":\"WPF\",\"TargetDirectory\":null,\"TargetEXE\":null,\"appSettingsValues\":[{\"key\":\"ServerURL\",\"value\":\"http://localhost:8080/\"}]}}]}," +
            "\"Syncsettings\":{\"listeners\":[{\"address\":\"localhost\",\"port\":\"9000\"}],\"localport\":9001,\"mode\":\"client\",\"reporturl\":\"http://localhost:8080/report\",\"syncperiod\":60,\"syncthreshold\":5}," +
            "\"SyncsettingsTargetDir\":\"C:\\\\Software\\\\Sync\\\\syncsettings.xml\",\"TimeZone\":\"W. Europe Standard Time\"}";

        private static T ReadJson<T>(string json)
        {
            return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(json)));
        }

        [Fact]
        public void KeyRequestAndAnswerUseTheServersJson()
        {
            MemoryStream request = new MemoryStream();
            new DataContractJsonSerializer(typeof(RegistrationData)).WriteObject(request, new RegistrationData { MAC = "00-15-5D-01-02-03" });

            // Comparing the exact string fixes the request body to a single MAC member, so any
            // further serialized member on RegistrationData makes this fail.
            Assert.Equal("{\"MAC\":\"00-15-5D-01-02-03\"}", Encoding.UTF8.GetString(request.ToArray()));
            Assert.Equal("k1", ReadJson<RegistrationKey>("{\"Value\":\"k1\"}").Value);
        }

        [Fact]
        public void InitializationDataReadsFromTheServersJson()
        {
            InitializationData initData = ReadJson<InitializationData>(InitJson);

            Assert.Equal("KIOSK-01", initData.RegisteredName);
            // LocalRegisteredTime is nullable, hence .Value; converting to UTC makes the
            // comparison independent of the test machine's time zone.
            Assert.Equal(new DateTime(2026, 12, 11, 0, 0, 0, DateTimeKind.Utc), initData.LocalRegisteredTime.Value.ToUniversalTime());
            Assert.Null(initData.Lastupdate);
            Assert.Equal("PackageDownloadManager", initData.SoftwareSet.SoftwareSetValues[0].PackageName);
            // Index 1 is used because the first package's appSetting is null in the sample.
            Assert.Equal("ServerURL", initData.SoftwareSet.SoftwareSetValues[1].appSetting.appSettingsValues[0].key);
            Assert.Equal("9000", initData.Syncsettings.listeners[0].port);
            Assert.Equal(60, initData.Syncsettings.syncperiod);
        }

        [Fact]
        public void RegistrationXmlReadsBackWhatWasWritten()
        {
            InitializationData initData = ReadJson<InitializationData>(InitJson);
            // The JSON gives Lastupdate as null, so a value is set here to check that a filled
            // nullable date survives the XML round trip.
            initData.Lastupdate = new DateTime(2026, 12, 11, 8, 30, 0);
            string path = Path.GetTempFileName();
            XmlSerializer xmlSer = new XmlSerializer(typeof(InitializationData));

            // The writer is disposed before reading so all serialized text has been flushed to the
            // file.
            using (TextWriter writer = new StreamWriter(path, false))
            {
                xmlSer.Serialize(writer, initData);
            }
            InitializationData read;
            // FileShare.ReadWrite lets the read succeed even if another handle on the file is
            // still open.
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                read = (InitializationData)xmlSer.Deserialize(fs);
            }

            Assert.Equal(initData.RegistrationKey, read.RegistrationKey);
            Assert.Equal(initData.Lastupdate, read.Lastupdate);
            Assert.Equal(initData.SoftwareSet.SoftwareSetValues[1].appSetting.appSettingsValues[0].value,
                read.SoftwareSet.SoftwareSetValues[1].appSetting.appSettingsValues[0].value);
            Assert.Equal("localhost", read.Syncsettings.listeners[0].address);
        }
    }
}
