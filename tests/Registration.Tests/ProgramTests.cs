/*
 * Calls Program's private assembly-resolve handler directly to check that it loads DotNetZip from
 * the exe's embedded resources and returns null for names it does not embed.
 */
using System;
using System.Reflection;
using Xunit;

namespace Registration.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Invokes OnResolveAssembly as the AppDomain.AssemblyResolve event would, with a null
        /// sender and ResolveEventArgs carrying the full display name.
        /// </summary>
        private static Assembly Resolve(string name)
        {
            MethodInfo onResolve = typeof(Program).GetMethod("OnResolveAssembly", BindingFlags.NonPublic | BindingFlags.Static);
            return (Assembly)onResolve.Invoke(null, new object[] { null, new ResolveEventArgs(name) });
        }

        [Fact]
        public void ResolverLoadsDotNetZipFromTheExesOwnResources()
        {
            Assembly zip = Resolve("DotNetZip, Version=1.16.0.0, Culture=neutral, PublicKeyToken=null");

            Assert.Equal("DotNetZip", zip.GetName().Name);
            Assert.Equal("", zip.Location); // loaded from bytes, not from a file beside the exe
            // Finding Ionic.Zip.ZipFile shows that a usable assembly was loaded, not only one with
            // a matching name.
            Assert.NotNull(zip.GetType("Ionic.Zip.ZipFile"));
        }

        [Fact]
        public void ResolverLeavesAnAssemblyItDoesNotEmbedToOthers()
        {
            Assert.Null(Resolve("NotEmbedded, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null"));
            // A satellite resources assembly must also give null, so the handler cannot just match
            // names that start with "DotNetZip".
            Assert.Null(Resolve("DotNetZip.resources, Version=1.16.0.0, Culture=de, PublicKeyToken=null"));
        }
    }
}
