namespace LormeDor.Front.Plugin.Delivery.Properties {
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("LormeDor.Front.Plugin.Delivery.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }
        
        internal static string StartingMessage {
            get {
                return ResourceManager.GetString("StartingMessage");
            }
        }
        
        internal static string PickUp {
            get {
                return ResourceManager.GetString("PickUp");
            }
        }
        
        internal static string Delivery {
            get {
                return ResourceManager.GetString("Delivery");
            }
        }
        
        internal static string ExactTimePickUp {
            get {
                return ResourceManager.GetString("ExactTimePickUp");
            }
        }
        
        internal static string ExactTimeDelivery {
            get {
                return ResourceManager.GetString("ExactTimeDelivery");
            }
        }
        
        internal static string Distance {
            get {
                return ResourceManager.GetString("Distance");
            }
        }
        
        internal static string To {
            get {
                return ResourceManager.GetString("To");
            }
        }
        
        internal static string SouthWest {
            get {
                return ResourceManager.GetString("SouthWest");
            }
        }
        
        internal static string SouthEast {
            get {
                return ResourceManager.GetString("SouthEast");
            }
        }
        
        internal static string NorthWest {
            get {
                return ResourceManager.GetString("NorthWest");
            }
        }
        
        internal static string NorthEast {
            get {
                return ResourceManager.GetString("NorthEast");
            }
        }
    }
}
