// Stand-in for the host SDK's file and null helpers (PriraTor.Connectors.Sdk.Common).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PriraTor.Connectors.Sdk.Core;

namespace PriraTor.Connectors.Sdk.Common
{
    public static class FileSystemUtil
    {
        /// <summary>
        /// Returns the first free path from index on: index 0 is the path itself, index n is
        /// "name (n).ext" beside it.
        /// </summary>
        public static string GenerateVersionedFilePath(string path, int index)
        {
            for (int i = index; ; i++)
            {
                string candidate = i == 0 ? path : Path.Combine(Path.GetDirectoryName(path), $"{Path.GetFileNameWithoutExtension(path)} ({i}){Path.GetExtension(path)}");
                if (!File.Exists(candidate))
                    return candidate;
            }
        }

        /// <summary>
        /// Unlinks the stream's file while it stays open (as Unix allows), so the file is gone once
        /// the stream closes.
        /// </summary>
        public static void SetStreamToBeDeletedOnClose(ILogger logger, FileStream stream)
        {
            logger.LogDebugMessage(LogLevel.Debug, "Deleting '{0}' on close", stream.Name);
            File.Delete(stream.Name);
        }
    }

    public static class NullExtensions
    {
        public static string NonNull(this string text) => text ?? "";

        public static IEnumerable<T> NonNull<T>(this IEnumerable<T> items) => items ?? Enumerable.Empty<T>();
    }
}
