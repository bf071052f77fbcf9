/*
 * Lists, installs and removes Battlefield 2 add-on folders in a mods directory beside the chosen
 * BF2.exe. Scan merges the fixed Catalog with other installed folders and reads each folder's
 * mod.desc for a version. Installing takes two steps. Download fetches a manifest package into a
 * cache. InstallArchive then unpacks it into a staging folder and moves it into place only after
 * every entry passes its checks. SafeFolder vets folder names from packages, callers and the disk
 * before they are joined into paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Microsoft.VisualBasic.FileIO;

namespace RalriFen.Launcher
{
    public sealed class ModDefinition
    {
        public string Id;
        public string Name;
        public string Folder;
        public string Description;
        public bool Included;
        public ModDefinition(string id, string name, string folder, string description, bool included = false)
        {
            Id = id; Name = name; Folder = folder; Description = description; Included = included;
        }
    }

    /// <summary>
    /// One row of the library view. Definition is null for a folder outside Catalog, and Removable
    /// is false for anything that is not installed or is marked Included.
    /// </summary>
    public sealed class InstalledMod
    {
        public ModDefinition Definition;
        public string Folder;
        public string Name;
        public string Version;
        public bool Installed;
        public bool Removable;
    }

    public sealed class ModPackage
    {
        public string id { get; set; }
        public string folder { get; set; }
        public string version { get; set; }
        public string url { get; set; }
        public string sha256 { get; set; }
        public long bytes { get; set; }
        /// <summary>
        /// Upper bound on the summed uncompressed entry sizes; InstallArchive refuses an archive
        /// that goes over it.
        /// </summary>
        public long unpacked_bytes { get; set; }
    }
    public sealed class ModManifest
    {
        public int version { get; set; }
        public List<ModPackage> packages { get; set; }
    }
    public sealed class ModProgress
    {
        public string Message;
        public int Percent;
        public ModProgress(string message, int percent) { Message = message; Percent = percent; }
    }

    public static class ModLibrary
    {
        /// <summary>
        /// Catalog rows appear in Scan even when not installed. The two entries built with included
        /// set to true can never be uninstalled or shown as removable.
        /// </summary>
        public static readonly ModDefinition[] Catalog =
        {
            new ModDefinition("bf2", "Battlefield 2", "bf2", "The base game and its built-in co-op. These files belong to your installation.", true),
            new ModDefinition("xpack", "Special Forces", "xpack", "The Battlefield 2: Special Forces expansion: night operations, gadgets and eight new maps.", true),
            new ModDefinition("bf2all64", "BF2 All 64", "bf2all64", "Every map in its 64-player size, with co-op against bots."),
            new ModDefinition("64coop20ya", "64 Co-op 20YA", "64coop20ya", "64-player co-op on the anniversary map pack."),
            new ModDefinition("aix2", "AIX 2", "aix2", "Artificial Intelligence eXperience: smarter bots, new weapons and vehicles."),
            new ModDefinition("poe2", "Point of Existence 2", "poe2", "Modern armies and large combined-arms battles."),
            new ModDefinition("bf2sp64", "BF2 SP 64", "bf2sp64", "Single-player and co-op maps in their 64-player size.")
        };

        /// <summary>
        /// Accepts 1 to 64 characters: letters, digits, underscore and hyphen anywhere, with spaces
        /// and dots allowed only in the middle. For example "aix2" and "my mod" pass, while "..",
        /// "a." and "x/y" fail, so a checked name cannot leave or cross the mods folder.
        /// </summary>
        public static bool SafeFolder(string folder)
        {
            return folder != null && Regex.IsMatch(folder, "^[A-Za-z0-9_-](?:[A-Za-z0-9 _.-]{0,62}[A-Za-z0-9_-])?$");
        }

        /// <summary>
        /// Throws when the normalized path is empty, so a caller that can run without a game path
        /// must test NormalizePath first, as Scan does.
        /// </summary>
        private static string ModsFolder(string gamePath)
        {
            var exe = Game.NormalizePath(gamePath);
            if (exe == "") throw new InvalidDataException("Choose your installed BF2.exe first.");
            return Path.Combine(Path.GetDirectoryName(exe), "mods");
        }

        /// <summary>
        /// Returns every Catalog row, installed or not, followed by installed extra folders sorted
        /// case-insensitively. With no game path, mods is null and every catalog row comes back not
        /// installed.
        /// </summary>
        public static List<InstalledMod> Scan(string gamePath)
        {
            var mods = Game.NormalizePath(gamePath) == "" ? null : ModsFolder(gamePath);
            var rows = Catalog.Select(d => Row(mods, d.Folder, d)).ToList();
            if (mods != null && Directory.Exists(mods))
                foreach (var folder in Directory.GetDirectories(mods).Select(Path.GetFileName).Where(f => SafeFolder(f) && !Catalog.Any(d => string.Equals(d.Folder, f, StringComparison.OrdinalIgnoreCase))).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                {
                    var row = Row(mods, folder, null);
                    if (row.Installed) rows.Add(row);
                }
            return rows;
        }

        private static InstalledMod Row(string mods, string folder, ModDefinition definition)
        {
            var desc = mods == null ? null : Path.Combine(mods, folder, "mod.desc");
            var installed = desc != null && File.Exists(desc);
            string version = null;
            if (installed)
                try { version = XDocument.Load(desc).Descendants("version").Select(v => v.Value.Trim()).FirstOrDefault(); }
                catch (Exception) { }
            return new InstalledMod { Definition = definition, Folder = folder, Name = definition == null ? folder : definition.Name, Version = version, Installed = installed, Removable = installed && (definition == null || !definition.Included) };
        }

        /// <summary>
        /// Creates mods if needed, then writes and deletes a uniquely named empty file. Only IO and
        /// access errors become false; the InvalidDataException raised when no game path is set
        /// still escapes.
        /// </summary>
        public static bool CanWrite(string gamePath)
        {
            try
            {
                var probe = Path.Combine(Directory.CreateDirectory(ModsFolder(gamePath)).FullName, ".write-" + Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllBytes(probe, new byte[0]);
                File.Delete(probe);
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        public static ModManifest DownloadManifest()
        {
            return Network.Request<ModManifest>("mods/manifest", null);
        }

        public static string Download(ModPackage package, string cache, CancellationToken token, IProgress<ModProgress> progress)
        {
            if (!SafeFolder(package.folder)) throw new InvalidDataException("Unsupported game mod.");
            Directory.CreateDirectory(cache);
            // The archive is named after the package folder, which is why the name is vetted
            // first; the returned path is what InstallArchive takes.
            var archive = Path.Combine(cache, package.folder + ".zip");
            Network.DownloadFile(package.url, archive, package.bytes, package.sha256, token, progress);
            return archive;
        }

        public static void InstallArchive(string archive, ModPackage package, string gamePath, CancellationToken token, IProgress<ModProgress> progress)
        {
            if (!SafeFolder(package.folder)) throw new InvalidDataException("Unsupported game mod.");
            var mods = Path.GetFullPath(ModsFolder(gamePath));
            var target = Path.Combine(mods, package.folder);
            if (Directory.Exists(target)) throw new InvalidDataException("A " + package.folder + " folder is already in your mods folder. Uninstall it first.");
            // Directory.Move cannot cross volumes, so staging inside mods keeps the final move
            // possible. A failed install also leaves no partial target.
            var staging = Path.Combine(mods, ".staging-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            try
            {
                using (var zip = ZipFile.OpenRead(archive))
                {
                    long unpacked = 0;
                    var done = 0;
                    foreach (var entry in zip.Entries)
                    {
                        token.ThrowIfCancellationRequested();
                        // An entry that resolves outside staging, such as one named ../x.dll,
                        // stops the whole install.
                        var path = Path.GetFullPath(Path.Combine(staging, entry.FullName));
                        if (!path.StartsWith(staging + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The mod package has a file outside its folder. Nothing was installed.");
                        // Declared sizes are summed before each write: with a limit of 100 and
                        // entries of 40, 40 and 40, the third brings the total to 120 and throws
                        // before it is extracted.
                        unpacked += entry.Length;
                        if (unpacked > package.unpacked_bytes) throw new InvalidDataException("The mod package is larger than its published size. Nothing was installed.");
                        // An entry with an empty Name is a directory entry and only creates its
                        // folder. ExtractToFile without overwrite throws on a repeated file name.
                        Directory.CreateDirectory(entry.Name == "" ? path : Path.GetDirectoryName(path));
                        if (entry.Name != "") entry.ExtractToFile(path);
                        // Percent counts entries, not bytes: three entries report 33, 66 and 100.
                        if (progress != null) progress.Report(new ModProgress("Installing", ++done * 100 / zip.Entries.Count));
                    }
                }
                // This is the same file Scan uses to decide that a mod is installed.
                if (!File.Exists(Path.Combine(staging, "mod.desc"))) throw new InvalidDataException("The mod package has no mod.desc. Nothing was installed.");
                token.ThrowIfCancellationRequested();
                Directory.Move(staging, target);
            }
            finally { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
        }

        public static void Uninstall(string gamePath, string folder)
        {
            var definition = Catalog.FirstOrDefault(d => string.Equals(d.Folder, folder, StringComparison.OrdinalIgnoreCase));
            // Included catalog folders and names that fail SafeFolder are refused before any path
            // is built.
            if (!SafeFolder(folder) || (definition != null && definition.Included)) throw new InvalidDataException("Base game files are protected.");
            var path = Path.Combine(ModsFolder(gamePath), folder);
            if (!Directory.Exists(path)) throw new InvalidDataException(Network.ModName(folder) + " is not installed.");
            // The folder goes to the Recycle Bin rather than being deleted outright, and only
            // error dialogs are shown.
            FileSystem.DeleteDirectory(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
        }
    }
}
