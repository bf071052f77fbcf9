namespace RalriFen.Launcher {
    public static class BuildInfo {
        public const string Version = "1.0.0";
    }
}
