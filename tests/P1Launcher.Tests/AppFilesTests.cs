/*
 * Tests the shared file list type against real files in a temporary folder: building lists from
 * folders, writing them as text and reading them back, and comparing a local list with the
 * server's to find files to fetch and remove. Each test instance gets its own folder, named with a
 * fresh GUID, and Dispose deletes it with everything under it.
 */
using System;
using System.IO;
using System.Linq;
using Shared;
using Xunit;

namespace P1Launcher.Tests
{
    public class AppFilesTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "p1launcher-tests-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }

        void Write(string relative, string text)
        {
            var path = Path.Combine(root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            // Every file gets the same write time, so changed.txt in the compare test differs from
            // its local copy only in content and length.
            File.SetLastWriteTime(path, new DateTime(2026, 1, 2, 3, 4, 6));
        }

        [Fact]
        public void ListRoundTripsThroughTextAndScansNestedFoldersOnlyWhenRecursive()
        {
            Write(Path.Combine("dir", "top.txt"), "top");
            Write(Path.Combine("dir", "sub folder", "nested.bin"), "nested file");
            var dir = Path.Combine(root, "dir");

            Assert.Equal(new[] { "top.txt" }, AppFiles.FromPath(dir, false).Files.Select(x => x.File));
            // A trailing separator on the root must give the same relative names as the bare path.
            Assert.Equal(new[] { "top.txt" }, AppFiles.FromPath(dir + Path.DirectorySeparatorChar, false).Files.Select(x => x.File));

            // Without the flag, the scan also takes nested folders, as the nested file read back
            // below shows.
            var list = AppFiles.FromPath(dir);
            // A non-zero CompressedLength checks that this field survives the text form too.
            list.GetFile("top.txt").CompressedLength = 123;
            var read = AppFiles.FromString(list.ToString());

            Assert.Equal(2, read.Files.Length);
            foreach (var file in list.Files)
            {
                var back = read.GetFile(file.File);
                Assert.NotNull(back);
                Assert.Equal(file.Hash, back.Hash);
                Assert.Equal(file.Length, back.Length);
                Assert.Equal(file.LastModified, back.LastModified);
                Assert.Equal(file.CompressedLength, back.CompressedLength);
            }
            Assert.NotNull(read.GetFile(Path.Combine("sub folder", "nested.bin")));
            // A folder that doesn't exist gives an empty list rather than an exception.
            Assert.Empty(AppFiles.FromPath(Path.Combine(root, "missing")).Files);
        }

        [Fact]
        public void CompareFindsNewChangedAndRemovedFilesAsTheLauncherDoes()
        {
            Write(Path.Combine("server", "same.txt"), "same");
            Write(Path.Combine("server", "changed.txt"), "new content");
            Write(Path.Combine("server", "new.txt"), "new");
            Write(Path.Combine("local", "same.txt"), "same");
            Write(Path.Combine("local", "changed.txt"), "old");
            Write(Path.Combine("local", "gone.txt"), "gone");

            var local = AppFiles.FromPath(Path.Combine(root, "local"));
            // The server list goes through ToString and FromString, the same text form the
            // download server sends to the launcher.
            var server = AppFiles.FromString(AppFiles.FromPath(Path.Combine(root, "server")).ToString());

            string[] removed;
            var update = AppFiles.Compare(local, server, out removed);

            // The result is sorted because Compare's order isn't asserted; same.txt is equal in
            // both lists and is left out.
            Assert.Equal(new[] { "changed.txt", "new.txt" }, update.OrderBy(x => x));
            Assert.Equal(new[] { "gone.txt" }, removed);
            Assert.Equal(update, AppFiles.Compare(local, server));
        }

        [Fact]
        public void LineWithFewerThanFourFieldsThrows()
        {
            Assert.ThrowsAny<Exception>(() => AppFiles.FromString("a.txt>HASH>133000000000000000\r\n"));
        }
    }
}
