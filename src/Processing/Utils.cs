/*
 * Shared helpers for procedure folders and packages. They save a config as Config.json, provide a
 * temp folder that deletes itself, and define an exception whose display text is its message. They
 * also compute an MD5 digest of a folder's contents, and pack and unpack zips, reporting the
 * common outcomes as integer codes.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace NationalInstruments.TDM.Processing.Utils
{
    public abstract class ConfigBase
    {
        /// <summary>
        /// Protected so derived configs load from the same file name that SaveToFile writes.
        /// </summary>
        protected const string FileName = "Config.json";

        /// <summary>
        /// Writes the config as indented JSON into the file of the fixed name inside folder.
        /// </summary>
        public static void SaveToFile(ConfigBase config, string folder)
        {
            // SerializeObject works from the runtime type, so a derived class's properties are
            // written too; an existing file is overwritten.
            File.WriteAllText(Path.Combine(folder, FileName), JsonConvert.SerializeObject(config, Formatting.Indented));
        }
    }

    /// <summary>
    /// A new empty folder under the system's temp folder, deleted with its contents on Dispose.
    /// </summary>
    public sealed class AutoTempFolder : IDisposable
    {
        public AutoTempFolder()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
        }

        public string Path { get; }

        public void Dispose()
        {
            // Deletes recursively and skips a folder that is already gone, so a second Dispose
            // does nothing.
            if (Directory.Exists(Path)) Directory.Delete(Path, true);
        }
    }
}

namespace NationalInstruments.TDM.Processing.Utils.Exceptions
{
    public class ProcessingException : Exception
    {
        public ProcessingException(string message) : base(message)
        {
        }

        public string GetCustomerFriendlyDisplayMessage()
        {
            return Message;
        }
    }
}

namespace NationalInstruments.TDM.Processing.Utils.Utils
{
    public static class Md5Util
    {
        /// <summary>
        /// One hex MD5 over the salt and, in ordinal order of their relative paths, every file's
        /// relative path and bytes, subfolders included.
        /// </summary>
        public static string GetMd5HashOfFolder(string folder, string salt)
        {
            // Trimming trailing separators makes root.Length + 1 cut exactly one separator when
            // the relative paths are taken below.
            string root = Path.GetFullPath(folder).TrimEnd('\\', '/');
            // Backslashes become forward slashes and ordinal sorting fixes the order, so the same
            // tree gives the same digest whatever order the file system lists it in; for example,
            // "a/x.txt" sorts before "b.txt".
            var relativePaths = Directory.GetFiles(root, "*", SearchOption.AllDirectories)
                .Select(file => file.Substring(root.Length + 1).Replace('\\', '/'))
                .OrderBy(relativePath => relativePath, StringComparer.Ordinal);

            using (var content = new MemoryStream())
            using (var md5 = MD5.Create())
            {
                var saltBytes = Encoding.UTF8.GetBytes(salt);
                content.Write(saltBytes, 0, saltBytes.Length);
                // The salt, then each path followed by its file's bytes, are gathered into one
                // memory buffer before hashing, so memory use grows with the folder's total size.
                foreach (string relativePath in relativePaths)
                {
                    var pathBytes = Encoding.UTF8.GetBytes(relativePath);
                    content.Write(pathBytes, 0, pathBytes.Length);
                    var fileBytes = File.ReadAllBytes(Path.Combine(root, relativePath));
                    content.Write(fileBytes, 0, fileBytes.Length);
                }
                // BitConverter gives uppercase pairs such as "A1-B2"; removing the hyphens leaves
                // 32 uppercase hex digits.
                return BitConverter.ToString(md5.ComputeHash(content.ToArray())).Replace("-", "");
            }
        }

        public static bool CompareMd5Hashes(string a, string b)
        {
            // Ignores case, so "AB12" and "ab12" compare equal.
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    public static class ZipContainer
    {
        public static int CreatePackage(string folder, string zipFile, bool overwriteIfExists)
        {
            if (File.Exists(zipFile))
            {
                // Returns -1 and leaves the existing file untouched when overwriting is not
                // allowed; when it is allowed, the old file is deleted first because
                // CreateFromDirectory throws if the target exists.
                if (!overwriteIfExists) return -1;
                File.Delete(zipFile);
            }
            // Other failures, such as a source folder that does not exist, throw instead of
            // returning a code.
            ZipFile.CreateFromDirectory(folder, zipFile);
            return 0;
        }

        public static int ExpandPackage(string zipFile, string folder)
        {
            try
            {
                // ExtractToDirectory fails if a file it would write already exists in the target;
                // that error and any other, including a zip that does not exist, becomes -1.
                ZipFile.ExtractToDirectory(zipFile, folder);
                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }
    }
}
