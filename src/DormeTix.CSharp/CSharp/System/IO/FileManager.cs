/*
 * Static wrappers over System.IO for directories, files, file names and whole-file reads and
 * writes. Many methods answer empty, null or false for a null, empty or missing path instead of
 * throwing. The read and write methods differ in which exceptions they swallow. Read, ReadToString
 * and Write catch only IOException. ReadToEndAsync, WriteAsync and CopyToAsync turn any failure
 * inside their try blocks into an empty or false result. The Write overloads chain down to the
 * four-argument one, filling in FileMode.Create and UTF-8.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using FileMode = System.IO.FileMode;

namespace DormeTix.CSharp.System.IO {

    public static class FileManager {
        /// <summary>
        /// Per-user local application data folder, resolved once when the class is first used.
        /// </summary>
        public static readonly string PATH_APPDATA_LOCAL = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        public static readonly string SEPARATOR = Path.DirectorySeparatorChar.ToString();

        #region Directory
        
        public static bool IsExistDirectory (string path) {
            return Directory.Exists(path);
        } // func

        public static DirectoryInfo CreateDirectory (string path) {
            return Directory.CreateDirectory (path);
        } // func

        public static bool DeleteDirectory (string path) {
            return DeleteDirectory(path, true);
        } // func

        /// <summary>
        /// Returns false without touching the file system when the directory is absent; with
        /// deleteChild false, Directory.Delete throws IOException for a non-empty directory.
        /// </summary>
        public static bool DeleteDirectory (string path, bool deleteChild) {
            if (!IsExistDirectory(path)) return false;
            Directory.Delete (path, deleteChild);
            return true;
        } // func

        /// <summary>
        /// Retries a recursive delete, swallowing each failure; a directory that is already gone
        /// counts as success. With the defaults, up to 3 attempts are made with 30 ms pauses
        /// between them, and the result is false only if all fail.
        /// </summary>
        public static async Task<bool> TryDeleteDirectory (string path, int tryCount = 3, int delay = 30) {
            // A null or empty path throws ArgumentException, with the path itself as the message.
            if (string.IsNullOrEmpty(path)) throw new ArgumentException(path);
            // Zero or negative counts still make one attempt.
            if (tryCount <= 0) tryCount = 1;
            
            for (int i = 0; i < tryCount; i++) {
                try {
                    if (Directory.Exists(path)) Directory.Delete(path, true);
                    return true;
                } catch (Exception e) {
                    // No pause follows the last failed attempt, so the false result is not
                    // delayed.
                    if (i < tryCount - 1) if (delay > 0) await Task.Delay(delay);
                } // try catch
            } // for
            
            return false;
        } // func

        public static string GetDirectoryName (string path) {
            if (string.IsNullOrEmpty (path)) return string.Empty;
            return Path.GetDirectoryName (path);
        } // func
        
        #endregion
        
        #region File

        public static FileInfo GetFileInfo (string path) {
            // A FileInfo can describe a file that does not exist; only a null or empty path yields
            // null.
            if (string.IsNullOrEmpty (path)) return null;
            return new FileInfo (path);
        } // func

        public static bool IsExistFile (string path) {
            return File.Exists (path);
        } // func

        public static StreamWriter CreateFile (string path) {
            // File.CreateText creates or truncates the file for UTF-8 text; the caller owns and
            // must dispose the returned writer.
            return File.CreateText (path);
        } // func

        public static bool DeleteFile (string path) {
            if (!IsExistFile(path)) return false;
            File.Delete (path);
            return true;
        } // func
        
        #endregion
        
        #region FileName
        
        public static string GetFileName (string path) {
            if (string.IsNullOrEmpty (path)) return string.Empty;
            return Path.GetFileName(path);
        } // func

        public static string GetFileName (FileInfo info) {
            if (info == null) return string.Empty;
            return info.Name;
        } // func

        /// <summary>
        /// Cuts the extension's length off the end of the name, e.g. "docs/report.tar.gz" gives
        /// name "report.tar.gz", extension ".gz" and result "report.tar".
        /// </summary>
        public static string GetFileNameWithoutExtension (string path) {
            if (string.IsNullOrEmpty (path)) return string.Empty;
            var fileName = GetFileName(path);
            if (string.IsNullOrEmpty (fileName)) return string.Empty;
            
            var extension = GetFileExtension (path);
            if (!string.IsNullOrEmpty (extension)) {
                return fileName.Remove (fileName.Length - extension.Length);
            } else {
                return fileName;
            } // if else
        } // func

        public static string GetFileNameWithoutExtension (FileInfo info) {
            // A null info gives null here, while the string overload gives an empty string.
            if (info == null) return null;
            var fileName = GetFileName (info);
            var ext = GetFileExtension (info);
            
            if (string.IsNullOrEmpty (ext)) return fileName;
            else return fileName.Remove (fileName.Length - ext.Length);
        } // func

        public static string GetFileExtension (string path) {
            if (string.IsNullOrEmpty(path)) return string.Empty;
            return Path.GetExtension(path);
        } // func

        public static string GetFileExtension (FileInfo info) {
            if (info == null) return string.Empty;
            return info.Extension;
        } // func

        public static string GetFileExtensionName (string path) {
            var ext = GetFileExtension (path);
            // Drops every dot, so ".txt" becomes "txt"; a path with no extension gives null, not
            // an empty string.
            return !string.IsNullOrEmpty (ext) ? ext.Replace(".", "") : null;
        } // func
        
        #endregion

        #region GetFullPath
        
        public static string GetFullPath (string path) {
            // FileInfo.FullName resolves a relative path against the current working directory;
            // null or empty input gives an empty string.
            var info = GetFileInfo(path);
            return info != null ? info.FullName : string.Empty;
        } // func
        
        #endregion

        #region ReadFile

        public static byte[] Read (string path) {
            try {
                // FileNotFoundException and DirectoryNotFoundException derive from IOException and
                // so give an empty array; UnauthorizedAccessException does not, and it propagates.
                return File.ReadAllBytes(path);
            } catch (IOException e) {
                return new Byte[0];
            } // try catch
        } // func

        /// <summary>
        /// Reads the whole file as text; a missing file or other IOException gives an empty string,
        /// while other exceptions propagate.
        /// </summary>
        public static string ReadToString (string path) {
            try {
                using StreamReader sr = new StreamReader(path);
                string readData = sr.ReadToEnd();
                sr.Close();
                return readData;
            } catch (IOException e) {
                return string.Empty;
            } // try catch
        } // func

        public static async Task<string> ReadToEndAsync (string path) {
            // These checks throw before the try, so only failures while opening or reading become
            // an empty string.
            if (string.IsNullOrEmpty(path)) throw new ArgumentException();
            if (!File.Exists(path)) throw new FileNotFoundException();
            StreamReader reader = null;
            
            try {
                reader = new StreamReader(path);
                var result = await reader.ReadToEndAsync();
                reader.Close();
                return result;
            } catch (Exception) {
                if (reader != null) reader.Close();
                return string.Empty;
            } // try catch
        } // func
        
        #endregion
        
        #region WriteFile
        
        public static bool Write (string path, string data) {
            // Defaults to FileMode.Create, which replaces an existing file's contents.
            return Write(path, data, FileMode.Create);
        } // func
        
        public static bool Write (string path, string data, FileMode mode) {
            return Write(path, data, mode, Encoding.UTF8);
        } // func
        
        /// <summary>
        /// Data goes out through WriteLine, so the file ends with a line terminator; null or empty
        /// data still writes a file holding just that terminator.
        /// </summary>
        public static bool Write (string path, string data, FileMode mode, Encoding encoding = null) {
            if (string.IsNullOrEmpty(path)) return false;
            if (string.IsNullOrEmpty(data)) data = string.Empty;
            if (encoding == null) encoding = Encoding.UTF8;
            
            try {
                // 파일 스트림 작성
                using FileStream fStream = new FileStream(path, mode);
                // 파일 스트림에 컨텐츠 작성
                StreamWriter writer = new StreamWriter(fStream, encoding);
                writer.WriteLine(data);
                // Closing the writer flushes it and also closes fStream before the using
                // declaration disposes the stream again.
                writer.Close();
                return true;
            } catch (IOException e) {
                return false;
            } // try catch
        } // func

        /// <summary>
        /// Works like Write but asynchronously, and any exception, not only IOException, becomes
        /// false.
        /// </summary>
        public static async Task<bool> WriteAsync (string path, string data, FileMode mode, Encoding encoding = null) {
            if (string.IsNullOrEmpty(path)) return false;
            if (string.IsNullOrEmpty(data)) data = string.Empty;
            if (encoding == null) encoding = Encoding.UTF8;
            
            try {
                // 파일 스트림 작성
                using FileStream fStream = new FileStream(path, mode);
                // 파일 스트림에 컨텐츠 작성
                StreamWriter writer = new StreamWriter(fStream, encoding);
                await writer.WriteLineAsync(data);
                writer.Close();
                return true;
            } catch (Exception) {
                return false;
            } // try catch
        } // func

        /// <summary>
        /// Reads the whole source into memory first; an empty source returns false without creating
        /// the target.
        /// </summary>
        public static async Task<bool> CopyToAsync (string sourcePath, string targetPath) {
            try {
                var data = await File.ReadAllBytesAsync (sourcePath);
                var result = data.Length > 0;
                // FileMode.CreateNew throws when the target already exists, and the catch turns
                // that into false, so an existing file is never overwritten.
                if (result) using (var stream = new FileStream (targetPath, FileMode.CreateNew)) await stream.WriteAsync (data, 0, data.Length);
                return result;
            } catch (Exception e) {
                return false;
            } // try catch
        } // func
        
        #endregion
    } // static class
    
} // namespace
