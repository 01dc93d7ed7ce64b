namespace LormeDor.Front.Plugin.Delivery.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.8.1.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("YOUR_GOOGLE_MAPS_API_KEY")]
        public string GoogleMapsApiKey {
            get {
                return ((string)(this["GoogleMapsApiKey"]));
            }
            set {
                this["GoogleMapsApiKey"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://maps.googleapis.com/maps/api/")]
        public string GoogleMapsURI {
            get {
                return ((string)(this["GoogleMapsURI"]));
            }
            set {
                this["GoogleMapsURI"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("45")]
        public int TimeDeliveryByCourier {
            get {
                return ((int)(this["TimeDeliveryByCourier"]));
            }
            set {
                this["TimeDeliveryByCourier"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("25")]
        public int TimeDeliveryByClient {
            get {
                return ((int)(this["TimeDeliveryByClient"]));
            }
            set {
                this["TimeDeliveryByClient"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("transit")]
        public string GoogleMapsStandartMode {
            get {
                return ((string)(this["GoogleMapsStandartMode"]));
            }
            set {
                this["GoogleMapsStandartMode"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("EXACT TIME")]
        public string PrefixCommentTime {
            get {
                return ((string)(this["PrefixCommentTime"]));
            }
            set {
                this["PrefixCommentTime"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("10.0")]
        public double CafeLatitude {
            get {
                return ((double)(this["CafeLatitude"]));
            }
            set {
                this["CafeLatitude"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("20.0")]
        public double CafeLongitude {
            get {
                return ((double)(this["CafeLongitude"]));
            }
            set {
                this["CafeLongitude"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("00000000-0000-0000-0000-000000000000")]
        public global::System.Guid TipTypeId {
            get {
                return ((global::System.Guid)(this["TipTypeId"]));
            }
            set {
                this["TipTypeId"] = value;
            }
        }
    }
}
