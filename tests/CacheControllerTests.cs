/*
 * Tests CacheController against real directories under a temp root that is unique to each test
 * instance. Each test builds source trees with Source, gets them through GetResource or
 * GetFileSet, and checks three things: the result code, the returned path and the copy the
 * controller is expected to place at cache/resources/<id>. xUnit creates a new instance for each
 * test, so every test has its own m_Root, and Dispose deletes it afterwards. Verifier delegates
 * passed to the controller count calls or force failures. One test lowers the controller's private
 * size limit by reflection to make it sweep.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.UltraCam.Core.Managed;
using Microsoft.UltraCam.UltraMap.Framework.CommonCore;
using Microsoft.UltraCam.UltraMap.Framework.Resources;
using Xunit;

namespace Microsoft.UltraCam.UltraMap.Framework.Node.Tests
{
    public class CacheControllerTests : IDisposable
    {
        /// <summary>
        /// Id is a new Guid for each instance, so two objects for the same directory are separate
        /// resources to the cache; a test reuses one instance wherever it expects the same copy.
        /// </summary>
        private class DirectoryResource : IPath
        {
            public DirectoryResource(string directory) { FullPath = directory; }
            public Guid Id { get; } = Guid.NewGuid();
            public string FullPath { get; private set; }
        }

        /// <summary>
        /// Adds the IFilePath members; for such a resource the tests expect GetResource to return
        /// the file inside the cached directory, not the directory itself.
        /// </summary>
        private class FileResource : DirectoryResource, IFilePath
        {
            public FileResource(string directory, string fileName) : base(directory) { FileName = fileName; }
            public string FileName { get; private set; }
            public string FilePath { get { return Path.Combine(FullPath, FileName); } }
        }

        /// <summary>
        /// A GUID folder per test instance, so runs do not share cache or source files.
        /// </summary>
        private readonly string m_Root = Path.Combine(Path.GetTempPath(), "umnode-tests", Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Verifier that accepts every copy, for tests that do not look at verification.
        /// </summary>
        private readonly Func<string, Status, bool> m_Passes = (path, status) => true;

        public void Dispose()
        {
            // Errors are swallowed, so a directory that cannot be deleted does not fail an
            // otherwise passing test.
            try { Directory.Delete(m_Root, true); }
            catch (Exception) { }
        }

        private string Cache { get { return Path.Combine(m_Root, "cache"); } }

        /// <summary>
        /// The location where the tests expect the controller to put a resource's copy:
        /// cache/resources/&lt;Id&gt;. If the controller's layout changes, every assertion built on
        /// this helper changes with it.
        /// </summary>
        private string Copy(IPath resource) { return Path.Combine(Cache, "resources", resource.Id.ToString()); }

        /// <summary>A new source directory holding the given files (name, content, name, content...).</summary>
        private string Source(string name, params string[] files)
        {
            string path = Path.Combine(m_Root, name);
            // Arguments are read in (name, content) pairs, and an odd trailing name is skipped by
            // the i + 1 bound. For example, ("resource", "r.dat", "data", "sub/s.dat", "sub")
            // writes r.dat and sub/s.dat. With no pairs the directory is not created at all.
            for (int i = 0; i + 1 < files.Length; i += 2)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(path, files[i])));
                File.WriteAllText(Path.Combine(path, files[i]), files[i + 1]);
            }
            return path;
        }

        [Fact]
        public void GetResourceCopiesOnceReusesAVerifiedCopyAndCopiesAgainWhenVerificationFails()
        {
            // The second argument is the size limit in GB (see the comment in the next test),
            // which is ample for these small files.
            var cache = new CacheController(Cache, 1);
            var resource = new DirectoryResource(Source("resource", "r.dat", "data", "sub/s.dat", "sub"));
            string copy = Copy(resource), path;
            var verified = new List<string>();

            // The first get copies the resource and verifies the copy once, passing the copy's
            // path to the verifier.
            Assert.Equal(CacheResult.AvailableInCache, cache.GetResource(this, resource, (p, s) => { verified.Add(p); return true; }, out path));
            Assert.Equal(copy, path);
            Assert.Equal(new[] { copy }, verified);
            Assert.Equal("data", File.ReadAllText(Path.Combine(copy, "r.dat")));
            Assert.Equal("sub", File.ReadAllText(Path.Combine(copy, "sub", "s.dat")));

            // A marker in the copy shows whether it was copied again.
            File.WriteAllText(Path.Combine(copy, "r.dat"), "cached");
            // A copy that still verifies is reused without copying again, so the marker text
            // survives.
            Assert.Equal(CacheResult.AvailableInCache, cache.GetResource(this, resource, m_Passes, out path));
            Assert.Equal(copy, path);
            Assert.Equal("cached", File.ReadAllText(Path.Combine(copy, "r.dat")));

            int calls = 0;
            // calls++ > 0 fails on the first call (0 > 0) and passes on the second. The test
            // therefore expects one recopy after the failed check, which gives 2 calls and
            // restores "data".
            Assert.Equal(CacheResult.AvailableInCache, cache.GetResource(this, resource, (p, s) => calls++ > 0, out path));
            Assert.Equal(copy, path);
            Assert.Equal(2, calls);
            Assert.Equal("data", File.ReadAllText(Path.Combine(copy, "r.dat")));

            // A copy that never verifies is tried 3 times, then the original is used.
            calls = 0;
            // A verifier that never passes is expected to be called 4 times in all. The controller
            // then returns the original directory with AvailableButFailedInVerification, so
            // changing the retry count changes this number.
            Assert.Equal(CacheResult.AvailableButFailedInVerification, cache.GetResource(this, resource, (p, s) => { calls++; return false; }, out path));
            Assert.Equal(resource.FullPath, path);
            Assert.Equal(4, calls);
        }

        [Fact]
        public void ResourceLargerThanTheCacheOrMissingIsNotCached()
        {
            // 0 GB is 0 MB; sizes count in whole MB (truncated), so the resource must have at least 1 MB.
            var cache = new CacheController(Cache, 0);
            // Source with no file pairs does not create the directory, so it is created on the
            // next line.
            string source = Source("large");
            Directory.CreateDirectory(source);
            // 1 << 20 is 1,048,576 bytes, exactly 1 MB: the smallest size that counts as one whole
            // MB and so exceeds the 0 MB limit.
            File.WriteAllBytes(Path.Combine(source, "large.dat"), new byte[1 << 20]);
            var large = new DirectoryResource(source);
            string path;

            // A resource too large for the cache is used from its original path and no copy is
            // made.
            Assert.Equal(CacheResult.AvailableButFailedInVerification, cache.GetResource(this, large, m_Passes, out path));
            Assert.Equal(source, path);
            Assert.False(Directory.Exists(Copy(large)));

            // A source directory that does not exist gives NotAvailable.
            Assert.Equal(CacheResult.NotAvailable, cache.GetResource(this, new DirectoryResource(Path.Combine(m_Root, "missing")), m_Passes, out path));
        }

        [Fact]
        public void SweepDeletesCachedResourcesNotInUseAndKeepsUsedOnesUntilReleased()
        {
            var cache = new CacheController(Cache, 1);
            var used = new DirectoryResource(Source("used", "u.dat", "u"));
            var released = new DirectoryResource(Source("released", "r.dat", "r"));
            var next = new DirectoryResource(Source("next", "n.dat", "n"));
            object first = new object(), second = new object();
            string path;
            // Two different owner objects hold 'used', while 'released' is held by first only and
            // then released. The test treats use as counted per owner.
            Assert.Equal(CacheResult.AvailableInCache, cache.GetResource(first, used, m_Passes, out path));
            Assert.Equal(CacheResult.AvailableInCache, cache.GetResource(second, used, m_Passes, out path));
            Assert.Equal(CacheResult.AvailableInCache, cache.GetResource(first, released, m_Passes, out path));
            cache.ReleaseResource(first, released);
            // A folder whose name is not a resource id; the test expects sweeps to leave it alone.
            Directory.CreateDirectory(Path.Combine(Cache, "resources", "not-a-resource"));

            // A maximum of 0 MB (set by reflection instead of filling 1 GB) makes every further get sweep the cache.
            typeof(CacheController).GetField("m_MaxCacheSizeInMB", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(cache, 0);
            // Each call asks for 'next', which is expected to fall back to its original path. The
            // assertions after each call look only at what the sweep left of the other copies.
            Func<bool> sweep = () => cache.GetResource(first, next, m_Passes, out path) == CacheResult.AvailableButFailedInVerification && path == next.FullPath;

            Assert.True(sweep());
            Assert.False(Directory.Exists(Copy(released)));
            // 'used' is still held by both owners, so its copy survives the sweep.
            Assert.True(Directory.Exists(Copy(used)));
            Assert.True(Directory.Exists(Path.Combine(Cache, "resources", "not-a-resource")));

            cache.ReleaseResource(first, used);
            Assert.True(sweep());
            // One owner still holds 'used', which is enough to keep its copy.
            Assert.True(Directory.Exists(Copy(used)));

            cache.ReleaseResource(second, used);
            Assert.True(sweep());
            // With no owner left, the next sweep deletes the copy.
            Assert.False(Directory.Exists(Copy(used)));
        }

        [Fact]
        public void FilePathGetReturnsTheFileInsideTheCachedDirectory()
        {
            var cache = new CacheController(Cache, 1);
            var file = new FileResource(Source("files", "a.txt", "A", "b.txt", "B"), "a.txt");
            string expected = Path.Combine(Copy(file), "a.txt"), path;

            // Overload without a verifier. The assertions show that only the named file is copied:
            // b.txt is not copied.
            Assert.Equal(CacheResult.AvailableInCache, cache.GetResource(this, file, out path));
            Assert.Equal(expected, path);
            Assert.Equal("A", File.ReadAllText(path));
            Assert.False(File.Exists(Path.Combine(Copy(file), "b.txt")));

            // The built-in verifier checks that the file is in the cached directory.
            File.Delete(expected);
            // Because the file is missing, the built-in check fails and the get copies the file
            // again.
            Assert.Equal(CacheResult.AvailableInCache, cache.GetResource(this, file, out path));
            Assert.True(File.Exists(expected));
        }

        [Fact]
        public void GetFileSetCachesTheFilesOfTheSetAndReturnsItsLocalRoot()
        {
            var cache = new CacheController(Cache, 1);
            string root = Source("set", "x.txt", "X", "d/y.txt", "Y", "z.txt", "Z");
            var set = new FileSetEntity(Guid.NewGuid(), root, new[] { "x.txt", "d/y.txt" });
            FileSetEntity local;

            // The copy of a file set lives under the set's Id and holds only the listed files,
            // keeping their subfolders. The returned entity keeps Id and FileNames but points
            // RootPath at the copy, while the input set keeps its root.
            Assert.Equal(CacheResult.AvailableInCache, cache.GetFileSet(this, set, m_Passes, out local));
            string copy = Path.Combine(Cache, "resources", set.Id.ToString());
            Assert.Equal(copy, local.RootPath);
            Assert.Equal(set.Id, local.Id);
            Assert.Equal(set.FileNames, local.FileNames);
            Assert.Equal(root, set.RootPath);
            Assert.Equal("X", File.ReadAllText(Path.Combine(copy, "x.txt")));
            Assert.Equal("Y", File.ReadAllText(Path.Combine(copy, "d", "y.txt")));
            Assert.False(File.Exists(Path.Combine(copy, "z.txt")));
        }
    }
}
