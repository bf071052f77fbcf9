// Stand-in for Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory, which Debian's Mono does not ship.
// Sending to the Recycle Bin moves the folder into the user's trash folder (~/.local/share/Trash/files).
using System;
using System.IO;

namespace Microsoft.VisualBasic.FileIO {
    public enum UIOption { OnlyErrorDialogs = 2, AllDialogs = 3 }
    public enum RecycleOption { DeletePermanently = 2, SendToRecycleBin = 3 }
    public static class FileSystem {
        public static void DeleteDirectory(string directory, UIOption showUI, RecycleOption recycle) {
            if (recycle == RecycleOption.DeletePermanently) { Directory.Delete(directory, true); return; }
            var bin = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Trash", "files");
            Directory.CreateDirectory(bin);
            var target = Path.Combine(bin, Path.GetFileName(Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar)));
            if (Directory.Exists(target) || File.Exists(target)) target += "." + DateTime.UtcNow.Ticks;
            Directory.Move(directory, target);
        }
    }
}
