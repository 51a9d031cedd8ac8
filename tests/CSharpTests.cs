/*
 * xUnit tests that pin down the DormeTix.CSharp helpers. They cover FileManager's results and
 * exceptions on Linux files, file name splitting, number parsing, string joining, Compare's
 * change-only setters, and the null-or-empty checks of collections.
 */
using System.Text;
using DormeTix.CSharp.System;
using DormeTix.CSharp.System.Collections;
using DormeTix.CSharp.System.Collections.Generic;
using DormeTix.CSharp.System.IO;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Tests in the same xUnit collection run one after another, not in parallel.
    /// </summary>
    [Collection("Files")]
    public class CSharpTests
    {
        [Fact]
        public async Task FileManager_WritesReadsCopiesAndDeletes()
        {
            var directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var file = Path.Combine(directory, "a.txt");
            var copy = Path.Combine(directory, "b.txt");
            FileManager.CreateDirectory(directory);

            Assert.True(await FileManager.WriteAsync(file, "héllo", FileMode.Create));
            Assert.True(await FileManager.CopyToAsync(file, copy));
            // ReadToString is expected to end each line with \n.
            Assert.StartsWith("héllo\n", FileManager.ReadToString(copy));
            // Copying onto an existing file gives false rather than overwriting.
            Assert.False(await FileManager.CopyToAsync(file, copy));
            var binary = new byte[] { 0xff, 0x00, 0xfe, 0x0a };
            File.WriteAllBytes(file, binary);
            Assert.True(await FileManager.CopyToAsync(file, copy + ".bin"));
            Assert.Equal(binary, File.ReadAllBytes(copy + ".bin"));
            // Failed writes give false: CreateNew on an existing file, and /dev/full, which
            // rejects writes for lack of space.
            Assert.False(FileManager.Write(file, "x", FileMode.CreateNew));
            Assert.False(FileManager.Write("/dev/full", new string('x', 100000)));
            Assert.False(await FileManager.WriteAsync("/dev/full", new string('x', 100000), FileMode.Create));
            // Reading /proc/self/mem from offset 0 fails, and ReadToString must give an empty
            // string instead of throwing.
            Assert.Equal("", FileManager.ReadToString("/proc/self/mem"));
            // Failed operations must leave no handle open; /proc/self/mem shows in link targets
            // under the process id.
            Assert.DoesNotContain("/dev/full", OpenFiles());
            Assert.DoesNotContain($"/proc/{Environment.ProcessId}/mem", OpenFiles());
            Assert.True(FileManager.DeleteFile(copy));
            Assert.False(FileManager.DeleteFile(copy));

            // The directory still holds a.txt and b.txt.bin, so TryDeleteDirectory must remove a
            // non-empty directory.
            Assert.True(await FileManager.TryDeleteDirectory(directory));
            Assert.False(FileManager.DeleteDirectory(directory));
            Assert.Empty(FileManager.Read(file));
            await Assert.ThrowsAsync<FileNotFoundException>(() => FileManager.ReadToEndAsync(file));
            // Assert.ThrowsAsync checks the exact type, so a null path must throw
            // ArgumentException itself.
            await Assert.ThrowsAsync<ArgumentException>(() => FileManager.TryDeleteDirectory(null));
        }

        internal static string[] OpenFiles() => Directory.GetFileSystemEntries("/proc/self/fd").Select(fd => new FileInfo(fd).LinkTarget).ToArray();

        /// <summary>
        /// Only the last dot splits: b.tar.gz gives b.tar and gz; no dot gives a null extension.
        /// </summary>
        [Theory]
        [InlineData("/a/b.tar.gz", "b.tar", "gz")]
        [InlineData("/a/b", "b", null)]
        [InlineData("", "", null)]
        public void FileManager_SplitsFileNames(string path, string name, string extension)
        {
            Assert.Equal(name, FileManager.GetFileNameWithoutExtension(path));
            Assert.Equal(extension, FileManager.GetFileExtensionName(path));
        }

        /// <summary>
        /// Spaces are dropped first, so " 1 2 " is 12; invalid text for the type gives 0, so " 2.5
        /// " is 0 as int.
        /// </summary>
        [Theory]
        [InlineData(" 1 2 ", 12, 12f)]
        [InlineData(" 2.5 ", 0, 2.5f)]
        [InlineData("1x", 0, 0f)]
        public void StringExtension_IgnoresSpaces_AndGivesZeroForNonNumbers(string text, int number, float real)
        {
            Assert.Equal(number, text.ToInt());
            Assert.Equal(real, text.ToFloat());
        }

        [Fact]
        public void StringExtension_AppendsNonEmptyStrings()
        {
            // Combine skips null and empty entries and gives "" for a null array.
            Assert.Equal("ab", new[] { "a", null, "", "b" }.Combine());
            Assert.Equal("", ((string[])null).Combine());
            var builder = new StringBuilder("x");
            builder.AppendAll("y", null, "z");
            Assert.Equal("xyz", builder.ToString());
            Assert.True(new int[0].IsNullOrEmpty());
        }

        [Fact]
        public void Compare_AssignsOnlyChangedValues()
        {
            int number = 1;
            Assert.False(Compare.SetStruct(ref number, 1));
            Assert.True(Compare.SetStruct(ref number, 2));
            string text = "a";
            // SetObject compares by equality, so an equal new string is no change;
            // SetObjectNonNull refuses null and leaves text as a.
            Assert.False(Compare.SetObject(ref text, new string('a', 1)));
            Assert.False(Compare.SetObjectNonNull(ref text, null));
            Assert.True(Compare.SetObject(ref text, null));
            Assert.Null(text);
        }

        [Fact]
        public void Collections_TellNullMissingAndEmpty()
        {
            // Null value, missing key and null dictionary all count as null or empty.
            var dic = new Dictionary<string, string> { ["a"] = "x", ["n"] = null };
            Assert.False(dic.IsNullOrEmpty("a"));
            Assert.True(dic.IsNullOrEmpty("n"));
            Assert.True(dic.IsNullOrEmpty("missing"));
            Assert.True(((Dictionary<string, string>)null).IsNullOrEmpty("a"));
            Assert.True(new Queue<int>().IsNullOrEmpty());
            Assert.True(((List<int>)null).IsNullOrEmpty());

            var map = new MultiKeyDictionary<string, int, string>();
            map["a", 1] = "x";
            map.Add("a", 2, null);
            // Values is expected in insertion order, with null kept.
            Assert.Equal(new[] { "x", null }, map.Values);
            Assert.True(map.ContainsValue(null));
            Assert.True(map.IsNullOrEmpty("a", 2));
            map.Remove("a", 1);
            map.Remove("a", 2);
            // Removing both entries under a must remove the outer key too.
            Assert.False(map.ContainsKey("a"));

            var cube = new MultiKeyDictionary<int, int, int, string>();
            cube.Add(1, 2, 3, "v");
            Assert.Equal("v", cube[1, 2, 3]);
            Assert.Equal(new[] { "v" }, cube.Values);
            Assert.False(cube.IsNullOrEmpty(1, 2, 3));
            cube.Remove(1, 2, 3);
            Assert.Empty(cube);
        }
    }
}
