/*
 * Builds, stores and compares manifests of application files. FromPath scans a directory into
 * AppFile entries whose Hash is an MD5 over each file's relative name, size and even-rounded write
 * time rather than its contents. ToString writes one '>'-separated line per entry, and FromString
 * reads that text back with the same time rounding so stored and scanned entries agree. Compare
 * lists names that are new or whose hash differs, and its overload also reports names that
 * disappeared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Globalization;
using System.Reflection;
using System.IO.Compression;

namespace Shared
{
    class AppFile
    {
        public AppFile(string file, string hash, DateTime time, long length)
        {
            File = file;
            Hash = hash;
            LastModified = time;
            Length = length;
        }
        public string File { get; private set; }
        public string Hash { get; private set; }
        public DateTime LastModified { get; private set; }
        public long Length { get; private set; }
        public long CompressedLength { get; set; }

        /// <summary>
        /// Fields go in the order FromString reads them: name, hash, local time as a Windows file
        /// time, and length. The compressed length is appended only when it is above zero, so zero
        /// and absent read back the same.
        /// </summary>
        public override string ToString()
        {
            string str = File + ">" + Hash + ">" + LastModified.ToFileTime().ToString() + ">" + Length.ToString();
            if (CompressedLength > 0)
            {
                str += ">" + CompressedLength.ToString();
            }
            return str;
        }
    }
    class AppFiles
    {
        public AppFiles()
        {
            Files = new AppFile[0];
        }

        public AppFiles(AppFile[] files)
        {
            Files = files;
        }
        public AppFile[] Files { get; private set; }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            foreach (var file in Files)
            {
                // Every line, including the last, ends in CRLF; FromString drops empty entries, so
                // the trailing break adds no entry.
                sb.Append(file.ToString()).Append("\r\n");
            }

            return sb.ToString();
        }
        public AppFile GetFile(string file)
        {
            // Matches names with ordinal, case-sensitive equality and returns null when no entry
            // matches.
            return Files?.FirstOrDefault(x => x.File == file);
        }
        public static AppFiles FromString(string files)
        {
            List<AppFile> appFiles = new List<AppFile>();
            // Each line needs at least four fields. Fewer fields throw IndexOutOfRangeException,
            // and a non-numeric time or length makes long.Parse throw, so one bad line fails the
            // whole read.
            string[] lines = files.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
            {
                string[] split = line.Split('>');
                DateTime dateTime = DateTime.FromFileTime(long.Parse(split[2]));
                // An odd second is moved down by one, as FromPath does, so a stored time and a
                // fresh scan of the same file give equal LastModified values.
                if (dateTime.Second % 2 == 1)
                {
                    dateTime = dateTime.AddSeconds(-1);
                }
                var af = new AppFile(split[0], split[1], dateTime, long.Parse(split[3]));
                appFiles.Add(af);
                if (split.Length > 4)
                {
                    af.CompressedLength = long.Parse(split[4]);
                }
            }
            return new AppFiles(appFiles.ToArray());
        }
        public static AppFiles FromPath(string path, bool recursive = true)
        {
            // A missing directory yields an empty manifest instead of an exception; passed as the
            // old manifest, it makes Compare list every new file.
            if (!Directory.Exists(path)) return new AppFiles();
            string[] paths = Directory.GetFiles(path, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
            List<AppFile> appFiles = new List<AppFile>();
            using (MD5 md5 = MD5.Create())
            {
                foreach (string file in paths)
                {
                    // write file name and length so it changes in case the file is renamed, but the hash is the same.
                    string fileWithoutDir = GetRelativePath(path, file);
                    FileInfo info = new FileInfo(file);
                    DateTime dateTime = info.LastWriteTime;
                    if (dateTime.Second % 2 == 1)
                    {
                        dateTime = dateTime.AddSeconds(-1);
                    }
                    // The hash covers only the name, the length and the time formatted with the
                    // invariant culture, so it changes only when one of those three differs.
                    byte[] textHash = md5.ComputeHash(Encoding.ASCII.GetBytes(fileWithoutDir + info.Length.ToString() + dateTime.ToString(CultureInfo.InvariantCulture)));

                    appFiles.Add(new AppFile(fileWithoutDir, BitConverter.ToString(textHash).Replace("-", ""), dateTime, info.Length));
                }
            }
            return new AppFiles(appFiles.ToArray());
        }

        public static string[] Compare(AppFiles oldFiles, AppFiles newFiles)
        {
            List<string> updateFiles = new List<string>();
            foreach (var file in newFiles.Files)
            {
                // Files are matched by exact relative name, so a renamed file appears here as new,
                // and the overload below reports its old name as removed.
                var oldFile = oldFiles.Files.FirstOrDefault(x => x.File == file.File);
                if (oldFile == null || oldFile.Hash != file.Hash)
                {
                    updateFiles.Add(file.File);
                }
            }

            return updateFiles.ToArray();
        }

        public static string[] Compare(AppFiles oldFiles, AppFiles newFiles, out string[] removed)
        {
            List<string> removedFiles = new List<string>();

            // check which files are not in the new files and return them as removed
            foreach (var file in oldFiles.Files)
            {
                // When the new manifest is empty, Any is false for every old file, so all of them
                // are reported as removed.
                if (!newFiles.Files.Any(x => x.File == file.File))
                {
                    removedFiles.Add(file.File);
                }
            }

            removed = removedFiles.ToArray();
            return Compare(oldFiles, newFiles);
        }

        public static AppFile GetSingleFile(string file)
        {
            using (MD5 md5 = MD5.Create())
            {
                // Keeps only the bare file name, so for a file at the top level of a scanned
                // folder this entry has the same name and hash that FromPath gives it.
                string fileWithoutDir = Path.GetFileName(file);
                FileInfo info = new FileInfo(file);
                DateTime dateTime = info.LastWriteTime;
                if (dateTime.Second % 2 == 1)
                {
                    dateTime = dateTime.AddSeconds(-1);
                }
                var textHash = md5.ComputeHash(Encoding.ASCII.GetBytes(fileWithoutDir + info.Length.ToString() + dateTime.ToString(CultureInfo.InvariantCulture)));

                return new AppFile(fileWithoutDir, BitConverter.ToString(textHash).Replace("-", ""), dateTime, info.Length);
            }
        }

        /// <summary>
        /// Gets information of the currently running exe
        /// </summary>
        public static AppFile Self
        {
            get
            {
                string location = Assembly.GetEntryAssembly().Location;
                return GetSingleFile(location);
            }
        }

        /// <summary>
        /// Both arguments must be rooted or an ArgumentException is thrown. Paths on different
        /// roots, compared case-insensitively, come back unchanged and absolute.
        /// </summary>
        private static string GetRelativePath(string relBase, string path)
        {
            StringComparison pathCompare = StringComparison.InvariantCultureIgnoreCase;

            if (!Path.IsPathRooted(path))
            {
                throw new ArgumentException("path argument is not a rooted path.");
            }
            if (!Path.IsPathRooted(relBase))
            {
                throw new ArgumentException("relBase argument is not a rooted path.");
            }
            var basePathRoot = Path.GetPathRoot(path);
            var relBasePathRoot = Path.GetPathRoot(relBase);
            if (!String.Equals(basePathRoot, relBasePathRoot, pathCompare))
            {
                return path;
            }

            path = path.Substring(basePathRoot.Length);
            relBase = relBase.Substring(relBasePathRoot.Length);

            string[] pathParts = path.Split(Path.DirectorySeparatorChar);
            // Empty parts are dropped only from the base, so a trailing separator on relBase adds
            // no extra "..".
            string[] relBaseParts = relBase.Split(new char[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);

            int i = 0;
            // Counts the leading parts shared case-insensitively. For relBase C:\App\ and path
            // C:\App\bin\a.dll, the parts are [App] and [App, bin, a.dll], so i is 1, no ".." is
            // added and the result is bin\a.dll.
            while (i < pathParts.Length
            && i < relBaseParts.Length
            && String.Equals(pathParts[i], relBaseParts[i], pathCompare))
                i++;

            string relPath = "";

            for (int j = i; j < relBaseParts.Length; j++)
            {
                relPath += ".." + Path.DirectorySeparatorChar;
            }

            for (int j = i; j < pathParts.Length; j++)
            {
                relPath = Path.Combine(relPath, pathParts[j]);
            }

            return relPath;
        }
    }
}
