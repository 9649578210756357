using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace RendaLia.Web.Authentication
{
    /// <summary>
    /// Renames unreadable key files in the ASP.NET cookie-key directory out of ASP.NET&apos;s way.
    /// </summary>
    public static class KeyRingRepair
    {
        /// <summary>
        /// The suffix that takes an unreadable key file out of ASP.NET&apos;s way.
        /// </summary>
        public const string UnreadableSuffix = ".unreadable";

        /// <summary>
        /// Renames the files in the key directory that do not contain readable key XML out of
        /// ASP.NET&apos;s way, so the next start stays on the last usable key.
        /// </summary>
        /// <param name="keyDirectory">The cookie-key directory. Can be null or not exist.</param>
        /// <param name="logger">The logger to record the repair to.</param>
        /// <returns>The paths the files were renamed from; empty if nothing was repaired.</returns>
        public static IReadOnlyList<string> RenameUnreadableKeys(DirectoryInfo? keyDirectory, ILogger logger)
        {
            // A missing directory is not an error; there is simply nothing to repair.
            if (keyDirectory == null || !keyDirectory.Exists)
            {
                return Array.Empty<string>();
            }

            var renamed = new List<string>();

            // Renaming (not deleting) keeps the data: a file that merely looks unreadable can
            // still be opened and copied by hand.
            foreach (var file in keyDirectory.EnumerateFiles("*.xml"))
            {
                try
                {
                    // Readable files stay untouched, so the last usable key survives.
                    if (IsReadable(file))
                    {
                        continue;
                    }

                    // Overwrite lets a later repair replace an older renamed copy of the same
                    // file.
                    File.Move(file.FullName, file.FullName + UnreadableSuffix, overwrite: true);
                    renamed.Add(file.FullName);
                    logger.LogWarning("Key file {KeyFile} ({Length} bytes) could not be read and was renamed to {Suffix}. A new key will be created; browsers signed in with the old key have to log in again.", file.FullName, file.Length, UnreadableSuffix);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    logger.LogWarning(e, "Could not check key file {KeyFile}.", file.FullName);
                }
            }

            return renamed;
        }

        /// <summary>
        /// Tells whether a key file contains XML and can therefore hold a key.
        /// </summary>
        private static bool IsReadable(FileInfo file)
        {
            // An empty file is treated as unreadable without parsing.
            if (file.Length == 0)
            {
                return false;
            }

            try
            {
                // Only well-formed XML counts; the key content itself is not checked.
                System.Xml.Linq.XDocument.Load(file.FullName);
                return true;
            }
            catch (System.Xml.XmlException)
            {
                return false;
            }
        }
    }
}
