/*
 * Resolves folders for file dialogs: the program folder without its trailing separator, a created
 * subfolder of it, or the first usable folder from a list of candidates. Folder tries the
 * candidates in order through Existing, which accepts a folder that exists or else the existing
 * parent of the path, and falls back to the program folder when none matches.
 */
using System;
using System.IO;

namespace UI.ViewKit
{
    public static class DialogStart
    {
        public static string ProgramFolder
        {
            get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar); }
        }

        /// <summary>Program-folder subfolder of the given name. Null when the
        /// folder cannot be created there.</summary>
        public static string ProgramSubfolder(string name)
        {
            string path = Path.Combine(ProgramFolder, name);

            try
            {
                // CreateDirectory also succeeds when the folder already exists, so an existing
                // subfolder is returned as is.
                Directory.CreateDirectory(path);
                return path;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>First candidate folder that exists, or the existing parent
        /// folder of a candidate, otherwise the program folder.</summary>
        public static string Folder(params string[] candidates)
        {
            if (candidates != null)
            {
                foreach (string candidate in candidates)
                {
                    string folder = Existing(candidate);

                    if (folder != null)
                    {
                        return folder;
                    }
                }
            }

            return ProgramFolder;
        }

        private static string Existing(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            try
            {
                // Surrounding spaces and quotes are stripped first; for a quoted file path such as
                // "C:\Data\a.txt" the path is not a folder, so C:\Data is returned if it exists.
                string trimmed = path.Trim().Trim('"');

                if (Directory.Exists(trimmed))
                {
                    return trimmed;
                }

                string parent = Path.GetDirectoryName(trimmed);

                // A drive root gives a null parent and a bare file name an empty one; both count
                // as no folder.
                return !string.IsNullOrEmpty(parent) && Directory.Exists(parent)
                    ? parent
                    : null;
            }
            catch (Exception e) when (
                e is ArgumentException || e is NotSupportedException || e is PathTooLongException)
            {
                return null;
            }
        }
    }
}
