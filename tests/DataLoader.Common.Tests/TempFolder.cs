/*
 * Gives each test its own new directory under the system temp path, so tests do not share files.
 */
using System;
using System.IO;

namespace DataLoader.Common.Tests
{
    internal static class TempFolder
    {
        public static string Create()
        {
            // Format N writes the GUID as 32 hex digits with no hyphens.
            var path = Path.Combine(Path.GetTempPath(), "dataloader-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
