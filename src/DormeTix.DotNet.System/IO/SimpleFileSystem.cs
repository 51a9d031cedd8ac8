/*
 * Static helpers wrap System.IO calls for directories, files, path parts and file contents, mostly
 * turning a missing path or an I/O failure into a false, empty or null result instead of an
 * exception. The path helpers come in string and FileInfo overloads that build on each other: the
 * name without extension is the file name with the extension's length cut from its end, and the
 * full path is taken from a FileInfo. The Write overloads all funnel into one that defaults to
 * FileMode.Create and UTF-8. TryDeleteDirectory retries a recursive delete with a pause between
 * attempts. The only shared state is two read-only values computed once when the class is first
 * used.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

using StreamReader = System.IO.StreamReader;

namespace DormeTix.DotNet.System.IO
{
    /// <summary>
    /// ファイルの読み書きを補助するメソッドを定義しています。
    /// </summary>
    public static class SimpleFileSystem
    {
        /// <summary>
        /// AppData\Local フォルダのパスを取得します。
        /// </summary>
        public static readonly string PATH_APPDATA_LOCAL = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        /// <summary>
        /// ディレクトリの指定に使用される文字列を取得します。
        /// </summary>
        public static readonly string SEPARATOR = Path.DirectorySeparatorChar.ToString();

        /// <summary>
        /// 指定されたパスにフォルダが存在しているかどうか取得します。
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool IsExistDirectory(string path)
        {
            // Directory.Exists returns false rather than throwing for null, empty or malformed
            // paths, so callers need no argument check first.
            return Directory.Exists(path);
        }

        /// <summary>
        /// 指定されたパスにディレクトリを作成します。
        /// </summary>
        /// <param name="path">作成するディレクトリのパス</param>
        /// <returns>指定したパス下に新しいフォルダを作成して、指定したパス内のディレクトリに関するすべての情報を含むオブジェクト。</returns>
        public static DirectoryInfo CreateDirectory(string path)
        {
            // Directory.CreateDirectory also creates every missing parent, and returns the
            // existing directory's info without error when it is already there.
            return Directory.CreateDirectory(path);
        }

        /// <summary>
        /// 指定されたパスのディレクトリを削除します。
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool DeleteDirectory(string path)
        {
            // Defaults to a recursive delete, so a non-empty directory is removed together with
            // everything inside it.
            return DeleteDirectory(path, true);
        }

        /// <summary>
        /// 指定されたパスのディレクトリを削除し、true が指定されている場合はそのディレクトリ内のすべてのディレクトリとファイルを削除します。
        /// </summary>
        /// <param name="path"></param>
        /// <param name="deleteChild"></param>
        /// <returns></returns>
        public static bool DeleteDirectory(string path, bool deleteChild)
        {
            // ディレクトリが存在しない場合、
            if (!IsExistDirectory(path))
            {
                // 失敗
                return false;
            }

            // With deleteChild false, a non-empty directory makes Directory.Delete throw; nothing
            // here is caught, so false only means the directory did not exist beforehand.
            Directory.Delete(path, deleteChild);

            return true;
        }

        /// <summary>
        /// 指定されたパスのディレクトリを削除を指定回数までトライします。
        /// </summary>
        /// <param name="path">ディレクトリ パスを指定</param>
        /// <param name="tryCount">トライ回数を指定</param>
        /// <param name="delay">失敗時の遅延時間を指定</param>
        /// <returns>削除に成功したかどうか取得します。</returns>
        public static async Task<bool> TryDeleteDirectory(string path, int tryCount = 3, int delay = 30)
        {
            // 引数の確認 完全一致の場合、
            if (string.IsNullOrEmpty(path))
            {
                // 引数が不正であるため例外を送出
                throw new ArgumentException(path);
            }

            // トライ回数が0以下の場合、
            if (tryCount <= 0)
            {
                // 最低でも1回削除を試行
                tryCount = 1;
            }

            // 指定回数がなくなるまで、
            for (int i = 0; i < tryCount; i++)
            {
                // Each attempt checks existence again, so a directory removed by something else
                // between attempts still counts as success. Example with tryCount 3 and delay 30:
                // failures on attempts 1 and 2 each wait 30 ms, and a failure on attempt 3 returns
                // false with no final wait.
                try
                {
                    // この間に削除されている可能性があるため確認、
                    if (Directory.Exists(path))
                    {
                        // The delete is always recursive here, whatever the directory holds.
                        Directory.Delete(path, true);
                    }

                    // 成功
                    return true;
                }
                catch (Exception)
                {
                    // 遅延できる場合、
                    if (i < tryCount - 1 && delay > 0)
                    {
                        // 次チャレンジの前に遅延
                        await Task.Delay(delay);
                    }
                }
            }

            // 最後まで失敗
            return false;
        }

        /// <summary>
        /// 指定したパスのディレクトリ情報を取得します。
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string GetDirectoryName(string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                // Path.GetDirectoryName returns null for a root path, so callers can get null as
                // well as the empty string.
                return Path.GetDirectoryName(path);
            }

            return string.Empty;
        }

        /// <summary>
        /// 指定したパスに含まれるファイルの情報を返します。
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static FileInfo GetFileInfo(string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                // Constructing a FileInfo does not touch the disk, so the file need not exist.
                return new FileInfo(path);
            }

            // Null rather than empty here; GetFullPath relies on this to tell an empty path apart.
            return null;
        }

        /// <summary>
        /// 指定したパスのファイルが存在しているかどうか取得します。
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool IsExistFile(string path)
        {
            // File.Exists returns false for a directory path and for null, rather than throwing.
            return File.Exists(path);
        }

        /// <summary>
        /// 指定したパスのファイルを作成して、返却します。
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static StreamWriter CreateFile(string path)
        {
            // File.CreateText creates or truncates the file and returns a UTF-8 writer that the
            // caller owns and must dispose.
            return File.CreateText(path);
        }

        /// <summary>
        /// 指定したパスのファイルを削除し、取得します。
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool DeleteFile(string path)
        {
            if (!IsExistFile(path))
            {
                // Only a missing file gives false; a file that exists but cannot be deleted makes
                // File.Delete throw to the caller.
                return false;
            }

            File.Delete(path);

            return true;
        }

        /// <summary>
        /// 指定したパスのファイル名を取得します。
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string GetFileName(string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                // Path.GetFileName returns the text after the last separator, which is empty for a
                // path ending in a separator.
                return Path.GetFileName(path);
            }

            return string.Empty;
        }

        /// <summary>
        /// 指定したパスのファイル名を取得します。
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public static string GetFileName(FileInfo info)
        {
            if (info != null)
            {
                return info.Name;
            }

            return string.Empty;
        }

        /// <summary>
        /// 指定したパスの拡張子なしファイル名を取得します。
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string GetFileNameWithoutExtension(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }

            // Example: for "dir/report.tar.gz" the name is "report.tar.gz" and the extension is
            // ".gz", because Path.GetExtension starts at the last period, so 3 characters are cut
            // and "report.tar" is returned.
            var name = GetFileName(path);

            if (string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }

            var extension = GetFileExtension(path);

            if (!string.IsNullOrEmpty(extension))
            {
                return name.Remove(name.Length - extension.Length);
            }

            return name;
        }

        /// <summary>
        /// 指定したパスの拡張子なしファイル名を取得します。
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public static string GetFileNameWithoutExtension(FileInfo info)
        {
            if (info == null)
            {
                // Returns null here, while the string overload returns an empty string for empty
                // input.
                return null;
            }

            var name = GetFileName(info);
            // FileInfo.Extension uses the same last-period rule as Path.GetExtension, so the
            // length subtraction below matches the string overload.
            var extension = GetFileExtension(info);

            if (!string.IsNullOrEmpty(extension))
            {
                return name.Remove(name.Length - extension.Length);
            }

            return name;
        }

        /// <summary>
        /// 指定したパスの拡張子を取得します。
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string GetFileExtension(string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                // Path.GetExtension keeps the leading period and returns an empty string when
                // there is no extension.
                return Path.GetExtension(path);
            }

            return string.Empty;
        }

        /// <summary>
        /// 指定したパスの拡張子を取得します。
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public static string GetFileExtension(FileInfo info)
        {
            if (info != null)
            {
                return info.Extension;
            }

            return string.Empty;
        }

        /// <summary>
        /// ピリオドが含まれない拡張子名を取得します。
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string GetFileExtensionName(string path)
        {
            var extension = GetFileExtension(path);

            if (!string.IsNullOrEmpty(extension))
            {
                // The extension holds only its leading period, so this turns ".txt" into "txt"; a
                // path with no extension gives null, unlike the empty results elsewhere.
                return extension.Replace(".", "");
            }

            return null;
        }

        /// <summary>
        /// 指定したパスのディレクトリを含めた絶対パスを取得します。
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string GetFullPath(string path)
        {
            var info = GetFileInfo(path);

            if (info != null)
            {
                // FullName resolves a relative path against the process's current directory.
                return info.FullName;
            }

            return string.Empty;
        }

        /// <summary>
        /// 指定したパスのファイルの内容をバイナリで取得します。
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static byte[] Read(string path)
        {
            try
            {
                // Only IOException, which includes missing files and folders, becomes an empty
                // array; an empty array can therefore mean either a failed read or a file that is
                // really empty.
                return File.ReadAllBytes(path);
            }
            catch (IOException)
            {
                // Other exceptions, such as UnauthorizedAccessException, still reach the caller.
                return new byte[0];
            }
        }

        /// <summary>
        /// 指定したパスのファイルの内容を文字列で取得します。
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string ReadToString(string path)
        {
            try
            {
                // StreamReader detects the encoding from a byte order mark and otherwise reads
                // UTF-8; the using declaration disposes the reader even when ReadToEnd throws.
                using var reader = new StreamReader(path);
                var result = reader.ReadToEnd();
                reader.Close();

                return result;
            }
            catch (IOException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// 指定したパスのファイルの内容を文字列で非同期として取得します。
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static async Task<string> ReadToEndAsync(string path)
        {
            // 引数の確認 完全一致の場合、
            if (string.IsNullOrEmpty(path))
            {
                // 引数が不正であるため例外を送出
                throw new ArgumentException();
            }

            // ファイルが存在しない場合、
            if (!File.Exists(path))
            {
                // ファイルが存在しないため例外を送出
                throw new FileNotFoundException();
            }

            // Declared outside the try so the catch block can close a reader that was opened
            // before a failure.
            StreamReader reader = null;

            try
            {
                reader = new StreamReader(path);
                // Unlike ReadToString, a bad path or a missing file throws before this point,
                // while any failure during reading, not only IOException, yields an empty string.
                // The existence check and the open are separate steps, so a file removed in
                // between gives an empty string rather than FileNotFoundException.
                var text = await reader.ReadToEndAsync();
                reader.Close();
                return text;
            }
            catch (Exception)
            {
                reader?.Close();

                return string.Empty;
            }
        }

        /// <summary>
        /// 指定したパスのファイルにデータを書き込みます。
        /// </summary>
        /// <param name="path"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public static bool Write(string path, string data)
        {
            // FileMode.Create makes a new file or truncates an existing one.
            return Write(path, data, FileMode.Create);
        }

        /// <summary>
        /// 指定したパスのファイルにデータを書き込みます。
        /// </summary>
        /// <param name="path"></param>
        /// <param name="data"></param>
        /// <param name="mode"></param>
        /// <returns></returns>
        public static bool Write(string path, string data, FileMode mode)
        {
            return Write(path, data, mode, Encoding.UTF8);
        }

        /// <summary>
        /// 指定したパスのファイルにデータを書き込みます。
        /// </summary>
        /// <param name="path"></param>
        /// <param name="data"></param>
        /// <param name="mode"></param>
        /// <param name="encoding"></param>
        /// <returns></returns>
        public static bool Write(string path, string data, FileMode mode, Encoding encoding = null)
        {
            // 1 文字列が null または空の場合、
            if (string.IsNullOrEmpty(path))
            {
                // An empty path is reported as false instead of throwing.
                return false;
            }

            if (string.IsNullOrEmpty(data))
            {
                // Null data is written as an empty string, so the file still receives one line
                // terminator.
                data = string.Empty;
            }

            if (encoding == null)
            {
                // Encoding.UTF8 writes a byte order mark at the start of a new file.
                encoding = Encoding.UTF8;
            }

            try
            {
                using FileStream stream = new FileStream(path, mode);
                StreamWriter writer = new StreamWriter(stream, encoding);
                // WriteLine appends Environment.NewLine, so the content always ends with a line
                // break; with FileMode.Append every call adds one line.
                writer.WriteLine(data);
                // Closing the writer flushes its buffer into the stream before the using
                // declaration disposes the stream; without the flush, buffered text would not
                // reach the file.
                writer.Close();

                return true;
            }
            catch (IOException)
            {
                // Only IOException is turned into false; other exceptions, such as
                // UnauthorizedAccessException, reach the caller.
                return false;
            }
        }

        /// <summary>
        /// 指定したパスのファイルにデータを非同期で書き込みます。
        /// </summary>
        /// <param name="path"></param>
        /// <param name="data"></param>
        /// <param name="mode"></param>
        /// <param name="encoding"></param>
        /// <returns></returns>
        public static async Task<bool> WriteAsync(string path, string data, FileMode mode, Encoding encoding = null)
        {
            // 1 文字列が null または空の場合、
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            if (string.IsNullOrEmpty(data))
            {
                data = string.Empty;
            }

            if (encoding == null)
            {
                encoding = Encoding.UTF8;
            }

            try
            {
                using FileStream stream = new FileStream(path, mode);
                StreamWriter writer = new StreamWriter(stream, encoding);
                // Same steps as Write, except that any exception gives false.
                await writer.WriteLineAsync(data);
                writer.Close();

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 指定したパスのファイルにデータを非同期でコピーします。
        /// </summary>
        /// <param name="sourcePath"></param>
        /// <param name="targetPath"></param>
        /// <returns></returns>
        public static async Task<bool> CopyToAsync(string sourcePath, string targetPath)
        {
            try
            {
                // The whole source file is read into memory before anything is written.
                var result = await File.ReadAllBytesAsync(sourcePath);
                // An empty source counts as failure, and no target file is created.
                var isSucceed = result.Length > 0;

                if (isSucceed)
                {
                    // FileMode.CreateNew throws when the target already exists, and the catch
                    // turns that into false, so an existing file is never overwritten.
                    using (var stream = new FileStream(targetPath, FileMode.CreateNew))
                    {
                        await stream.WriteAsync(result, 0, result.Length);
                    }
                }

                return isSucceed;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
