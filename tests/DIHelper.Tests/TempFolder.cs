using System;
using System.IO;

namespace DIHelper.Tests
{
    /// <summary>
    /// A new folder under the temp folder, removed with all it holds on Dispose.
    /// </summary>
    public class TempFolder : IDisposable
    {
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "DIHelperTests-" + Guid.NewGuid().ToString("N"));

        public TempFolder()
        {
            Directory.CreateDirectory(Path);
        }

        public void Dispose()
        {
            Directory.Delete(Path, true);
        }
    }
}
