namespace lorrira.Mosaic.UI.Rapid.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.12.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::lorrira.Mosaic.UI.Rapid.ProgramConfig ProgramConfig {
            get {
                return ((global::lorrira.Mosaic.UI.Rapid.ProgramConfig)(this["ProgramConfig"]));
            }
            set {
                this["ProgramConfig"] = value;
            }
        }
    }
}
