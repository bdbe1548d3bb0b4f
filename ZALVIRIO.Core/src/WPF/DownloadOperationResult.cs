/*
 * Carries a download's success flag and two thumbnail paths, set only inside the assembly.
 */
namespace ZALVIRIO.WPF
{
    class DownloadOperationResult
    {
        public string LocalThumbnailPath { get; internal set; }
        public string FullThumbnailPath { get; internal set; }

        public bool Succeeded { get; internal set; }
    }
}
