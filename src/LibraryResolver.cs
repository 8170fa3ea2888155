/*
 * Tells whether a directory is one of the locations listed in a library description XML file.
 * ContainsFolder reads every element named url and turns each into a local path, either through
 * the shell's known-folder lookup or by parsing it as a file URI. Each path is compared with the
 * directory after both pass through Normalize. The result is false when the file is missing, when
 * no entry matches, or when loading or path handling throws.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Runtime.InteropServices;

namespace WindowsPhotoGalery
{
    internal static class LibraryResolver
    {
        [DllImport("shell32.dll")]
        static extern int SHGetKnownFolderPath(
            ref Guid rfid,
            uint dwFlags,
            IntPtr hToken,
            out IntPtr ppszPath);

        /// <summary>
        /// Handles values of the form knownfolder: followed by a GUID. Anything else, or a GUID
        /// that fails to parse, yields null.
        /// </summary>
        static string ResolveKnownFolder(string url)
        {
            if (!url.StartsWith("knownfolder:", StringComparison.OrdinalIgnoreCase))
                return null;

            Guid id;
            if (!Guid.TryParse(url.Substring("knownfolder:".Length), out id))
                return null;

            IntPtr path = IntPtr.Zero;

            try
            {
                // The shell allocates the returned string, so the finally block frees it with
                // FreeCoTaskMem whenever a pointer came back.
                int hr = SHGetKnownFolderPath(ref id, 0, IntPtr.Zero, out path);
                if (hr != 0 || path == IntPtr.Zero)
                    return null;

                return Marshal.PtrToStringUni(path);
            }
            finally
            {
                if (path != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(path);
            }
        }

        public static bool ContainsFolder(string libraryPath, string directory)
        {
            if (!File.Exists(libraryPath))
                return false;

            try
            {
                XDocument doc = XDocument.Load(libraryPath);

                // Matching on LocalName ignores the XML namespace, so url elements at any depth
                // count. The query is lazy, so it runs inside the try as the loop reads it.
                var values = doc
                    .Descendants()
                    .Where(x => x.Name.LocalName == "url")
                    .Select(x => x.Value);

                string target = Normalize(directory);

                foreach (string url in values)
                {
                    string path = null;

                    if (url.StartsWith("knownfolder:", StringComparison.OrdinalIgnoreCase))
                    {
                        path = ResolveKnownFolder(url);
                    }
                    else if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri) &&
                             uri.IsFile)
                    {
                        // Only absolute file URIs are used. Other schemes and relative strings
                        // leave path null, and those entries are skipped.
                        path = uri.LocalPath;
                    }

                    if (!string.IsNullOrEmpty(path) &&
                        string.Equals(Normalize(path),
                                      target,
                                      StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch
            {
                // A malformed XML file, or a path that GetFullPath rejects, ends the search with
                // false instead of an exception.
                return false;
            }

            return false;
        }

        static string Normalize(string path)
        {
            // GetFullPath resolves relative parts against the current directory, and TrimEnd drops
            // trailing backslashes, so C:\Photos\ and C:\Photos compare equal. A drive root such
            // as C:\ becomes C: on both sides.
            return Path.GetFullPath(path).TrimEnd('\\');
        }
    }
}
