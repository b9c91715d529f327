namespace AlveZa.Properties {
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "14.0.0.0")]
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public Settings() {
        }
        
        private void SettingChangingEventHandler(object sender, global::System.Configuration.SettingChangingEventArgs e) {
        }
        
        private void SettingsSavingEventHandler(object sender, global::System.ComponentModel.CancelEventArgs e) {
        }
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string PreviewZoomMode {
            get {
                return ((string)(this[StringDecryptor.dg(1314556986)]));
            }
            set {
                this[StringDecryptor.dg(1314556986)] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public double PreviewZoom {
            get {
                return ((double)(this[StringDecryptor.dg(1314556960)]));
            }
            set {
                this[StringDecryptor.dg(1314556960)] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string PreviewWindowState {
            get {
                return ((string)(this[StringDecryptor.dg(1314556946)]));
            }
            set {
                this[StringDecryptor.dg(1314556946)] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int PreviewTop {
            get {
                return ((int)(this[StringDecryptor.dg(1314557179)]));
            }
            set {
                this[StringDecryptor.dg(1314557179)] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int PreviewLeft {
            get {
                return ((int)(this[StringDecryptor.dg(1314557156)]));
            }
            set {
                this[StringDecryptor.dg(1314557156)] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int PreviewHeight {
            get {
                return ((int)(this[StringDecryptor.dg(1314557142)]));
            }
            set {
                this[StringDecryptor.dg(1314557142)] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int PreviewWidth {
            get {
                return ((int)(this[StringDecryptor.dg(1314557122)]));
            }
            set {
                this[StringDecryptor.dg(1314557122)] = value;
            }
        }
    }
}
