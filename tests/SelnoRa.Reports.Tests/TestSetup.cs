using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// Settings, the library folder and the web service client are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelnoRa.Reports.Tests
{
    internal static class TestSetup
    {
        /// <summary>Points the track library at a new temporary folder before any test runs.</summary>
        [ModuleInitializer]
        internal static void Init()
        {
            string root = Path.Combine(Path.GetTempPath(), "selnora-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("SELNORA_LIBRARY", root);
        }
    }
}
