/*
 * String names for the application's UI regions; each value matches its field name except
 * Document, which is "MainRegion", and Floating, which is "FloatingOnly".
 */
namespace DradaLio.Shared.Views
{
    public static class RegionNames
    {
        public static string Document = "MainRegion";
        public static string LeftDock = "LeftDock";
        public static string RightDock = "RightDock";
        public static string BottomDock = "BottomDock";
        public static string FloatingDock = "FloatingDock";
        public static string Floating = "FloatingOnly";
        public static string Notifications = "Notifications";
    }
}
