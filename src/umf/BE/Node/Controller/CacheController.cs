using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.UltraCam.Core.Managed;
using Microsoft.UltraCam.Core.Managed.Units;
using Microsoft.UltraCam.UltraMap.Framework.Core;
using Microsoft.UltraCam.UltraMap.Framework.Core.Logging;
using Microsoft.UltraCam.UltraMap.Framework.CommonCore;
using IPath = Microsoft.UltraCam.UltraMap.Framework.Resources.IPath;
using IFilePath = Microsoft.UltraCam.UltraMap.Framework.Resources.IFilePath;

namespace Microsoft.UltraCam.UltraMap.Framework.Node
{
    /// <summary>
    /// Class manages resource caching.
    /// </summary>
    public class CacheController : ICache
    {
        #region Declarations
        /// <summary>
        /// Object for logging.
        /// </summary>
        private static readonly object SENDER = "CACHECONTROLLER";

        /// <summary>
        /// Relative path for assemblies in cache.
        /// </summary>
        private static readonly string ResourcePath = "resources";

        /// <summary>
        /// Path of cache directory.
        /// </summary>
        private string m_ResourceCacheDirectory;

        /// <summary>
        /// Maximum cache size in MB.
        /// </summary>
        private int m_MaxCacheSizeInMB;

        /// <summary>
        /// Dictionary for file consumers (key=id of cached files, value=consuming objects).
        /// </summary>
        private Dictionary<Guid, List<object>> m_ResourcesInUse;
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="resourceCacheDirectory">Path to resource cache directory.</param>
        /// <param name="maxCacheSizeinGB">Maximum cache size in GB.</param>
        public CacheController(string resourceCacheDirectory, int maxCacheSizeinGB)
        {
            // Cache entries live one level below the given directory, in the "resources"
            // subdirectory. Each entry is a directory named after a resource or fileset id.
            // Sweeping only measures and deletes this subdirectory, so other content of the given
            // directory is never counted or removed.
            m_ResourceCacheDirectory = Path.Combine(resourceCacheDirectory, ResourcePath);
            // The converted value is cast to int, so the limit in MB must fit in an int.
            m_MaxCacheSizeInMB = (int)Converter.Convert(maxCacheSizeinGB, UnitBinary.GIGA, UnitBinary.MEGA);
            m_ResourcesInUse = new Dictionary<Guid, List<object>>();
            // Lock order is always m_FileCheckSyncRoot first, then m_ConsumerSyncRoot, as
            // GetResource, GetFileSet and FreeCacheSpace do. Taking them in the opposite order
            // anywhere could deadlock.
            m_ConsumerSyncRoot = new object();
            m_FileCheckSyncRoot = new object();
        }
        #endregion

        #region ICache members


        /// <summary>
        /// Handles requests for accessing resources. This method checks whether a resource is locally available.
        /// If it is available, the local path is returned. If not, resource is loaded and the path of the cached copy is returned.
        /// When loading the resource, an integrity check is performed. The check is passed in via a delegate.
        /// </summary>
        /// <param name="consumer">Class or task using/accessing the cached resource. This information is crucial for maintaining the overall health of the cache.</param>
        /// <param name="resourcePath">Absolute UNC path of resource. A request is only accepted if the resource path exists.</param>
        /// <param name="absolutePath">Path of resource in local cache.</param>
        /// <param name="verifier">Verification method.</param>
        /// <returns>True if resource is available in cache.</returns>
        public CacheResult GetResource(object consumer, IPath resourcePath, Func<string, Status, bool> verifier, out string absolutePath)
        {
            // Create logging context.
            MessageContext messageCtx = new MessageContext("CACHECONTROLLER_GET", DateTime.Now.ToShortTimeString(), null);

            // Synchronize operation (only single thread is allowed to enter following region)
            lock (m_FileCheckSyncRoot)
            {
                // Initialize out parameter.
                absolutePath = String.Empty;

                // Create log message.
                Tracer.Verbose(SENDER, LogHelper.CreateLogMessage(messageCtx, Framework.Resources.LogHelper.CreateLogInfo("Evaluating path of resource (cache).", resourcePath.Id)));

                // Starts out as the source path, so the final Directory.Exists test checks the
                // source location unless a cache hit or download replaces it.
                absolutePath = resourcePath.FullPath;

                bool available = false;
                string[] resourceDirs = new string[0];

                // Begin try block (encapsulates invalid operations).
                try
                {
                    Tracer.Verbose(SENDER, LogHelper.CreateLogMessage(messageCtx, Framework.Resources.LogHelper.CreateLogInfo("Start evaluation if resource is already cached locally.", resourcePath.Id)));

                    // A freshly created cache directory cannot hold the entry, so the lookup is
                    // skipped and resourceDirs stays empty.
                    if (!Directory.Exists(m_ResourceCacheDirectory))
                    {
                        Directory.CreateDirectory(m_ResourceCacheDirectory);
                    }
                    else
                    {
                        // A GUID string holds no wildcard characters, so this matches at most the
                        // one directory named exactly after the id.
                        resourceDirs = Directory.GetDirectories(m_ResourceCacheDirectory, resourcePath.Id.ToString());
                    }

                    // Evaluate if resource might be available in cache.
                    if (resourceDirs.Length > 0)
                    {
                        // Create log message.
                        Tracer.Verbose(SENDER, LogHelper.CreateLogMessage(messageCtx, Framework.Resources.LogHelper.CreateLogInfo("Cache directory for resource is available.", resourcePath.Id)));

                        // Execute verification code of consumer (if verifier has been defined).
                        if (verifier != null)
                        {
                            // Create log message.
                            Tracer.Verbose(SENDER, LogHelper.CreateLogMessage(messageCtx, Framework.Resources.LogHelper.CreateLogInfo("Start verification of cached resource.", resourcePath.Id)));

                            // Verify resource integrity.
                            Status status = new Status();
                            // The verifier receives the entry directory, not a file path.
                            available = VerifyResource(verifier, status, resourceDirs[0], messageCtx);

                            // Trace status message (if resource is not available).
                            if (status != null && status.HasError())
                            {
                                string message = String.Empty;
                                foreach (StatusItem statusItem in status.StatusList)
                                {
                                    message += statusItem.Message;
                                }

                                // Create log message.
                                Tracer.Error(SENDER, LogHelper.CreateLogMessage(messageCtx, Framework.Resources.LogHelper.CreateLogInfo("Verification of cached resource failed.", resourcePath.Id)));
                            }

                            // Update absolute path with cache directory path.
                            if (available)
                            {
                                absolutePath = resourceDirs[0];

                                // Create log message.
                                Tracer.Verbose(SENDER, LogHelper.CreateLogMessage(messageCtx, Framework.Resources.LogHelper.CreateLogInfo("Verification of cached resource finished successfully.", resourcePath.Id)));
                            }
                        }
                        else
                        {
                            // Without a verifier, the presence of the entry directory alone counts
                            // as a hit. Failed downloads delete the directory, so a partial copy
                            // from a failed attempt is not found here.
                            available = true;
                            absolutePath = resourceDirs[0];
                        }
                    }

                    // Check if resource needs to be downloaded.
                    if (!available)
                    {
                        // Create operation message.
                        Tracer.Info(SENDER, LogHelper.CreateLogMessage(messageCtx, Framework.Resources.LogHelper.CreateLogInfo("Start caching of resource.", resourcePath.Id)));

                        // Get resource size.
                        int resourceSizeInMB = GetSizeInMB(resourcePath);

                        // Sweep cache for space.
                        int freeSpaceInMB;
                        // The size comes from the source before copying. If measuring throws (for
                        // example, a missing source), the outer catch falls back to the source
                        // path.
                        if (SweepCache(resourceSizeInMB, out freeSpaceInMB, messageCtx))
                        {
                            // Stays null when there is no verifier or no download succeeded. In
                            // that case the failure branch below logs no details.
                            Status status = null;

                            // Download resource (multiple attempts)
                            for (int i = 0; i < 3 && !available; i++)
                            {
                                // Create log message.
                                Tracer.Verbose(SENDER, LogHelper.CreateLogMessage(messageCtx, Framework.Resources.LogHelper.CreateLogInfo(string.Format("Start download (attempt {0}/3) to resource cache (path=<{1}>)", i, m_ResourceCacheDirectory), resourcePath.Id)));

                                // Download resource to cache.
                                available = DownloadToCache(resourcePath, messageCtx);
                                // At most three attempts. A verification failure also triggers
                                // another attempt, which overwrites the copied files.
                                if (available)
                                {
                                    // Create log message.
                                    Tracer.Verbose(SENDER, LogHelper.CreateLogMessage(messageCtx, Framework.Resources.LogHelper.CreateLogInfo(string.Format("Resource download to cahce finished successfully (path=<{0}>).", m_ResourceCacheDirectory), resourcePath.Id)));
                                }
                                else
                                {
                                    // Create log message.
                                    Tracer.Verbose(SENDER, LogHelper.CreateLogMessage(messageCtx, Framework.Resources.LogHelper.CreateLogInfo(string.Format("Download attempt {0}/3) of resource failed.", i), resourcePath.Id)));
                                }

                                // Execute integrity check of consumer (if verifier has been defined)
                                if (available && verifier != null)
                                {
                                    // Create log message.
                                    Tracer.Verbose(SENDER, LogHelper.CreateLogMessage(messageCtx, Framework.Resources.LogHelper.CreateLogInfo("Start verification of cached resource.", resourcePath.Id)));

                                    // Verify resource integrity.
                                    status = new Status();
                                    // This is the same directory DownloadFilesToCache writes to.
                                    available = VerifyResource(verifier, status, Path.Combine(m_ResourceCacheDirectory, resourcePath.Id.ToString()), messageCtx);

                                    if (available)
                                    {
                                        // Create log message.
                                        Tracer.Verbose(SENDER, LogHelper.CreateLogMessage(messageCtx, Framework.Resources.LogHelper.CreateLogInfo("Verification of cached resource finished successfully.", resourcePath.Id)));
                                    }
                                    else
                                    {
                                        // Create log message.
                                        Tracer.Error(SENDER, LogHelper.CreateLogMessage(messageCtx, Framework.Resources.LogHelper.CreateLogInfo("Verification of cached resource failed.", resourcePath.Id)));
                                    }
                                }
                            }

                            // Update absolute path to point to cached resource (only if resource is downloaded).
                            if (available)
                            {
                                // This is the entry directory. For a single file, the IFilePath
                                // overload appends the file name.
                                absolutePath = Path.Combine(m_ResourceCacheDirectory, resourcePath.Id.ToString());

                                // Create operation message.
                                Tracer.Info(SENDER, LogHelper.CreateLogMessage(messageCtx, Framework.Resources.LogHelper.CreateLogInfo("Caching of resource finished successfully (path=<" + absolutePath + ">)", resourcePath.Id)));
                            }
                            else
                            {
                                // Trace status message.
                                if (status != null && status.HasError())
                                {
                                    // Verifier details are logged only on this failure path.
                                    string message = string.Empty;
                                    foreach (StatusItem statusItem in status.StatusList)
                                    {
                                        message += statusItem.Message;
                                    }

                                    // Create log message.
                                    Tracer.Error(SENDER, LogHelper.CreateLogMessage(messageCtx, Framework.Resources.LogHelper.CreateLogInfo("Verification of cached resource failed. Details: " + message, resourcePath.Id)));
                                }

                                // Use source location.
                                absolutePath = resourcePath.FullPath;

                                // Create log message.
                                Tracer.Warning(SENDER, LogHelper.CreateLogMessage(messageCtx, Framework.Resources.LogHelper.CreateLogInfo("Resource cannot be cached locally -> using original path <" + resourcePath.FullPath + ">", resourcePath.Id)));
                            }
                        }
                        else
                        {
                            // Use source location.
                            absolutePath = resourcePath.FullPath;

                            // Create log message.
                            Tracer.Warning(SENDER, LogHelper.CreateLogMessage(messageCtx, Framework.Resources.LogHelper.CreateLogInfo("Resource cannot be cached locally (missing disk space) -> using original path <" + resourcePath.FullPath + ">", resourcePath.Id)));
                        }
                    }
                }
                catch (Exception e)
                {
                    // Use original location.
                    absolutePath = resourcePath.FullPath;

                    // Create log message.
                    Tracer.Error(SENDER, e, LogHelper.CreateLogMessage(messageCtx, Framework.Resources.LogHelper.CreateLogInfo("Unexpected exception while downloading/verifying resource. -> using original path <" + resourcePath.FullPath + ">", resourcePath.Id)));
                }

                // Set return value (exit point).
                if (Directory.Exists(absolutePath))
                {
                    if (available)
                    {
                        // Taken while m_FileCheckSyncRoot is already held, which keeps the lock
                        // order. Only this result registers the consumer, so only AvailableInCache
                        // creates a reservation that a later ReleaseResource must undo.
                        lock (m_ConsumerSyncRoot)
                            AddConsumer(consumer, resourcePath.Id, messageCtx);

                        return CacheResult.AvailableInCache;
                    }
                    // This result also covers every fallback to the source location: caching
                    // skipped for lack of space, download failures, and exceptions. In those cases
                    // absolutePath points at the source directory, which exists.
                    return CacheResult.AvailableButFailedInVerification;
                }
                // Returned when neither the cache directory nor the source path exists. This
                // includes an empty source directory, because copying nothing creates no cache
                // directory.
                return CacheResult.NotAvailable;
            }
        }

        /// <summary>
        /// Handles requests for accessing resources. This method checks whether a resource is locally available.
        /// If it is available, the local path is returned. If not, resource is loaded and the path of the cached copy is returned.
        /// </summary>
        /// <param name="consumer">Class or task using/accessing the cached resource. This information is crucial for maintaining the overall health of the cache.</param>
        /// <param name="resourceFilePath">Absolute UNC path of resource. A request is only accepted if the resource path exists.</param>
        /// <param name="absolutePath">Path of resource in local cache.</param>
        /// <returns>True if resource is available in cache.</returns>
        public CacheResult GetResource(object consumer, IFilePath resourceFilePath, out string absolutePath)
        {
            // Initialize out parameter.
            absolutePath = String.Empty;

            string localPath;

            // This verifier only checks that the file exists in the given directory. It never
            // writes to the Status, so no verification details are logged for plain files.
            CacheResult result = GetResource(consumer, resourceFilePath, (path, status) => File.Exists(Path.Combine(path, resourceFilePath.FileName)),
                    out localPath);

            // On NotAvailable the out path stays empty rather than pointing at a missing file.
            if (result == CacheResult.NotAvailable)
            {
                return result;
            }

            // Also applied for AvailableButFailedInVerification, where localPath is the source
            // directory. The result then points at the source file.
            absolutePath = Path.Combine(localPath, resourceFilePath.FileName);

            return result;
        }

        /// <summary>
        /// Handles requests for accessing filesets. This method checks whether a fileset is locally available.
        /// If it is available, the local path is returned. If not, resource is loaded and the path of the cached copy is returned.
        /// </summary>
        /// <param name="consumer">Class or task using/accessing the cached resource. This information is crucial for maintaining the overall health of the cache.</param>
        /// <param name="entity">Absolute UNC path of fileset. A request is only accepted if the resource path of the fileset exists.</param>
        /// <param name="localEntity">Local fileset path.</param>
        /// <param name="verifier">Verification method.</param>
        /// <returns>True if resource is available in cache.</returns>
        public CacheResult GetFileSet(object consumer, FileSetEntity entity, Func<string, Status, bool> verifier, out FileSetEntity localEntity)
        {
            // Create logging context.
            MessageContext messageCtx = new MessageContext("CACHECONTROLLER_GET", DateTime.Now.ToShortTimeString(), null);

            // Synchronize operation (only single thread is allowed to enter following region)
            lock (m_FileCheckSyncRoot)
            {
                // Initialize out parameter.
                localEntity = new FileSetEntity(entity);

                // Create log message.
                Tracer.Verbose(SENDER, LogHelper.CreateLogMessage(messageCtx, Framework.Resources.LogHelper.CreateLogInfo("Evaluating path of file-set (cache).", entity.Id)));

                bool available = false;
                string[] resourceDirs = new string[0];

                // Begin try block (encapsulates invalid operations).
                try
                {
                    Tracer.Verbose(SENDER, LogHelper.CreateLogMessage(messageCtx, Framework.Resources.LogHelper.CreateLogInfo("Start evaluation if file-set is already cached locally.", entity.Id)));

                    if (!Directory.Exists(m_ResourceCacheDirectory))
                    {
                        Directory.CreateDirectory(m_ResourceCacheDirectory);
                    }
                    else
                    {
                        // Same lookup rule as GetResource: the exact id-named directory or
                        // nothing.
                        resourceDirs = Directory.GetDirectories(m_ResourceCacheDirectory, entity.Id.ToString());
                    }

                    // Evaluate if resource might be available in cache.
                    if (resourceDirs.Length > 0)
                    {
                        // Create log message.
                        Tracer.Verbose(SENDER, LogHelper.CreateLogMessage(messageCtx, Framework.Resources.LogHelper.CreateLogInfo("Cache directory for file-set is available.", entity.Id)));

                        // Execute verification code of consumer (if verifier has been defined).
                        if (verifier != null)
                        {
                            // Create log message.
                            Tracer.Verbose(SENDER, LogHelper.CreateLogMessage(messageCtx, Framework.Resources.LogHelper.CreateLogInfo("Start verification of cached file-set.", entity.Id)));

                            // Verify resource integrity.
                            Status status = new Status();
                            // The verifier receives the entry root directory, which mirrors the
                            // source layout.
                            available = VerifyResource(verifier, status, resourceDirs[0], messageCtx);

                            // Trace status message (if resource is not available).
                            if (status != null && status.HasError())
                            {
                                string message = string.Empty;
                                foreach (StatusItem statusItem in status.StatusList)
                                {
                                    message += statusItem.Message;
                                }

                                // Create log message.
                                Tracer.Error(SENDER, LogHelper.CreateLogMessage(messageCtx, Framework.Resources.LogHelper.CreateLogInfo("Verification of cached file-set failed.", entity.Id)));
                            }

                            // Update absolute path with cache directory path.
                            if (available)
                            {
                                localEntity.RootPath = resourceDirs[0];

                                // Create log message.
                                Tracer.Verbose(SENDER, LogHelper.CreateLogMessage(messageCtx, Framework.Resources.LogHelper.CreateLogInfo("Verification of cached file-set finished successfully.", entity.Id)));
                            }
                        }
                        else
                        {
                            // As in GetResource, without a verifier the existing entry directory
                            // counts as a hit.
                            available = true;
                            localEntity.RootPath = resourceDirs[0];
                        }
                    }

                    // Check if resource needs to be downloaded.
                    if (!available)
                    {
                        // Create operation message.
                        Tracer.Info(SENDER, LogHelper.CreateLogMessage(messageCtx, Framework.Resources.LogHelper.CreateLogInfo("Start caching of file-set.", entity.Id)));

                        // Get resource size.
                        int resourceSizeInMB = (int)(entity.FileNames.Sum(fileName => new FileInfo(Path.Combine(entity.RootPath, fileName)).Length) >> 20); // Get disk usage in MB

                        // Sweep cache for space.
                        int freeSpaceInMB;
                        // The size is summed over the source files and truncated to MB. For
                        // example, three files of 700 KB (2,150,400 bytes) give 2 MB. A missing
                        // source file throws from FileInfo.Length and falls back to the source
                        // root.
                        if (SweepCache(resourceSizeInMB, out freeSpaceInMB, messageCtx))
                        {
                            Status status = null;

                            // Download resource (multiple attempts)
                            for (int i = 0; i < 3 && !available; i++)
                            {
                                // Create log message.
                                Tracer.Verbose(SENDER, LogHelper.CreateLogMessage(messageCtx, Framework.Resources.LogHelper.CreateLogInfo(string.Format("Start download (attempt {0}/3) to fileset cache (path=<{1}>)", i, m_ResourceCacheDirectory), entity.Id)));

                                // Download resource to cache.
                                available = DownloadFileSetToCache(entity, messageCtx);
                                if (available)
                                {
                                    // Create log message.
                                    Tracer.Verbose(SENDER, LogHelper.CreateLogMessage(messageCtx, Framework.Resources.LogHelper.CreateLogInfo(string.Format("Fileset download to cache finished successfully (path=<{0}>).", m_ResourceCacheDirectory), entity.Id)));
                                }
                                else
                                {
                                    // Create log message.
                                    Tracer.Verbose(SENDER, LogHelper.CreateLogMessage(messageCtx, Framework.Resources.LogHelper.CreateLogInfo(string.Format("Download attempt {0}/3) of fileset failed.", i), entity.Id)));
                                }

                                // Execute integrity check of consumer (if verifier has been defined)
                                if (available && verifier != null)
                                {
                                    // Create log message.
                                    Tracer.Verbose(SENDER, LogHelper.CreateLogMessage(messageCtx, Framework.Resources.LogHelper.CreateLogInfo("Start verification of cached fileset.", entity.Id)));

                                    // Verify resource integrity.
                                    status = new Status();
                                    // This is the root that DownloadFilesToCache fills with the
                                    // mirrored layout.
                                    available = VerifyResource(verifier, status, Path.Combine(m_ResourceCacheDirectory, entity.Id.ToString()), messageCtx);

                                    if (available)
                                    {
                                        // Create log message.
                                        Tracer.Verbose(SENDER, LogHelper.CreateLogMessage(messageCtx, Framework.Resources.LogHelper.CreateLogInfo("Verification of cached fileset finished successfully.", entity.Id)));
                                    }
                                    else
                                    {
                                        // Create log message.
                                        Tracer.Error(SENDER, LogHelper.CreateLogMessage(messageCtx, Framework.Resources.LogHelper.CreateLogInfo("Verification of cached resource failed.", entity.Id)));
                                    }
                                }
                            }

                            // Update absolute path to point to cached resource (only if resource is downloaded).
                            if (available)
                            {
                                // Only RootPath changes. File names stay relative, which matches
                                // the layout copied below.
                                localEntity.RootPath = Path.Combine(m_ResourceCacheDirectory, entity.Id.ToString());

                                // Create operation message.
                                Tracer.Info(SENDER, LogHelper.CreateLogMessage(messageCtx, Framework.Resources.LogHelper.CreateLogInfo("Caching of fileset finished successfully (path=<" + localEntity.RootPath + ">)", entity.Id)));
                            }
                            else
                            {
                                // Trace status message.
                                if (status != null && status.HasError())
                                {
                                    string message = string.Empty;
                                    foreach (StatusItem statusItem in status.StatusList)
                                    {
                                        message += statusItem.Message;
                                    }

                                    // Create log message.
                                    Tracer.Error(SENDER, LogHelper.CreateLogMessage(messageCtx, Framework.Resources.LogHelper.CreateLogInfo("Verification of cached fileset failed. Details: " + message, entity.Id)));
                                }

                                // Use source location.
                                localEntity.RootPath = entity.RootPath;

                                // Create log message.
                                Tracer.Warning(SENDER, LogHelper.CreateLogMessage(messageCtx, Framework.Resources.LogHelper.CreateLogInfo("Fileset cannot be cached locally -> using original path <" + entity.RootPath + ">", entity.Id)));
                            }
                        }
                        else
                        {
                            // Use source location.
                            localEntity.RootPath = entity.RootPath;

                            // Create log message.
                            Tracer.Warning(SENDER, LogHelper.CreateLogMessage(messageCtx, Framework.Resources.LogHelper.CreateLogInfo("FileSet cannot be cached locally (missing disk space) -> using original path <" + entity.RootPath + ">", entity.Id)));
                        }
                    }
                }
                catch (Exception e)
                {
                    // Use original location.
                    localEntity.RootPath = entity.RootPath;

                    // Create log message.
                    Tracer.Error(SENDER, e, LogHelper.CreateLogMessage(messageCtx, Framework.Resources.LogHelper.CreateLogInfo("Unexpected exception while downloading/verifying fileset. -> using original path <" + entity.RootPath + ">", entity.Id)));
                }

                // Set return value (exit point).
                if (Directory.Exists(localEntity.RootPath))
                {
                    // A false value with an existing root means the source root is in use. Only a
                    // cached set registers the consumer.
                    if (available)
                    {
                        // Registered under the Id of the local copy, while releases use the Id of
                        // the entity passed to them.
                        lock (m_ConsumerSyncRoot)
                            AddConsumer(consumer, localEntity.Id, messageCtx);

                        return CacheResult.AvailableInCache;
                    }
                    return CacheResult.AvailableButFailedInVerification;
                }
                return CacheResult.NotAvailable;
            }
        }

        /// <summary>
        /// Release reservation of resource in cache.
        /// </summary>
        /// <param name="consumer">Object that is releasing the cached resource.</param>
        /// <param name="resourcePath">Path of resource that should be released.</param>
        public void ReleaseResource(object consumer, IPath resourcePath)
        {
            // Only the consumer lock is taken here, so a release does not wait for a lookup or
            // download that holds m_FileCheckSyncRoot. Releasing an id or consumer that was never
            // registered does nothing.
            lock (m_ConsumerSyncRoot)
                ReleaseUsageOfCachedFile(consumer, resourcePath.Id);
        }

        /// <summary>
        /// Release reservation of fileset in cache.
        /// </summary>
        /// <param name="consumer">Object that is releasing the cached resource.</param>
        /// <param name="fileSet">FileSet that should be released.</param>
        public void ReleaseResource(object consumer, FileSetEntity fileSet)
        {
            // Same handling as ReleaseFileSet. Both release the reservation made under the set's
            // Id.
            lock (m_ConsumerSyncRoot)
                ReleaseUsageOfCachedFile(consumer, fileSet.Id);
        }

        /// <summary>
        /// Releases a fileset.
        /// </summary>
        /// <param name="consumer">Object that is releasing the cached resource.</param>
        /// <param name="fileSet">Fileset to release.</param>
        public void ReleaseFileSet(object consumer, FileSetEntity fileSet)
        {
            // Only the consumer lock is taken, so this does not wait for a running lookup or
            // download.
            lock (m_ConsumerSyncRoot)
                ReleaseUsageOfCachedFile(consumer, fileSet.Id);
        }

        /// <summary>
        /// Release usage of cached files.
        /// </summary>
        /// <param name="consumer">Consuming object.</param>
        /// <param name="cachedFileId">Id of cached file(set).</param>
        private void ReleaseUsageOfCachedFile(object consumer, Guid cachedFileId)
        {
            // Create logging context.
            MessageContext messageContext = new MessageContext("CACHECONTROLLER_RELEASE", DateTime.Now.ToShortTimeString(), null);

            List<object> consumers = null;
            // The caller must hold m_ConsumerSyncRoot. The consumer must be non-null because
            // ToString is called on it below.
            if (m_ResourcesInUse.TryGetValue(cachedFileId, out consumers))
            {
                // Remove consumer.
                consumers.Remove(consumer);
                Tracer.Verbose(SENDER, Framework.Resources.LogHelper.CreateLogInfo("Removing file consumer <" + consumer.ToString() + ">.", cachedFileId));

                // Check if no more consumers exist.
                Tracer.Verbose(SENDER, Framework.Resources.LogHelper.CreateLogInfo("Checking current consumer of set of files.", cachedFileId));
                // Dropping the entry once the last consumer is gone makes its directory eligible
                // for deletion by FreeCacheSpace.
                if (consumers.Count == 0)
                {
                    m_ResourcesInUse.Remove(cachedFileId);
                    Tracer.Verbose(SENDER, Framework.Resources.LogHelper.CreateLogInfo("No more consumer registered - removing set of files from list of used resources.", cachedFileId));
                }
                else
                {
                    Tracer.Verbose(SENDER, Framework.Resources.LogHelper.CreateLogInfo("Set of files is still in use by <" + consumers.Count + "> consumer.", cachedFileId));
                }
            }
        }

        /// <summary>
        /// Add a consumer of a cached resource.
        /// </summary>
        /// <param name="consumer">Object consuming cached resource.</param>
        /// <param name="consumedId">Id of consumed set of files (cached file id).</param>
        /// <param name="logMsgContext">Context data for logging.</param>
        private void AddConsumer(object consumer, Guid consumedId, MessageContext logMsgContext)
        {
            // The caller must hold m_ConsumerSyncRoot. The consumer must be non-null because
            // ToString is called on it.
            Tracer.Verbose(SENDER, LogHelper.CreateLogMessage(logMsgContext, Framework.Resources.LogHelper.CreateLogInfo("Register consumer for cached files. <" + consumer.ToString() + ">.", consumedId)));

            // Check if resource related hash already exists.
            List<object> consumingObjects;
            if (!m_ResourcesInUse.TryGetValue(consumedId, out consumingObjects))
            {
                consumingObjects = new List<object>();
                m_ResourcesInUse.Add(consumedId, consumingObjects);
                Tracer.Verbose(SENDER, LogHelper.CreateLogMessage(logMsgContext, Framework.Resources.LogHelper.CreateLogInfo("Added cached files to list of files in use.", consumedId)));
            }

            // Check if object is not already registered as consumer.
            if (!consumingObjects.Contains(consumer))
            {
                consumingObjects.Add(consumer);
                Tracer.Verbose(SENDER, LogHelper.CreateLogMessage(logMsgContext, Framework.Resources.LogHelper.CreateLogInfo("Added consumer to consumer list of files in use.", consumedId)));
            }

            // Create operation message.
            Tracer.Verbose(SENDER, LogHelper.CreateLogMessage(logMsgContext, Framework.Resources.LogHelper.CreateLogInfo("Finished registration of file cache consumer <" + consumer.ToString() + ">.", consumedId)));
        }

        /// <summary>
        /// This method checks if the required amount of disk space is available in the cache and allocates appropriate space if this is not the case.
        /// </summary>
        /// <param name="requiredSpaceInMB">Required disk space in MB.</param>
        /// <param name="freeSpaceInMB">Free disk space in MB.</param>
        /// <param name="logMsgContext">Context data for logging.</param>
        private bool SweepCache(int requiredSpaceInMB, out int freeSpaceInMB, MessageContext logMsgContext)
        {
            // Stays false on every path that does not prove enough space, including exceptions.
            bool spaceAvailable = false;

            // Initialize out parameter (assuming folder is empty).
            freeSpaceInMB = 0;

            // Begin try block (encapsulates invalid operations).
            try
            {
                // Create operation message.
                Tracer.Verbose(SENDER, LogHelper.CreateLogMessage(logMsgContext, "Start sweeping of resource cache (path=<" + m_ResourceCacheDirectory + "> space_required=<" + requiredSpaceInMB + "MB> max_cache=<" + m_MaxCacheSizeInMB + "MB>)"));

                //Check if required disk space exceeds maximum cache size.
                if (requiredSpaceInMB > m_MaxCacheSizeInMB)
                {
                    // Create log message.
                    Tracer.Verbose(SENDER, LogHelper.CreateLogMessage(logMsgContext, "Required disk space exceeds maximal available cache size -> cache will not be sweeped."));
                    // A resource larger than the whole cache is never cached, and nothing is
                    // deleted for it.
                    return false;
                }

                // Create a list of references to directories.
                DirectoryInfo dirRef = new DirectoryInfo(m_ResourceCacheDirectory);
                // The entry list is taken once, before sizes are measured. FreeCacheSpace works
                // only on this snapshot.
                DirectoryInfo[] directories = dirRef.GetDirectories("*", SearchOption.TopDirectoryOnly);

                // Get available disk space.
                int cacheSize = GetDirectorySize(m_ResourceCacheDirectory);
                // Clamped at zero when the cache is already over its limit. For example, max 1024
                // MB with 1100 MB used gives 0, not -76.
                freeSpaceInMB = (m_MaxCacheSizeInMB - cacheSize) > 0 ? (m_MaxCacheSizeInMB - cacheSize) : 0;

                // Determine free cache space if amount of free space is smaller than required space.
                if (freeSpaceInMB <= requiredSpaceInMB)
                {
                    // Sweeping runs even when free space exactly equals the requirement. For
                    // example, max 1024, used 924, required 100 gives free 100, which is not more
                    // than 100, so entries are still deleted.
                    freeSpaceInMB = FreeCacheSpace(requiredSpaceInMB, directories, freeSpaceInMB, logMsgContext);
                }

                // Evaluate if required space is available.
                if (freeSpaceInMB > requiredSpaceInMB)
                {
                    // Requires strictly more free space than needed. A resource reported as 0 MB
                    // therefore still needs at least 1 MB free.
                    spaceAvailable = true;
                }
            }
            catch (Exception e)
            {
                // Failed to sweep cache (some unexpected exception was thrown).
                spaceAvailable = false;

                // Create log message.
                Tracer.Error(SENDER, e, LogHelper.CreateLogMessage(logMsgContext, "Unexpected exception while sweeping cache."));
            }

            // Any exception during sweeping yields false, so the caller falls back to the source
            // location.
            return spaceAvailable;
        }

        /// <summary>
        /// Calculates the total size of a directory.
        /// </summary>
        /// <param name="directoryPath">Path of directory.</param>
        /// <returns>Directory size in MB.</returns>
        private static int GetDirectorySize(string directoryPath)
        {
            long dirSize = 0;

            // Create reference.
            DirectoryInfo dirRef = new DirectoryInfo(directoryPath);
            FileInfo[] files = dirRef.GetFiles("*", SearchOption.AllDirectories);

            // Sizes are summed in bytes and then truncated to whole MB. For example, 10 files of
            // 300 KB (3,072,000 bytes) give 2 MB. Entries under 1 MB count as 0 when freed.
            foreach (FileInfo fileInf in files)
                dirSize += fileInf.Length;

            // Convert and return in MB
            return (int)(dirSize >> 20);
        }

        /// <summary>
        /// Calculates the total size of a directory.
        /// </summary>
        /// <param name="filePath">Directory or file path.</param> 
        /// <returns>Directory size in MB.</returns>
        private static int GetSizeInMB(IPath filePath)
        {
            long resourceSize = 0;

            // An IFilePath is measured as the single file at FilePath. Any other path is measured
            // as all files under FullPath, recursively. The result is truncated to whole MB, so
            // anything under 1 MB reports 0.
            if (filePath is IFilePath)
            {
                FileInfo file = new FileInfo((filePath as IFilePath).FilePath);
                resourceSize = file.Length;
            }
            else
            {
                DirectoryInfo dirRef = new DirectoryInfo(filePath.FullPath);
                FileInfo[] files = dirRef.GetFiles("*", SearchOption.AllDirectories);
                foreach (FileInfo fileInf in files)
                    resourceSize += fileInf.Length;
            }

            // Convert and return in MB.
            return (int)(resourceSize >> 20);
        }

        /// <summary>
        /// Frees cache space until required amount of free space in cache is available.
        /// </summary>
        /// <param name="requiredSpaceInMB">Required amount of cache space in MB.</param>
        /// <param name="directories">List of cache directories.</param>
        /// <param name="freeSpaceInMB">Amount of free cache space in MB.</param>
        /// <param name="logMsgContext">Context data for logging.</param>
        /// <returns>Amount of free cache space in MB.</returns>
        private int FreeCacheSpace(int requiredSpaceInMB, DirectoryInfo[] directories, int freeSpaceInMB, MessageContext logMsgContext)
        {
            // Directories are visited in the order GetDirectories returned them, not by age or
            // usage. Any entry without a registered consumer may be deleted, including an entry
            // for the id currently being requested.
            foreach (DirectoryInfo dirInfo in directories)
            {
                // Begin try block (encapsulates invalid operations).
                try
                {
                    // Check if Guid of folder is not in dictionary of resources in use.
                    bool inUse;
                    lock (m_ConsumerSyncRoot)
                        inUse = m_ResourcesInUse.ContainsKey(new Guid(dirInfo.Name));
                    if (!inUse)
                    {
                        // Begin try block (encapsulates invalid operations).
                        try
                        {
                            // Get required management data from folder instance.
                            int folderSize = GetDirectorySize(dirInfo.FullName);

                            // Delete directory.
                            Directory.Delete(dirInfo.FullName, true);
                            // Space is counted only after a successful delete. If Delete fails
                            // partway, the files it did remove are not added to the total.
                            freeSpaceInMB += folderSize;

                            // Stops as soon as free space strictly exceeds the requirement,
                            // matching the strict test in SweepCache.
                            if (freeSpaceInMB > requiredSpaceInMB)
                            {
                                return freeSpaceInMB;
                            }
                        }
                        catch (Exception e)
                        {
                            // Create log message.
                            Tracer.Error(SENDER, e, LogHelper.CreateLogMessage(logMsgContext, "Unexpected exception while deleting directory <" + dirInfo.FullName + ">."));
                        }
                    }
                }
                catch (Exception) // Directory name is not a valid GUID.
                {
                }
            }
            // May still be at or below the requirement when nothing more is deletable. SweepCache
            // then reports no space.
            return freeSpaceInMB;
        }

        /// <summary>
        /// Downloads a resource to cache.
        /// </summary>
        /// <param name="contentToDownload">Resource to download.</param>
        /// <param name="logMsgContext">Context data for logging.</param>
        /// <returns>True if resource has been downloaded successfully.</returns>
        private bool DownloadToCache(IPath contentToDownload, MessageContext logMsgContext)
        {
            List<FileInfo> filesToDownload = new List<FileInfo>();
            if (contentToDownload is IFilePath)
            {
                // A single file is copied with FullPath as its root, so FullPath must be the
                // file's directory.
                IFilePath filePath = contentToDownload as IFilePath;
                filesToDownload.Add(new FileInfo(filePath.FilePath));
            }
            else
            {
                DirectoryInfo dirInfo = new DirectoryInfo(contentToDownload.FullPath);

                // Exceptions while enumerating the source are outside the try below. They escape
                // to GetResource's catch, which falls back to the source path.
                filesToDownload.AddRange(dirInfo.GetFiles("*", SearchOption.AllDirectories));
            }

            // Start download.
            try
            {
                return DownloadFilesToCache(contentToDownload.Id, contentToDownload.FullPath, filesToDownload, logMsgContext);
            }
            catch (System.Threading.ThreadAbortException e)
            {
                // On .NET Framework a ThreadAbortException is raised again at the end of this
                // catch block. The cleanup below therefore runs, but the abort continues, and the
                // return below is not reached on this path.
                Tracer.Error(SENDER, e, LogHelper.CreateLogMessage(logMsgContext, Framework.Resources.LogHelper.CreateLogInfo("Download thread has been aborted -> deleting already downloaded files.", contentToDownload.Id)));

                // Cleanup cache.
                CleanupCachedResourceDir(Path.Combine(m_ResourceCacheDirectory, contentToDownload.Id.ToString()), logMsgContext);
            }
            catch (Exception e)
            {
                Tracer.Error(SENDER, e, LogHelper.CreateLogMessage(logMsgContext, Framework.Resources.LogHelper.CreateLogInfo("Failed to download resource -> deleting already downloaded files.", contentToDownload.Id)));

                // Cleanup cache.
                CleanupCachedResourceDir(Path.Combine(m_ResourceCacheDirectory, contentToDownload.Id.ToString()), logMsgContext);
            }
            // Reached only after a non-abort failure, once the partial entry has been removed.
            return false;
        }

        /// <summary>
        /// Downloads a fileset to cache.
        /// </summary>
        /// <param name="entity">Fileset to download.</param>
        /// <param name="logMsgContext">Context data for logging.</param>
        /// <returns>True if resource has been downloaded successfully.</returns>
        private bool DownloadFileSetToCache(FileSetEntity entity, MessageContext logMsgContext)
        {
            // Begin download.
            bool success = false;
            try
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(entity.RootPath);
                List<FileInfo> filesToDownload = new List<FileInfo>();

                foreach (string filename in entity.FileNames)
                {
                    try
                    {
                        // A malformed file name fails here before anything is copied, so there is
                        // nothing to clean up.
                        filesToDownload.Add(new FileInfo(Path.Combine(entity.RootPath, filename)));
                    }
                    catch (Exception e)
                    {
                        // Create log message.
                        Tracer.Error(SENDER, e, LogHelper.CreateLogMessage(logMsgContext, "Failed to download file-set."));

                        return false;
                    }
                }

                return DownloadFilesToCache(entity.Id, entity.RootPath, filesToDownload, logMsgContext);
            }
            catch (System.Threading.ThreadAbortException e)
            {
                Tracer.Error(SENDER, e, LogHelper.CreateLogMessage(logMsgContext, Framework.Resources.LogHelper.CreateLogInfo("Download thread has been aborted -> deleting already downloaded files.", entity.Id)));

                // Cleanup cache.
                CleanupCachedResourceDir(Path.Combine(m_ResourceCacheDirectory, entity.Id.ToString()), logMsgContext);
            }
            catch (Exception e)
            {
                Tracer.Error(SENDER, e, LogHelper.CreateLogMessage(logMsgContext, Framework.Resources.LogHelper.CreateLogInfo("Failed to download file-set -> deleting already downloaded files.", entity.Id)));

                // Cleanup cache.
                CleanupCachedResourceDir(Path.Combine(m_ResourceCacheDirectory, entity.Id.ToString()), logMsgContext);
            }
            // Only failure paths reach this line. Success returns from inside the try.
            return success;
        }

        /// <summary>
        /// Downloads a collection of files to cache.
        /// </summary>
        /// <param name="fileSetId">Resource id of files to download.</param>
        /// <param name="rootPath">Root path of file set to download.</param>
        /// <param name="filesToDownload">Files to download.</param>
        /// <param name="logMsgContext">Context data for logging.</param>
        private bool DownloadFilesToCache(Guid fileSetId, string rootPath, List<FileInfo> filesToDownload, MessageContext logMsgContext)
        {
            // Copy publishing resources to cache.
            foreach (FileInfo fileInfo in filesToDownload)
            {
                // Resource file already exists, get path to file.
                string cacheDirectory = fileInfo.DirectoryName.Replace(rootPath,
                    Path.Combine(m_ResourceCacheDirectory, fileSetId.ToString()));

                // Each file keeps its path relative to rootPath. For example, a file in
                // rootPath\sub lands in <cache>\<id>\sub. String.Replace is ordinal and
                // case-sensitive, so rootPath must appear in each file's DirectoryName with
                // exactly the same spelling. For an IFilePath this means FullPath must be the
                // directory that holds FilePath.
                if (!Directory.Exists(cacheDirectory))
                {
                    Directory.CreateDirectory(cacheDirectory);
                }

                // Create log message.
                Tracer.Verbose(SENDER, LogHelper.CreateLogMessage(logMsgContext, "Start download of resource file. (source=<" + fileInfo.FullName + "> dest=<" + Path.Combine(cacheDirectory, fileInfo.Name) + ">)"));

                // Download file.
                try
                {
                    // Overwrite is enabled so that a retry after a failed verification, or a
                    // re-download over an existing entry, replaces stale files instead of
                    // throwing.
                    File.Copy(fileInfo.FullName, Path.Combine(cacheDirectory, fileInfo.Name), true);

                    // Create log message.
                    Tracer.Verbose(SENDER, LogHelper.CreateLogMessage(logMsgContext, "Finished download of resource file. (source=<" + fileInfo.FullName + "> dest=<" + Path.Combine(cacheDirectory, fileInfo.Name) + ">)"));
                }
                catch (Exception ex)
                {
                    // Create log message.
                    Tracer.Error(SENDER, ex, LogHelper.CreateLogMessage(logMsgContext, "Failed to download resource file. (source=<" + fileInfo.FullName + "> dest=<" + Path.Combine(cacheDirectory, fileInfo.Name) + ">)"));
                    // One failed file aborts the whole set. The rethrow reaches the caller's
                    // catch, which deletes the entry directory so no partial copy is later found
                    // as a cache hit.
                    throw;
                }
            }

            // True means every listed file was copied. With an empty list nothing is created, so
            // the entry directory does not exist afterwards.
            return true;
        }

        /// <summary>
        /// Deletes a cached resource directory.
        /// </summary>
        /// <param name="resourceCacheDirectory">Cache directory to delete.</param>
        /// <param name="logMsgContext">Context data for logging.</param>
        private static void CleanupCachedResourceDir(string resourceCacheDirectory, MessageContext logMsgContext)
        {
            // Errors while deleting are logged and swallowed, so the download failure path still
            // completes and returns false.
            try
            {
                if (Directory.Exists(resourceCacheDirectory))
                    Directory.Delete(resourceCacheDirectory, true);
            }
            catch (Exception exception)
            {
                Tracer.Error(SENDER, exception, LogHelper.CreateLogMessage(logMsgContext, "Unexpected exception while deleting resource files. (path=<" + resourceCacheDirectory + ">)"));
            }
        }

        /// <summary>
        /// Verifies a resource.
        /// </summary>
        /// <param name="verifier">Verification method.</param>
        /// <param name="status">Verification status.</param>
        /// <param name="absolutePath">Path of resource to verify.</param>
        /// <param name="logMsgContext">Context data for logging.</param>
        /// <returns>True if the resource passed verification.</returns>
        private static bool VerifyResource(Func<string, Status, bool> verifier, Status status, string absolutePath, MessageContext logMsgContext)
        {
            try
            {
                // An exception from the verifier counts as failed verification. The Status may
                // hold entries the verifier added before throwing.
                return verifier(absolutePath, status);
            }
            catch (Exception e)
            {
                Tracer.Error(SENDER, e, LogHelper.CreateLogMessage(logMsgContext, "Unexpected exception while verifying resource. (path=<" + absolutePath + ">)"));
            }
            return false;
        }
        #endregion

        #region Privates
        /// <summary>
        /// Sync root for checking files.
        /// </summary>
        private object m_FileCheckSyncRoot;

        /// <summary>
        /// Sync root for consumer management.
        /// </summary>
        private object m_ConsumerSyncRoot;
        #endregion
    }
}
