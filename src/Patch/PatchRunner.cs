/*
 * Plain data types for reporting a patch run, with no logic of their own. UpdateProgress carries a
 * stage, status text and two percentages. UpdateResult gathers the outcome and error text,
 * manifest details, file and byte counts, and pack statistics, along with lists of manifest files
 * and paths.
 */
using System.Collections.Generic;
using System.Security.Cryptography;

namespace LauncherNet.Patch
{
    /// <summary>
    /// A mutable snapshot made of public fields, with the status text starting empty.
    /// </summary>
    public sealed class UpdateProgress
    {
        public UpdateStage Stage;
        public string Status = "";
        public float TotalPercent;
        public float FilePercent;
    }

    public sealed class UpdateResult
    {
        /// <summary>
        /// The status starts as Failed, so a result that is never updated reads as a failure.
        /// </summary>
        public UpdateStatus Status = UpdateStatus.Failed;
        public string Error = "";
        public bool FileCheckMode;
        public bool DryRun;

        public long ManifestVersion;
        public int ManifestFileCount;
        public int PlatformSkippedCount;
        public bool ManifestFromCache;
        public long ManifestBytesOnWire;
        public long ManifestBytes;

        public int DownloadedCount;
        public int ReusedCount;
        public int DeletedCount;
        public int UnchangedCount;
        public long DownloadTotalBytes;
        public long DownloadedBytes;
        public bool LoginUpdated;

        public bool UsedPack;
        public bool HasPacks;
        public long PackNeededCovered;
        public long PackCovered;
        public double PackThresholdUsed;
        public int PackPartCount;
        public long PackPartBytes;
        public int PackPartsDownloaded;
        public int PackPartsReused;
        public int PackFilesExtracted;
        public int BlobFilesDownloaded;
        public int PlannedBlobFiles;

        /// <summary>
        /// Both lists are created with the object and are readonly. The references never change and
        /// are never null, but their contents can be added to freely.
        /// </summary>
        public readonly List<PatchCore.ManifestFile> Downloads = new List<PatchCore.ManifestFile>();
        public readonly List<string> Deletes = new List<string>();
        public string PackSkipReason = "";
    }
}
