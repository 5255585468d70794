// Stand-in for the maker's common library (Renlerio.Common), which can't be had: a new empty folder under the temp folder, deleted on Dispose.
using System;
using System.IO;

namespace Renlerio.Common.IO
{
    public class DirectoryProvisioner : IDisposable
    {
        private string _rootDirectory;

        public DirectoryProvisioner(CreateBehavior behavior)
        {
        }

        public enum CreateBehavior
        {
            NewRootDirectory
        }

        public string CreateRootDirectory()
        {
            _rootDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_rootDirectory);
            return _rootDirectory;
        }

        public void Dispose()
        {
            if (_rootDirectory != null && Directory.Exists(_rootDirectory))
            {
                Directory.Delete(_rootDirectory, true);
            }
        }
    }
}
