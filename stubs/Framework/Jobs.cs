// Stand-in for the UltraMap framework: the resource cache's interface, file sets and batches of a job (CommonCore, Core.Jobs.Data).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Microsoft.UltraCam.Core.Managed;
using Microsoft.UltraCam.UltraMap.Framework.CommonCore;
using IPath = Microsoft.UltraCam.UltraMap.Framework.Resources.IPath;
using IFilePath = Microsoft.UltraCam.UltraMap.Framework.Resources.IFilePath;

namespace Microsoft.UltraCam.UltraMap.Framework.CommonCore
{
    public enum CacheResult { NotAvailable, AvailableInCache, AvailableButFailedInVerification }

    /// <summary>The node's local resource cache, handed to the task plug-ins.</summary>
    public interface ICache
    {
        CacheResult GetResource(object consumer, IPath resourcePath, Func<string, Status, bool> verifier, out string absolutePath);
        CacheResult GetResource(object consumer, IFilePath resourceFilePath, out string absolutePath);
        CacheResult GetFileSet(object consumer, FileSetEntity entity, Func<string, Status, bool> verifier, out FileSetEntity localEntity);
        void ReleaseResource(object consumer, IPath resourcePath);
        void ReleaseResource(object consumer, FileSetEntity fileSet);
        void ReleaseFileSet(object consumer, FileSetEntity fileSet);
    }

    /// <summary>A set of files (names relative to RootPath).</summary>
    [DataContract]
    public class FileSetEntity
    {
        public FileSetEntity(Guid id, string rootPath, IEnumerable<string> fileNames)
        {
            Id = id;
            RootPath = rootPath;
            m_FileNames = fileNames.ToList();
        }

        public FileSetEntity(FileSetEntity other) : this(other.Id, other.RootPath, other.FileNames) { }

        [DataMember] private List<string> m_FileNames;

        [DataMember] public Guid Id { get; private set; }
        [DataMember] public string RootPath { get; set; }

        public IEnumerable<string> FileNames { get { return m_FileNames; } }
    }
}

namespace Microsoft.UltraCam.UltraMap.Framework.Core.Jobs.Data
{
    /// <summary>A batch of a job's output file sets.</summary>
    [DataContract]
    public class BatchEntity
    {
        public BatchEntity(Guid id, int jobId, IEnumerable<Guid> fileSetIds)
        {
            Id = id;
            JobId = jobId;
            FileSetIds = fileSetIds.ToList();
        }

        [DataMember] public Guid Id { get; private set; }
        [DataMember] public int JobId { get; private set; }
        [DataMember] public List<Guid> FileSetIds { get; private set; }
    }

    /// <summary>
    /// The committed file sets and batches of a job, kept as one XML file each under &lt;jobDestinationPath&gt;/_jobdata.
    /// </summary>
    public static class JobDataSetFileControl
    {
        private static readonly object s_SyncRoot = new object();

        public static void AddFileSets(string jobDestinationPath, IEnumerable<FileSetEntity> entities)
        {
            foreach (FileSetEntity entity in entities)
                Write(FileSetFolder(jobDestinationPath), entity.Id, entity);
        }

        public static void AddBatches(string jobDestinationPath, IEnumerable<BatchEntity> entities)
        {
            foreach (BatchEntity entity in entities)
                Write(BatchFolder(jobDestinationPath), entity.Id, entity);
        }

        public static IEnumerable<BatchEntity> GetOutputBatches(int jobId, string jobDestinationPath)
        {
            return Read<BatchEntity>(BatchFolder(jobDestinationPath)).Where(b => b.JobId == jobId).ToList();
        }

        /// <summary>The job's file sets with the given ids; all of them when no id is given.</summary>
        public static IEnumerable<FileSetEntity> GetFileSets(string jobDestinationPath, List<Guid> fromInputRepository, List<Guid> fromOutputRepository)
        {
            var ids = (fromInputRepository ?? new List<Guid>()).Concat(fromOutputRepository ?? new List<Guid>()).ToList();
            return Read<FileSetEntity>(FileSetFolder(jobDestinationPath)).Where(f => ids.Count == 0 || ids.Contains(f.Id)).ToList();
        }

        private static string FileSetFolder(string jobDestinationPath) { return Path.Combine(jobDestinationPath, "_jobdata", "filesets"); }

        private static string BatchFolder(string jobDestinationPath) { return Path.Combine(jobDestinationPath, "_jobdata", "batches"); }

        private static void Write<T>(string directory, Guid id, T entity)
        {
            lock (s_SyncRoot)
            {
                Directory.CreateDirectory(directory);
                using (var stream = File.Create(Path.Combine(directory, id + ".xml")))
                    new DataContractSerializer(typeof(T)).WriteObject(stream, entity);
            }
        }

        private static List<T> Read<T>(string directory)
        {
            var entities = new List<T>();
            lock (s_SyncRoot)
            {
                if (!Directory.Exists(directory))
                    return entities;
                foreach (string file in Directory.GetFiles(directory, "*.xml").OrderBy(File.GetLastWriteTimeUtc))
                {
                    using (var stream = File.OpenRead(file))
                        entities.Add((T)new DataContractSerializer(typeof(T)).ReadObject(stream));
                }
            }
            return entities;
        }
    }
}
