using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using Ralvotor.Core;
using Ralvotor.Core.Kernel;

namespace Ralvotor.App.Services
{
    /// <summary>
    /// Windows' answer to the host services the kernel asks for: where the sign-in lives between
    /// launches, and how a file reaches the Recycle Bin instead of being deleted outright.
    /// The sign-in lives only in the per-user file, sealed for the current user.
    /// </summary>
    internal sealed partial class WindowsHost : IHostServices
    {
        // disambiguates our blob from anything else the same user protects under the same scope.
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Ralvotor sign-in");

        // SHFileOperation's function and FILEOP_FLAGS, with the one call that uses them.
        private const uint Delete = 0x0003;
        /// <summary>
        /// Flag values are cast to ushort in the struct. A combination of them must stay below
        /// 0x10000.
        /// </summary>
        private const ushort Silent = 0x0004;
        private const ushort NoConfirmation = 0x0010;
        private const ushort AllowUndo = 0x0040;
        private const ushort NoErrorUi = 0x0400;

        /// <summary>
        /// The field order and types mirror SHFILEOPSTRUCTW and must not change. The BOOL is an int
        /// and the strings are pointers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct FileOperation
        {
            public nint Window;
            public uint Function;
            public nint From;
            public nint To;
            public ushort Flags;
            public int AnyOperationsAborted;
            public nint NameMappings;
            public nint ProgressTitle;
        }

        [LibraryImport("shell32.dll", EntryPoint = "SHFileOperationW")]
        private static partial int SHFileOperationW(ref FileOperation operation);

        /// <summary>Serialises reads and writes of the sign-in file.</summary>
        private readonly Lock gate = new();

        /// <summary>
        /// Reads the sign-in sealed for the current user. Null when there is none, or it cannot be read.
        /// </summary>
        public (string email, string refreshToken)? ReadSignIn()
        {
            // Reading happens under the same gate as saving, so it never sees a half-moved file
            // from this process.
            using (gate.EnterScope())
            {
                byte[] sealedBlob;
                try
                {
                    sealedBlob = File.ReadAllBytes(RalvotorPaths.AccountFile);
                }
                catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
                {
                    // A missing file means there is no sign-in. Other IO errors, such as access
                    // denied, are not caught.
                    return null;
                }
                try
                {
                    // Unprotect succeeds only for the same Windows user and the same entropy
                    // bytes. Changing the entropy string makes every saved sign-in unreadable.
                    using var document = JsonDocument.Parse(
                        ProtectedData.Unprotect(sealedBlob, Entropy, DataProtectionScope.CurrentUser));
                    var root = document.RootElement;
                    var email = root.TryGetProperty("email", out var sEmail) ? sEmail.GetString() : null;
                    var refreshToken = root.TryGetProperty("refreshToken", out var sToken) ? sToken.GetString() : null;
                    // A record with either field missing or empty counts as no sign-in.
                    return string.IsNullOrEmpty(email) || string.IsNullOrEmpty(refreshToken)
                        ? null : (email, refreshToken);
                }
                catch (Exception e) when (e is CryptographicException or JsonException or InvalidOperationException)
                {
                    // Caught failures are logged and return null, so the user has to sign in
                    // again. The corrupt file is left where it is.
                    Log.Write("host: the saved sign-in could not be read: " + e.Message);
                    return null;
                }
            }
        }

        /// <summary>Written to a side file and moved into place, so a crash cannot leave half a record.</summary>
        public void SaveSignIn(string email, string refreshToken)
        {
            using (gate.EnterScope())
            {
                // The JSON is built in memory, so the plain text never reaches the disk.
                using var stream = new MemoryStream();
                // The writer has to be disposed, which flushes it, before ToArray, or the buffer
                // may be empty.
                using (var writer = new Utf8JsonWriter(stream))
                {
                    writer.WriteStartObject();
                    writer.WriteString("email", email);
                    writer.WriteString("refreshToken", refreshToken);
                    writer.WriteEndObject();
                }
                var sealedBlob = ProtectedData.Protect(stream.ToArray(), Entropy, DataProtectionScope.CurrentUser);
                Directory.CreateDirectory(RalvotorPaths.Support);
                var pending = RalvotorPaths.AccountFile + ".new";
                // If the process dies here, the .new file is left behind and the old record stays
                // whole. The next save overwrites it.
                File.WriteAllBytes(pending, sealedBlob);
                File.Move(pending, RalvotorPaths.AccountFile, overwrite: true);
            }
        }

        /// <summary>Removes the saved sign-in.</summary>
        public void DeleteSignIn()
        {
            using (gate.EnterScope())
            {
                // File.Delete does not throw when the file is missing, so deleting twice is
                // harmless.
                File.Delete(RalvotorPaths.AccountFile);
            }
        }

        /// <summary>
        /// Returns false for a relative path, a missing target, or any shell failure. The
        /// relative-path check is needed because the shell would resolve such a path against the
        /// current directory.
        /// </summary>
        public bool Trash(string path)
        {
            if (!Path.IsPathFullyQualified(path) || (!File.Exists(path) && !Directory.Exists(path)))
            {
                return false;
            }
            // pFrom is a list ended by two nulls. The added "\0" plus the terminator that
            // StringToHGlobalUni appends make the second one.
            var from = Marshal.StringToHGlobalUni(path + "\0");
            try
            {
                var operation = new FileOperation
                {
                    Function = Delete,
                    From = from,
                    // No dialog and no confirmation, but still undoable. A failure is logged
                    // instead of shown.
                    Flags = Silent | NoConfirmation | AllowUndo | NoErrorUi,
                };
                var result = SHFileOperationW(ref operation);

                // A zero result alone is not enough, because the shell can report success while a
                // part of the operation was aborted.
                if (result != 0 || operation.AnyOperationsAborted != 0)
                {
                    Log.Write($"host: could not move {path} to the Recycle Bin (0x{result:X})");
                    return false;
                }
                return true;
            }
            finally
            {
                // Freed only after the call returns, because the shell reads the buffer during the
                // call.
                Marshal.FreeHGlobal(from);
            }
        }
    }
}
