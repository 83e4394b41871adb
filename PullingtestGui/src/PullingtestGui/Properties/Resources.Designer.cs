namespace PullingtestGui.Properties {
    
    
    /// <summary>
    /// Strongly typed access to the images of Resources.resx (the four toolbar button images).
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        internal Resources() {
        }
        
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("PullingtestGui.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }
        
        internal static System.Drawing.Bitmap system_search {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("system_search")));
            }
        }
        
        internal static System.Drawing.Bitmap edit_clear {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("edit_clear")));
            }
        }
        
        internal static System.Drawing.Bitmap media_playback_stop {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("media_playback_stop")));
            }
        }
        
        internal static System.Drawing.Bitmap media_record {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("media_record")));
            }
        }
    }
}
