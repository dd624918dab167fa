// Stands in for the store of the Windows Credential Manager (CredentialManagement package).
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Windows.Shared.Resources;

namespace CredentialManagement
{
    /// <summary>
    /// The credentials of the account the process runs as, in one file under the program data
    /// folder, encrypted for that account with ProtectedData (as Encryption does).
    /// </summary>
    internal static class CredentialFile
    {
        private static readonly object Lock = new object();
        private static readonly byte[] Entropy = Encoding.Unicode.GetBytes("CredentialManagement");

        private static string FilePath =>
            Path.Combine(ProgramPaths.GetProgramDataPath("EvsaTix"), "Credentials", Environment.UserName + ".dat");

        public static T Read<T>(Func<Dictionary<string, Credential>, T> read)
        {
            lock (Lock)
            {
                return read(ReadFile());
            }
        }

        /// <summary>
        /// Writes the credentials back when change reports that it changed them.
        /// </summary>
        public static bool Update(Func<Dictionary<string, Credential>, bool> change)
        {
            lock (Lock)
            {
                var credentials = ReadFile();
                if (!change(credentials))
                {
                    return false;
                }

                WriteFile(credentials);
                return true;
            }
        }

        private static Dictionary<string, Credential> ReadFile()
        {
            var credentials = new Dictionary<string, Credential>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(FilePath))
            {
                return credentials;
            }

            var data = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.CurrentUser);
            using (var reader = new BinaryReader(new MemoryStream(data), Encoding.UTF8))
            {
                for (var count = reader.ReadInt32(); count > 0; count--)
                {
                    var credential = new Credential
                    {
                        Target = reader.ReadString(),
                        Username = reader.ReadString(),
                        Password = reader.ReadString(),
                        Description = reader.ReadString(),
                        Type = (CredentialType) reader.ReadInt32(),
                        PersistanceType = (PersistanceType) reader.ReadInt32()
                    };
                    credentials[credential.Target] = credential;
                }
            }

            return credentials;
        }

        private static void WriteFile(Dictionary<string, Credential> credentials)
        {
            var data = new MemoryStream();
            using (var writer = new BinaryWriter(data, Encoding.UTF8))
            {
                writer.Write(credentials.Count);
                foreach (var credential in credentials.Values)
                {
                    writer.Write(credential.Target);
                    writer.Write(credential.Username ?? string.Empty);
                    writer.Write(credential.Password);
                    writer.Write(credential.Description ?? string.Empty);
                    writer.Write((int) credential.Type);
                    // PersistanceType is only stored. Every credential lands in the same file, so
                    // Session credentials outlive the logon session, which Windows Credential
                    // Manager does not allow.
                    writer.Write((int) credential.PersistanceType);
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllBytes(FilePath, ProtectedData.Protect(data.ToArray(), Entropy, DataProtectionScope.CurrentUser));
        }
    }
}
