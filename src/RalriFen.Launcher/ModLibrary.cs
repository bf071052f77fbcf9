using System;
using System.Collections.Generic;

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
}
