/*
 * Records a staged driver version in a small key=value file and later answers whether that version
 * is still pending. Write builds the lines (DriverVer, Staged, BootId, ReinstallFlagged) and
 * replaces the file through a temp file and a rename. Field and ReadField read single values back,
 * and StagedVersion, ReinstallFlagged and RebootedSinceStaging build on them. When PathOverride is
 * set, every operation uses plain File calls on that path; otherwise all access goes through
 * MarkerPathSecurity handles on a fixed directory under the 64-bit Program Files. CurrentBootId,
 * or BootIdOverride when set, supplies the boot number that both Write and RebootedSinceStaging
 * use.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Fennefen.Gui.Services
{
    // Marker for a staged driver version that is still pending a reboot or reinstall.
    internal static class DriverSwitchMarker
    {
        /// <summary>
        /// When set, the marker lives at this exact path and Dir becomes its directory, or "." if
        /// it has none. The MarkerPathSecurity calls are then bypassed.
        /// </summary>
        internal static string? PathOverride;
        /// <summary>
        /// When set, CurrentBootId returns this value without touching the registry.
        /// </summary>
        internal static long? BootIdOverride;

        private const string Field_BootId = "BootId";

        public static string Dir =>
            PathOverride != null ? System.IO.Path.GetDirectoryName(PathOverride) ?? "."
                                 : System.IO.Path.Combine(MarkerPathSecurity.ProgramFiles64(), "fennefen-driver-state");

        public static string Path => PathOverride ?? System.IO.Path.Combine(Dir, "pending");

        // Any failure to inspect the marker counts as "present".
        public static bool Exists()
        {
            try
            {
                if (PathOverride != null) return File.Exists(Path);
                using var dir = MarkerPathSecurity.Acquire(Dir, create: false);
                // A null directory handle means there is no directory, which counts as no marker.
                if (dir == null) return false;
                using var handle = MarkerPathSecurity.OpenMarker(Path);
                return handle != null;
            }
            catch
            {
                return true;
            }
        }

        public static void EnsureDirectorySecurity()
        {
            if (PathOverride != null) { Directory.CreateDirectory(Dir); return; }
            using var dir = MarkerPathSecurity.Acquire(Dir, create: true);
        }

        public static long? CurrentBootId()
        {
            if (BootIdOverride.HasValue) return BootIdOverride;
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\PrefetchParameters");
                var value = key?.GetValue(Field_BootId);
                // Only 32-bit and 64-bit integer registry values are accepted; a missing key, a
                // missing value or any other type gives null.
                return value switch
                {
                    int i => i,
                    long l => l,
                    _ => null
                };
            }
            catch
            {
                return null;
            }
        }

        // Replaces the marker entirely via a temp file and a rename.
        public static void Write(string driverVer, bool reinstallFlagged)
        {
            var bootId = CurrentBootId();
            // The BootId line is left empty when the boot id cannot be read, so
            // RebootedSinceStaging later returns false for this marker.
            string contents =
                $"DriverVer={driverVer}\r\n" +
                $"Staged={DateTime.Now:yyyy-MM-dd HH:mm:ss}\r\n" +
                $"BootId={(bootId?.ToString() ?? "")}\r\n" +
                $"ReinstallFlagged={(reinstallFlagged ? 1 : 0)}\r\n";

            if (PathOverride != null)
            {
                Directory.CreateDirectory(Dir);
                File.WriteAllText(Path, contents);
                return;
            }
            using var dir = MarkerPathSecurity.Acquire(Dir, create: true);
            using (MarkerPathSecurity.OpenMarker(Path)) { }
            // The temp file sits in the same directory as the marker, so the File.Move below is a
            // rename within one directory.
            string tempFile = System.IO.Path.Combine(Dir, ".pending-" + Guid.NewGuid().ToString("N"));
            bool tempFileExists = false;
            try
            {
                using (var stream = MarkerPathSecurity.CreateNewMarker(tempFile))
                {
                    // From here the temp file exists. The flag stays true until the rename
                    // succeeds, so the finally block deletes a partly written temp file on any
                    // failure.
                    tempFileExists = true;
                    using (var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false), 1024, leaveOpen: true))
                    {
                        writer.Write(contents);
                        writer.Flush();
                        // Flushes the writer into the stream and then the stream to disk, before
                        // the rename exposes the new content.
                        stream.Flush(flushToDisk: true);
                    }
                }
                // Overwrites any existing marker, so the old content is replaced as a whole rather
                // than merged.
                File.Move(tempFile, Path, true);
                tempFileExists = false;
            }
            finally
            {
                if (tempFileExists) File.Delete(tempFile);
            }
        }

        private static string? Field(string name)
        {
            try
            {
                if (PathOverride != null)
                {
                    return ReadField(File.Exists(Path) ? File.ReadAllLines(Path) : null, name);
                }
                using var dir = MarkerPathSecurity.Acquire(Dir, create: false);
                if (dir == null) return null;
                using var handle = MarkerPathSecurity.OpenMarker(Path);
                if (handle == null) return null;
                using var stream = new FileStream(handle, FileAccess.Read);
                // A file over 16384 bytes is treated as unreadable and gives null.
                if (stream.Length > 16384) return null;
                using var reader = new StreamReader(stream);
                // Splitting on '\n' leaves the trailing '\r' of each line; ReadField's Trim
                // removes it, so "BootId=42\r" yields "42".
                return ReadField(reader.ReadToEnd().Split('\n'), name);
            }
            catch
            {
                return null;
            }
        }

        private static string? ReadField(string[]? lines, string name)
        {
            if (lines == null) return null;
            foreach (var line in lines)
            {
                if (line.StartsWith(name + "=", StringComparison.Ordinal))
                {
                    return line[(name.Length + 1)..].Trim();
                }
            }
            // A readable marker without the field gives an empty string, while a missing or
            // unreadable marker gives null. StagedVersion passes both through.
            return "";
        }

        public static string? StagedVersion() => Field("DriverVer");
        /// <summary>
        /// Only the exact value "1" counts; null, empty or "0" all give false.
        /// </summary>
        public static bool ReinstallFlagged() => Field("ReinstallFlagged") == "1";

        public static bool RebootedSinceStaging()
        {
            var stagedBoot = Field(Field_BootId);
            if (string.IsNullOrEmpty(stagedBoot) || !long.TryParse(stagedBoot, out var stagedBootLong))
            {
                return false;
            }
            var currentBoot = CurrentBootId();
            // Example: a staged BootId of 41 and a current one of 42 gives true. Equal values, or
            // a current id that cannot be read, give false.
            return currentBoot.HasValue && currentBoot.Value > stagedBootLong;
        }

        public static bool Clear()
        {
            try
            {
                if (PathOverride != null)
                {
                    if (File.Exists(Path)) File.Delete(Path);
                    return !File.Exists(Path);
                }
                using var dir = MarkerPathSecurity.Acquire(Dir, create: false);
                // A missing directory or marker counts as already cleared and returns true; only
                // an exception gives false.
                if (dir == null) return true;
                using (var handle = MarkerPathSecurity.OpenMarker(Path))
                {
                    if (handle == null) return true;
                }
                File.Delete(Path);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
