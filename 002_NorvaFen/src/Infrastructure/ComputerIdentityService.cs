using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// The computer id a licence or trial is bound to: OPC1 and six groups of four characters,
    /// derived from the Windows machine GUID (the machine name where none can be read).
    /// </summary>
    public sealed class ComputerIdentityService
    {
        private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        public string GetComputerId()
        {
            string machine = null;
            try
            {
                using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    machine = key?.GetValue("MachineGuid") as string;
            }
            catch (Exception) { }
            if (string.IsNullOrWhiteSpace(machine)) machine = Environment.MachineName;
            byte[] hash;
            using (var sha = SHA256.Create()) hash = sha.ComputeHash(Encoding.UTF8.GetBytes("NorvaFen.Computer.v1|" + machine.Trim().ToUpperInvariant()));
            var id = new StringBuilder("OPC1");
            for (int i = 0; i < 24; i++)
            {
                if (i % 4 == 0) id.Append('-');
                id.Append(Alphabet[hash[i] % Alphabet.Length]);
            }
            return id.ToString();
        }
    }
}
