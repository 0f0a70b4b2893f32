/*
 * Tests that bundle synchronization into a temporary folder deletes, keeps, updates and downloads
 * files as the bundle's three filters direct, and that it refuses a directory escaping that
 * folder. The test class is its own synchronizer callback. Each start event records that pass's
 * total download size in a list. Progress and rollback events move one shared net byte count,
 * updated under a lock on that list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LauncherLoaderWinForms.Network.API;
using LauncherLoaderWinForms.Network.Bundle;
using Xunit;

namespace LauncherLoaderWinForms.Tests
{
    public class BundleSynchronizerTest : IBundleSynchronizerCallback
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder path. The
        /// folder itself is only created by the first Write or by the synchronizer.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "bundle-test-" + Guid.NewGuid());
        private readonly List<long> _totals = new List<long>();
        /// <summary>
        /// Net bytes reported: every added amount minus every rolled-back amount, across all
        /// passes.
        /// </summary>
        private long _downloaded;

        [Fact]
        public void DeletesKeepsUpdatesAndDownloadsAsTheFiltersSay()
        {
            // The served copy of the bundle, used to compare expected contents against what lands
            // in the folder.
            string served = LoaderProcess.Served("bundle-prostocraft");
            Write("options.txt", "changed by the user");
            Write("version.txt", "an old version");
            Write("extra.txt", "not in the bundle");
            Write("saves/world.dat", "a save");
            Write("notes-1.txt", "a note");
            BundleIndex index = LauncherAPI.GetBundle("prostocraft").Index;

            // Going by the assertions below, the first filter lets files survive that the bundle
            // lacks. The second keeps the user's options.txt unchanged, and the third leaves mods
            // created but empty. The first filter's text mixes CRLF and LF endings, ends with a
            // newline and uses both * and ? wildcards.
            Synchronize(new Bundle("prostocraft", index, new BundleFileFilter("saves/*\r\nnotes-?.txt\n"),
                new BundleFileFilter("options.txt"), new BundleFileFilter("mods/*")));

            Assert.Equal("changed by the user", Read("options.txt"));
            Assert.Equal(File.ReadAllText(Path.Combine(served, "version.txt")), Read("version.txt"));
            Assert.False(File.Exists(Path.Combine(_dir, "extra.txt")));
            Assert.Equal("a save", Read("saves/world.dat"));
            Assert.Equal("a note", Read("notes-1.txt"));
            Assert.True(Directory.Exists(Path.Combine(_dir, "mods")));
            Assert.False(File.Exists(Path.Combine(_dir, "mods", "example-mod.jar")));
            // Only version.txt needed fetching on this pass, so exactly one start event arrived,
            // with that file's served size.
            Assert.Equal(new List<long> { new FileInfo(Path.Combine(served, "version.txt")).Length }, _totals);

            // With all three filters empty nothing is protected: options.txt is overwritten, the
            // mod is downloaded and notes-1.txt, absent from the bundle, is deleted.
            Synchronize(new Bundle("prostocraft", index, new BundleFileFilter(""), new BundleFileFilter(""), new BundleFileFilter("")));

            Assert.Equal(File.ReadAllText(Path.Combine(served, "options.txt")), Read("options.txt"));
            Assert.Equal(File.ReadAllText(Path.Combine(served, "mods", "example-mod.jar")), Read("mods/example-mod.jar"));
            Assert.False(File.Exists(Path.Combine(_dir, "notes-1.txt")));
            // Net progress over both passes equals the two announced totals, so any rolled-back
            // bytes were made up again.
            Assert.Equal(_totals[0] + _totals[1], _downloaded);
        }

        [Fact]
        public void RefusesADirectoryOutsideTheBaseFolder()
        {
            var index = new BundleIndex();
            // A directory entry that climbs out of the base folder with ..; the synchronizer must
            // throw IOException rather than create it beside the folder.
            index.Dirs.Add("../escaped");
            var filter = new BundleFileFilter("");

            Assert.Throws<IOException>(() => Synchronize(new Bundle("prostocraft", index, filter, filter, filter)));
            Assert.False(Directory.Exists(Path.Combine(Path.GetDirectoryName(_dir), "escaped")));
        }

        private void Synchronize(Bundle bundle)
        {
            BundleSynchronizer.SynchronizeBundle(bundle, _dir, this);
        }

        private void Write(string path, string text)
        {
            string file = Path.Combine(_dir, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
        }

        private string Read(string path)
        {
            return File.ReadAllText(Path.Combine(_dir, path));
        }

        void IBundleSynchronizerCallback.OnDownloadStart(long totalSize)
        {
            _totals.Add(totalSize);
        }

        void IBundleSynchronizerCallback.AddProgress(long bytes)
        {
            // Progress and rollback both change the same count, so they share one lock.
            lock (_totals)
                _downloaded += bytes;
        }

        void IBundleSynchronizerCallback.RollbackProgress(long bytes)
        {
            lock (_totals)
                _downloaded -= bytes;
        }
    }
}
