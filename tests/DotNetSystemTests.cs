/*
 * Checks the library's helper types: Compare setters that report whether they changed a value,
 * string and collection extensions, dictionaries keyed by two or three keys, SimpleFileSystem and
 * the static Log. Most SimpleFileSystem failures are asserted as false, empty or null results,
 * with ReadToEndAsync and an empty TryDeleteDirectory path as the exceptions. The test also checks
 * that failed writes and reads leave no file open.
 */
using Xunit;
using DormeTix.DotNet.System;
using DormeTix.DotNet.System.Collections;
using DormeTix.DotNet.System.Collections.Generic;
using DormeTix.DotNet.System.IO;

namespace Tests
{
    /// <summary>
    /// Placing the class in the Files collection keeps it from running in parallel with other
    /// classes in that collection.
    /// </summary>
    [Collection("Files")]
    public class DotNetSystemTests
    {
        [Fact]
        public void Compare_AssignsOnlyChangedValues()
        {
            int number = 1;
            // SetStruct writes only when the value differs, and it returns whether it wrote.
            Assert.False(Compare.SetStruct(ref number, 1));
            Assert.True(Compare.SetStruct(ref number, 2));
            Assert.Equal(2, number);

            string text = null;
            Assert.False(Compare.SetObject(ref text, null));
            Assert.True(Compare.SetObject(ref text, "a"));
            // A different string instance with the same content counts as unchanged, so the
            // comparison is by value.
            Assert.False(Compare.SetObject(ref text, new string('a', 1)));
            // SetObjectNonNull ignores null and keeps the old value.
            Assert.False(Compare.SetObjectNonNull(ref text, null));
            Assert.Equal("a", text);
            // Plain SetObject accepts null and reports it as a change.
            Assert.True(Compare.SetObject(ref text, null));
            Assert.Null(text);
        }

        /// <summary>
        /// Spaces anywhere are dropped before parsing, so " 1 2 " reads as 12. A decimal gives 0 as
        /// an int but parses as a float, and any other character makes both results 0.
        /// </summary>
        [Theory]
        [InlineData(" 1 2 ", 12, 12f)]
        [InlineData("-7", -7, -7f)]
        [InlineData(" 2.5 ", 0, 2.5f)]
        [InlineData("1x", 0, 0f)]
        [InlineData("", 0, 0f)]
        public void StringExtension_IgnoresSpaces_AndGivesZeroForNonNumbers(string text, int number, float real)
        {
            Assert.Equal(number, text.ToInt());
            Assert.Equal(real, text.ToFloat());
        }

        [Fact]
        public void ArrayExtension_CombinesNonEmptyStrings()
        {
            // Combine joins the elements in order and skips null and empty ones. A null array
            // gives an empty string.
            Assert.Equal("ab", new[] { "a", null, "", "b" }.Combine());
            Assert.Equal("", ((string[])null).Combine());
            Assert.True(new int[0].IsNullOrEmpty());
            Assert.False(new[] { 0 }.IsNullOrEmpty());
        }

        [Fact]
        public void CollectionExtensions_TellNullMissingAndEmpty()
        {
            // A key mapped to null counts as empty, the same as a missing key, a null key or a
            // null dictionary.
            var dic = new Dictionary<string, string> { ["a"] = "x", ["n"] = null };
            Assert.False(dic.IsNullOrEmpty("a"));
            Assert.True(dic.IsNullOrEmpty("n"));
            Assert.True(dic.IsNullOrEmpty("missing"));
            Assert.True(dic.IsNullOrEmpty(null));
            Assert.True(((Dictionary<string, string>)null).IsNullOrEmpty("a"));
            Assert.True(new Dictionary<int, int>().IsNullOrEmpty());
            Assert.True(new Queue<int>().IsNullOrEmpty());
            Assert.True(((List<int>)null).IsNullOrEmpty());
            Assert.False(new List<int> { 1 }.IsNullOrEmpty());
        }

        [Fact]
        public void MultiKeyDictionary_RemovesOuterKeyWithItsLastInnerKey()
        {
            var map = new MultiKeyDictionary<string, int, string>();
            map["a", 1] = "x";
            map.Add("a", 2, null);
            map.Add("b", 1, "y");

            // Values come out in insertion order and include the null value.
            Assert.Equal(new[] { "x", null, "y" }, map.Values);
            Assert.True(map.ContainsValue("y"));
            Assert.False(map.ContainsValue("z"));
            Assert.False(map.IsNullOrEmpty("a", 1));
            // IsNullOrEmpty is true for a stored null value as well as for a missing key pair.
            Assert.True(map.IsNullOrEmpty("a", 2));
            Assert.True(map.IsNullOrEmpty("c", 1));

            // Removing (a,1) leaves (a,2), so outer key a stays. Removing b's only inner key also
            // removes b.
            map.Remove("a", 1);
            Assert.True(map.ContainsKey("a"));
            map.Remove("b", 1);
            Assert.False(map.ContainsKey("b"));

            var cube = new MultiKeyDictionary<int, int, int, string>();
            cube[1, 2, 3] = "v";
            cube.Add(1, 2, 4, "w");
            Assert.Equal(new[] { "v", "w" }, cube.Values);
            Assert.False(cube.IsNullOrEmpty(1, 2, 3));
            Assert.True(cube.IsNullOrEmpty(1, 9, 3));
            // Once both innermost keys are gone, the emptied inner levels go too, and the whole
            // dictionary is empty.
            cube.Remove(1, 2, 3);
            cube.Remove(1, 2, 4);
            Assert.Empty(cube);
        }

        [Fact]
        public async Task SimpleFileSystem_WritesReadsCopiesAndDeletes()
        {
            var directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var file = Path.Combine(directory, "sub", "a.txt");
            var copy = Path.Combine(directory, "b.txt");
            SimpleFileSystem.CreateDirectory(Path.Combine(directory, "sub"));

            // Write appends a newline, as the read-back shows, and non-ASCII text round-trips.
            Assert.True(SimpleFileSystem.Write(file, "héllo"));
            Assert.Equal("héllo\n", SimpleFileSystem.ReadToString(file));
            Assert.True(await SimpleFileSystem.CopyToAsync(file, copy));
            Assert.StartsWith("héllo\n", await SimpleFileSystem.ReadToEndAsync(copy));
            // Copying onto a file that already exists fails instead of overwriting it.
            Assert.False(await SimpleFileSystem.CopyToAsync(file, copy));
            var binary = new byte[] { 0xff, 0x00, 0xfe, 0x0a };
            File.WriteAllBytes(file, binary);
            // A copy keeps bytes that are not valid text, such as 0xFF and 0xFE, unchanged.
            Assert.True(await SimpleFileSystem.CopyToAsync(file, copy + ".bin"));
            Assert.Equal(binary, File.ReadAllBytes(copy + ".bin"));
            // CreateNew on an existing file fails in both the async and the sync writer.
            Assert.False(await SimpleFileSystem.WriteAsync(file, "x", FileMode.CreateNew));
            Assert.False(SimpleFileSystem.Write(file, "x", FileMode.CreateNew));
            Assert.False(SimpleFileSystem.Write("", "x"));
            // Writes to /dev/full fail for lack of space, and both writers return false.
            Assert.False(SimpleFileSystem.Write("/dev/full", new string('x', 100000)));
            Assert.False(await SimpleFileSystem.WriteAsync("/dev/full", new string('x', 100000), FileMode.Create));
            // Reading this process's memory file gives an empty string.
            Assert.Equal("", SimpleFileSystem.ReadToString("/proc/self/mem"));
            // Neither the failed write nor the failed read may leave its file open. /proc/self
            // resolves to the process id, so the second check uses that form.
            Assert.DoesNotContain("/dev/full", CSharpTests.OpenFiles());
            Assert.DoesNotContain($"/proc/{Environment.ProcessId}/mem", CSharpTests.OpenFiles());

            // TryDeleteDirectory reports success again on a directory that is already gone, while
            // DeleteDirectory and DeleteFile return false for missing paths.
            Assert.True(await SimpleFileSystem.TryDeleteDirectory(directory));
            Assert.False(SimpleFileSystem.IsExistDirectory(directory));
            Assert.True(await SimpleFileSystem.TryDeleteDirectory(directory));
            Assert.False(SimpleFileSystem.DeleteDirectory(directory));
            Assert.False(SimpleFileSystem.DeleteFile(file));
            // Reads of a missing file give empty results. ReadToEndAsync is the exception and
            // throws, and TryDeleteDirectory throws on an empty path.
            Assert.Empty(SimpleFileSystem.Read(file));
            Assert.Equal("", SimpleFileSystem.ReadToString(file));
            await Assert.ThrowsAsync<FileNotFoundException>(() => SimpleFileSystem.ReadToEndAsync(file));
            await Assert.ThrowsAsync<ArgumentException>(() => SimpleFileSystem.TryDeleteDirectory(""));
        }

        /// <summary>
        /// Only the last extension is split off, without its dot. A name without an extension gives
        /// a null extension.
        /// </summary>
        [Theory]
        [InlineData("/a/b.tar.gz", "b.tar", "gz")]
        [InlineData("/a/b", "b", null)]
        [InlineData("", "", null)]
        public void SimpleFileSystem_SplitsFileNames(string path, string name, string extension)
        {
            Assert.Equal(name, SimpleFileSystem.GetFileNameWithoutExtension(path));
            Assert.Equal(extension, SimpleFileSystem.GetFileExtensionName(path));
        }
    }

    public class DotNetSystemLogTests
    {
        [Fact]
        public void Log_RaisesEvents_AndSavesDailyFiles()
        {
            var directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // Log is static and shared with other tests, so its settings are saved here and
            // restored in finally, and the GUID picks out this test's own messages.
            var previous = Log.LogDirectoryPath;
            var id = Guid.NewGuid().ToString("N");
            var raised = new List<string>();
            Action<string> debug = message => { lock (raised) raised.Add("D" + message); };
            Action<string> error = message => { lock (raised) raised.Add("E" + message); };
            Log.DebugLogRaised += debug;
            Log.ErrorLogRaised += error;
            Log.LogDirectoryPath = directory;
            // Setting null afterwards leaves the directory in place, since the files are still
            // found there below.
            Log.LogDirectoryPath = null;
            Log.EnableDebugFileSave = true;
            Log.EnableErrorFileSave = true;
            try
            {
                // The null argument leaves an empty slot, so the parts join with single spaces as
                // "id 1  x".
                Log.Show(id, 1, null, "x");
                Log.Error(id, "e");
                // Show with no arguments must not raise a message with an empty body, as the last
                // assertion checks.
                Log.Show();

                // Daily file names use the local date in yyyy-MM-dd form.
                var day = DateTime.Now.ToString("yyyy-MM-dd");
                string[] ours;
                lock (raised) ours = raised.Where(message => message.Contains(id)).ToArray();
                Assert.Equal(2, ours.Length);
                // Each message starts with a [HH:mm:ss.fff] time stamp followed by four spaces.
                // Debug messages reach the debug event and errors reach the error event.
                Assert.Matches(@"^D\[\d\d:\d\d:\d\d\.\d{3}\]    " + id + " 1  x$", ours[0]);
                Assert.EndsWith("]    " + id + " e", ours[1]);
                Assert.StartsWith("E", ours[1]);
                Assert.Contains(id + " 1  x", File.ReadAllText(Path.Combine(directory, $"Debug_{day}.log")));
                Assert.Contains(id + " e", File.ReadAllText(Path.Combine(directory, $"Error_{day}.log")));
                lock (raised) Assert.DoesNotContain(raised, message => message.EndsWith("]    "));
            }
            finally
            {
                Log.DebugLogRaised -= debug;
                Log.ErrorLogRaised -= error;
                Log.EnableDebugFileSave = false;
                Log.EnableErrorFileSave = false;
                Log.LogDirectoryPath = previous;
                Directory.Delete(directory, true);
            }
        }
    }
}
