using System;
using System.IO;
using Microsoft.Win32;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingNetFrameworkDetector
    {
        /// <summary>Release value that .NET Framework 4.8 writes on every Windows version.</summary>
        public const int Net48MinimumRelease = 528040;

        public static bool IsWindowsPlatform(PlatformID platform)
        {
            return platform == PlatformID.Win32NT;
        }

        public static bool IsNet48OrLater(int release)
        {
            return release >= Net48MinimumRelease;
        }

        /// <summary>Reads the NDP v4 Full Release value; null when it is absent or unreadable.</summary>
        public static int? DetectRelease()
        {
            try
            {
                using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                    .OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                {
                    object value = key == null ? null : key.GetValue("Release");
                    return value is int ? (int?)(int)value : null;
                }
            }
            catch { return null; }
        }
    }

    public static class AccountingPeArchitecture
    {
        public const ushort X86Machine = 0x014c;

        public static bool IsX86Machine(ushort machine)
        {
            return machine == X86Machine;
        }

        /// <summary>
        /// Returns the COFF machine field of a PE file, or null when the file is missing or is not
        /// a PE image.
        /// </summary>
        public static ushort? ReadMachine(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
                using (var reader = new BinaryReader(File.OpenRead(path)))
                {
                    if (reader.BaseStream.Length < 64 || reader.ReadUInt16() != 0x5A4D) return null;
                    reader.BaseStream.Position = 0x3C;
                    int peOffset = reader.ReadInt32();
                    if (peOffset <= 0 || peOffset > reader.BaseStream.Length - 6) return null;
                    reader.BaseStream.Position = peOffset;
                    if (reader.ReadUInt32() != 0x00004550) return null;
                    return reader.ReadUInt16();
                }
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }
    }
}
