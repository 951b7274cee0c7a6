/*
 * Gives each test its own empty directory by swapping the static Extensions.WorkingFolder and
 * restoring the previous value on Dispose. Because that setting is global, the assembly attribute
 * below turns off parallel test runs. A deletion that fails with IOException is ignored.
 */
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Camera.Common.Tests
{
    /// <summary>
    /// Points Extensions.WorkingFolder at a new temporary folder for one test and removes it after.
    /// </summary>
    internal sealed class WorkingFolder : IDisposable
    {
        private readonly string previous;

        public WorkingFolder()
        {
            previous = Extensions.WorkingFolder;
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "CameraCommonTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
            Extensions.WorkingFolder = Path;
        }

        public string Path { get; }

        public string File(string name)
        {
            return System.IO.Path.Combine(Path, name);
        }

        public void Dispose()
        {
            Extensions.WorkingFolder = previous;
            try
            {
                Directory.Delete(Path, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
