/*
 * Custom entry point that registers an AssemblyResolve handler before starting the WPF
 * application. When the runtime fails to find an assembly, the handler looks for a matching DLL
 * among this executable's embedded resources and loads it from its bytes. Returning null lets the
 * runtime report the load failure as usual.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;

namespace Registration
{
    public class Program
    {
        [STAThread]
        public static void Main()
        {
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(OnResolveAssembly);

            Registration.App.Main();
        }

        private static System.Reflection.Assembly OnResolveAssembly(object sender, ResolveEventArgs args)
        {
            Assembly executingAssembly = Assembly.GetExecutingAssembly();

            AssemblyName assemblyName = new AssemblyName(args.Name);

            string path = assemblyName.Name + ".dll";

            // Satellite assemblies are looked up under a culture folder; e.g. "X.resources,
            // Culture=de" maps to "de\X.resources.dll".
            if (!assemblyName.CultureInfo.Equals(System.Globalization.CultureInfo.InvariantCulture))
            {
                path = String.Format(@"{0}\{1}", assemblyName.CultureInfo, path);
            }

            using (Stream stream = executingAssembly.GetManifestResourceStream(path))
            {
                if (stream == null)
                {
                    return null;
                }
                else
                {
                    // Reads the whole resource into memory so Assembly.Load can take the raw
                    // bytes.
                    byte[] assemblyRawBytes = new byte[stream.Length];
                    stream.Read(assemblyRawBytes, 0, assemblyRawBytes.Length);
                    return Assembly.Load(assemblyRawBytes);
                }
            }
        }
    }
}
