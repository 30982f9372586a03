using System;
using System.IO;
using System.Text.RegularExpressions;
using Melissa.Model.Func0x41.UserTypes;

namespace Melissa.Helpers
{
    /// <summary>
    /// Сравнение версий ПО (Major.Minor.Patch) прибора и файлов прошивок из папки firmware
    /// </summary>
    public static class FirmwareVersionChecker
    {
        /// <summary>
        /// a новее b; если одной из версий нет (файл не найден или не прочитана), false
        /// </summary>
        public static bool IsVersionGreater(VersionPo a, VersionPo b)
        {
            return Compare(a, b) > 0;
        }

        public static bool IsVersionGreaterOrEqual(VersionPo a, VersionPo b)
        {
            return Compare(a, b) >= 0;
        }

        /// <summary>
        /// Прошивка модуля связи подходит только прибору с тем же Major, поэтому новее она лишь внутри своей линейки
        /// </summary>
        public static bool IsVersionGreaterSubG(VersionPo folder, VersionPo device)
        {
            return IsVersionGreater(folder, device) && folder.Major == device.Major;
        }

        /// <summary>
        /// Самая новая прошивка модуля связи (файл с "subg" в имени) для линейки device.Major;
        /// null, если такой нет
        /// </summary>
        public static VersionPo GetLatestSubGForDevice(VersionPo device, out string latestFile)
        {
            VersionPo latest = null;
            latestFile = null;
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "firmware");
            if (!Directory.Exists(dir))
                return null;
            foreach (var file in Directory.GetFiles(dir))
            {
                var fileName = Path.GetFileName(file).ToLower();
                if (!fileName.Contains("subg"))
                    continue;
                var version = GetFirmwareVersion(fileName);
                if (version != null && version.Major == device.Major && (latest == null || IsVersionGreater(version, latest)))
                {
                    latest = version;
                    latestFile = file;
                }
            }
            return latest;
        }

        /// <summary>
        /// Версия из имени файла прошивки (первое "X.Y.Z"), null если её там нет
        /// </summary>
        public static VersionPo GetFirmwareVersion(string fileName)
        {
            var match = Regex.Match(fileName, @"(\d+)\.(\d+)\.(\d+)");
            if (!match.Success)
                return null;
            return new VersionPo { Major = uint.Parse(match.Groups[1].Value), Minor = uint.Parse(match.Groups[2].Value), Patch = uint.Parse(match.Groups[3].Value) };
        }

        private static int Compare(VersionPo a, VersionPo b)
        {
            if (a == null || b == null)
                return int.MinValue;
            if (a.Major != b.Major)
                return a.Major.CompareTo(b.Major);
            if (a.Minor != b.Minor)
                return a.Minor.CompareTo(b.Minor);
            return a.Patch.CompareTo(b.Patch);
        }
    }
}
