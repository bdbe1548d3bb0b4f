// Stand-in for the Squirrel update manager, which is not served here. An update server is not rebuilt:
// the check answers that there is nothing to apply, and nothing is downloaded or applied.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Squirrel
{
    public class SemanticVersion
    {
        public Version Version { get; set; }
    }

    public class ReleaseEntry
    {
        public SemanticVersion Version { get; set; }
        public long Filesize { get; set; }
        public string GetReleaseNotes(string packageDirectory) => string.Empty;
    }

    public class UpdateInfo
    {
        public List<ReleaseEntry> ReleasesToApply { get; } = new List<ReleaseEntry>();
    }

    public class UpdateManager : IDisposable
    {
        public UpdateManager(string urlOrPath, string applicationName, string rootDirectory) { }

        public Task<UpdateInfo> CheckForUpdate(bool ignoreDeltaUpdates, Action<int> progress)
        {
            progress?.Invoke(100);
            return Task.FromResult(new UpdateInfo());
        }

        public Task DownloadReleases(IEnumerable<ReleaseEntry> releasesToDownload, Action<int> progress) => Task.CompletedTask;

        public Task<string> ApplyReleases(UpdateInfo updateInfo, Action<int> progress) => Task.FromResult(string.Empty);

        /// <summary>The version of the given program file, or none when it is not there.</summary>
        public SemanticVersion CurrentlyInstalledVersion(string executable)
            => System.IO.File.Exists(executable) ? new SemanticVersion { Version = System.Reflection.AssemblyName.GetAssemblyName(executable).Version } : null;

        public void Dispose() { }
    }
}
