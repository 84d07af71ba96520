namespace Iso
{
    /// <summary>
    /// When to render a plugin
    /// 
    /// Plugin render chain to ensure the determinism of who draws what after
    /// the inheritances:
    /// 
    ///   (Override) First -> Write over anything that Iso draws like the
    ///                       background, UI's, fader.
    ///                       
    ///   AfterBackground  -> Write after the background has been drawn but over
    ///                       any Iso drawn objects, UI, and fader.
    ///                       
    ///   AfterObjects     -> Write after all Iso object have been drawn but
    ///                       over any Iso drawn UI's and fader.
    ///                       
    ///   AfterUI          -> Write after all Iso UI's have been drawn but over
    ///                       any Iso drawn fader images, or above UI's.
    ///                       
    ///   (Override) AfterFader -> Write after the fader has been drawn but
    ///                            under fader written UI's.
    /// </summary>
    public enum PluginDrawOrder
    {
        /// <summary>
        /// Members take implicit values 0 to 5 in declaration order, so inserting or reordering
        /// entries changes the number behind each stage and breaks any stored or compared values.
        /// </summary>
        First,
        AfterBackground,
        AfterObjects,
        AfterUI,
        AfterFader,
        /// <summary>
        /// Off is the plugin not drawing at all rather than a stage in the chain.
        /// </summary>
        Off
    }
}
