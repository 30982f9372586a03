/*
 * Finds the current path of the user's Documents or Downloads folder, following any relocation, by
 * passing its known-folder GUID to the shell.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Melissa.Helpers
{
    /// <summary>
    /// Пути известных папок Windows пользователя (с учётом их переноса)
    /// </summary>
    public static class KnownFolders
    {
        private static readonly Dictionary<KnownFolder, Guid> guids = new Dictionary<KnownFolder, Guid>
        {
            [KnownFolder.Documents] = new Guid("FDD39AD0-238F-46AF-ADB4-6C85480369C7"),
            [KnownFolder.Downloads] = new Guid("374DE290-123F-4565-9164-39C4925E467B"),
        };

        public static string GetPath(KnownFolder knownFolder)
        {
            // A folder absent from the map throws KeyNotFoundException.
            return SHGetKnownFolderPath(guids[knownFolder], 0);
        }

        /// <summary>
        /// PreserveSig = false turns a failing HRESULT into an exception and the out path into the
        /// return value.
        /// </summary>
        [DllImport("shell32", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = false)]
        private static extern string SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken = default);
    }
}
