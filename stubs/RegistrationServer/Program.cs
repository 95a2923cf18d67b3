// Stand-in for the registration and delivery server that Registration.exe talks to; it is not part of the product.
// It issues registration keys (kept in data/keys.json), hands out the initialization data of the machines that
// data/machines.json lists, tells whether a machine has pending downloads, and serves each folder under
// packages/ as a zip, on the port that Registration.exe.config's URLs name (or the one given as first argument).
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Registration;

namespace RegistrationServer
{
    [DataContract]
    public class Machine
    {
        [DataMember]
        public bool PendingDownloads;

        [DataMember]
        public InitializationData InitializationData;
    }

    public class Program
    {
        private const string PendingDownloadsPath = "/DeliverySystemRS/HadPendingDownloadsofPackageType/";
        private static readonly string DataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
        private static readonly string PackagesPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "packages");
        private static readonly string KeysFile = Path.Combine(DataPath, "keys.json");
        private static List<Machine> Machines;
        private static Dictionary<string, string> Keys;

        public static void Main(string[] args)
        {
            Configuration clientConfig = ConfigurationManager.OpenExeConfiguration(typeof(InitializationData).Assembly.Location);
            RegistrationConfig registrationConfig = (RegistrationConfig)clientConfig.GetSection("RegistrationConfig");
            Uri keyURL = new Uri(registrationConfig.getKeyURL);
            string initPath = new Uri(registrationConfig.getInitURL).AbsolutePath;
            string packagesURL = clientConfig.AppSettings.Settings["DeliveryManagerPackagesURL"].Value + "/";
            int port = args.Length > 0 ? int.Parse(args[0]) : keyURL.Port;

            Machines = Read<List<Machine>>(File.OpenRead(Path.Combine(DataPath, "machines.json")));
            Keys = File.Exists(KeysFile) ? Read<Dictionary<string, string>>(File.OpenRead(KeysFile)) : new Dictionary<string, string>();

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            Console.WriteLine("Registration server stand-in listening on http://localhost:" + port + "/");

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerRequest request = context.Request;
                string path = Uri.UnescapeDataString(request.Url.AbsolutePath);
                byte[] answer = null;
                try
                {
                    if (request.HttpMethod == "POST" && path == keyURL.AbsolutePath)
                    {
                        string mac = Read<RegistrationData>(request.InputStream).MAC;
                        if (mac == null)
                        {
                            throw new SerializationException("no MAC in the request");
                        }
                        answer = Write(new RegistrationKey() { Value = KeyFor(mac) });
                    }
                    else if (request.HttpMethod == "GET" && path.StartsWith(initPath))
                    {
                        string mac = path.Substring(initPath.Length);
                        Machine machine = Machines.FirstOrDefault(m => m.InitializationData.MAC == mac);
                        InitializationData initData = new InitializationData() { MAC = mac };
                        if (machine != null)
                        {
                            initData = machine.InitializationData;
                            initData.RegistrationKey = KeyFor(mac);
                            initData.LocalRegisteredTime = DateTime.Now;
                            initData.DeliveryManagerHost = request.Headers["Host"];
                        }
                        answer = Write(initData);
                    }
                    else if (request.HttpMethod == "GET" && path.StartsWith(PendingDownloadsPath) && path.EndsWith("/updates"))
                    {
                        string name = path.Substring(PendingDownloadsPath.Length, path.Length - PendingDownloadsPath.Length - "/updates".Length);
                        Machine machine = Machines.FirstOrDefault(m => m.InitializationData.RegisteredName == name);
                        answer = machine == null ? null : Write(machine.PendingDownloads ? "true" : "false");
                    }
                    else if (request.HttpMethod == "GET" && path.StartsWith(packagesURL))
                    {
                        string folder = Path.Combine(PackagesPath, Path.GetDirectoryName(path.Substring(packagesURL.Length)));
                        if (Directory.Exists(folder))
                        {
                            string zip = Path.GetTempFileName();
                            File.Delete(zip);
                            ZipFile.CreateFromDirectory(folder, zip);
                            answer = File.ReadAllBytes(zip);
                            File.Delete(zip);
                        }
                    }
                    context.Response.StatusCode = answer == null ? 404 : 200;
                }
                catch (SerializationException ex)
                {
                    context.Response.StatusCode = 400;
                    Console.WriteLine(ex.Message);
                }
                Console.WriteLine(request.HttpMethod + " " + path + " -> " + context.Response.StatusCode);
                if (answer != null)
                {
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                }
                context.Response.Close();
            }
        }

        private static string KeyFor(string mac)
        {
            if (!Keys.ContainsKey(mac))
            {
                Keys[mac] = Guid.NewGuid().ToString();
                File.WriteAllBytes(KeysFile, Write(Keys));
            }
            return Keys[mac];
        }

        private static T Read<T>(Stream json)
        {
            using (json)
            {
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(json);
            }
        }

        private static byte[] Write<T>(T value)
        {
            MemoryStream json = new MemoryStream();
            new DataContractJsonSerializer(typeof(T)).WriteObject(json, value);
            return json.ToArray();
        }
    }
}
