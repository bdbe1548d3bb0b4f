/*
 * Carries one migration progress report: the percentage, the phase, the provider doing the work,
 * the space's name and kind, and an error code. All values are set through the constructor, and
 * the internal setters mean only code in this assembly can change them afterwards.
 */
using System;
using ZALVIRIO.Core;
using ZALVIRIO.Storage;

namespace ZALVIRIO.Storage.Migration
{
    public sealed class MigrationProcessEventArgs : EventArgs
    {
        public int Progress { get; internal set; }
        public int ErrorCode { get; internal set; }
        public IStorageProvider Provider { get; internal set; }
        public string SpaceName { get; internal set; }
        public ModelKind SpaceKind { get; internal set; }
        public MigrationPhase Phase { get; internal set; }

        public MigrationProcessEventArgs(int progress, MigrationPhase phase, IStorageProvider provider, string spaceName, ModelKind spaceKind, int errorCode)
        {
            Progress = progress;
            Phase = phase;
            Provider = provider;
            SpaceName = spaceName;
            SpaceKind = spaceKind;
            ErrorCode = errorCode;
        }
    }
}
