namespace BelraNor
{
    /// <summary>
    /// The plug-in's name as the host shows it, and the files beside the plug-in that the host
    /// reads: its help document and header image.
    /// </summary>
    internal static class CommonData
    {
        internal const string ProductName = "BelraNor";
        internal const string DocFile = "TorbeRaPlugin.htm";
        internal const string HeaderImage = "wp_plugin_icon.png";
    }
}
