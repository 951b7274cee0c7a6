using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Camera.UI.MediaSources.Tests
{
    /// <summary>
    /// A new temporary folder for one test, removed after it. It is the program's working folder
    /// meanwhile, so the shared and the per-user files of the media sources lie in it.
    /// </summary>
    internal sealed class TempFolder : IDisposable
    {
        private readonly string previous;

        public TempFolder()
        {
            previous = Camera.Common.Extensions.WorkingFolder;
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "MediaSourcesTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
            Camera.Common.Extensions.WorkingFolder = Path;
        }

        public string Path { get; }

        public string File(string name)
        {
            return System.IO.Path.Combine(Path, name);
        }

        public void Dispose()
        {
            Camera.Common.Extensions.WorkingFolder = previous;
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
