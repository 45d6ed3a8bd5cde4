using System;
using System.IO;
using Xunit;

// The tests change the working directory, PATH and the registry, which the whole process shares.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelvaVia.Tests
{
    /// <summary>
    /// A fresh temporary working directory for the run: under Mono CommonDocuments is empty, so the
    /// code's BrilaVo folder lands here.
    /// </summary>
    public static class Workspace
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "telvavia-tests-" + Guid.NewGuid().ToString("N"));

        static Workspace()
        {
            Directory.CreateDirectory(Root);
            Directory.SetCurrentDirectory(Root);
        }

        public static string NewFolder()
        {
            var folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
