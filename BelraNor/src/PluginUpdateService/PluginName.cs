namespace BelraNor.PluginUpdateService {
    
    
    /// <summary>
    /// The plug-ins the update service knows; sent by name in GetLatestVersion.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public enum PluginName {
        
        BelraNor,
    }
    
    public delegate void GetLatestVersionCompletedEventHandler(object sender, GetLatestVersionCompletedEventArgs e);
}
