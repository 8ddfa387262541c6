namespace FenlaTix.Settings {
    [global::System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.14.0.0")]
    internal sealed partial class Algorithms : global::System.Configuration.ApplicationSettingsBase {
        
        private static Algorithms defaultInstance = ((Algorithms)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Algorithms())));
        
        public static Algorithms Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("16")]
        public int Nearest_KNearest {
            get {
                return ((int)(this["Nearest_KNearest"]));
            }
            set {
                this["Nearest_KNearest"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0.01")]
        public double Nearest_ForwardMinFactor {
            get {
                return ((double)(this["Nearest_ForwardMinFactor"]));
            }
            set {
                this["Nearest_ForwardMinFactor"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2.2")]
        public double Nearest_PairMaxFactor {
            get {
                return ((double)(this["Nearest_PairMaxFactor"]));
            }
            set {
                this["Nearest_PairMaxFactor"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("16")]
        public int Stairs_KNearest {
            get {
                return ((int)(this["Stairs_KNearest"]));
            }
            set {
                this["Stairs_KNearest"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0.01")]
        public double Stairs_ForwardMinFactor {
            get {
                return ((double)(this["Stairs_ForwardMinFactor"]));
            }
            set {
                this["Stairs_ForwardMinFactor"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2.2")]
        public double Stairs_PairMaxFactor {
            get {
                return ((double)(this["Stairs_PairMaxFactor"]));
            }
            set {
                this["Stairs_PairMaxFactor"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool Stairs_CreateStairs {
            get {
                return ((bool)(this["Stairs_CreateStairs"]));
            }
            set {
                this["Stairs_CreateStairs"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0.1")]
        public double Stairs_TolZ {
            get {
                return ((double)(this["Stairs_TolZ"]));
            }
            set {
                this["Stairs_TolZ"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("8")]
        public int Stairs_LookAhead {
            get {
                return ((int)(this["Stairs_LookAhead"]));
            }
            set {
                this["Stairs_LookAhead"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0.5")]
        public double Stairs_WXY {
            get {
                return ((double)(this["Stairs_WXY"]));
            }
            set {
                this["Stairs_WXY"] = value;
            }
        }
    }
}
