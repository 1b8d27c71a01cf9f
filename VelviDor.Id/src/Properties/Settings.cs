/*
 * Exposes read-only, application-scoped configuration values: grid dimensions, database file
 * names, layout coefficients, a temp folder name, and the path, lock file and arguments for an
 * external program. Every value is returned as a string. Each is read by name from the shared
 * settings store, which falls back to the value in its DefaultSettingValue attribute when the
 * configuration file gives none.
 */
namespace VelviDor.Id.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "12.0.0" +
        ".0")]
    public sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        /// <summary>
        /// One instance is built when the type is initialised and wrapped by
        /// ApplicationSettingsBase.Synchronized, so reads from several threads go through a
        /// thread-safe wrapper rather than separate copies.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        /// <summary>
        /// Callers reach every setting through this shared instance; no other instance is exposed.
        /// </summary>
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("8")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        public string RowsCount {
            get {
                // The indexer key must match the property name exactly; renaming one without the
                // other breaks the lookup for that setting.
                return ((string)(this["RowsCount"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("12")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        public string ColumnsCount {
            get {
                return ((string)(this["ColumnsCount"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("StaticData.db")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        public string StaticDBFile {
            get {
                return ((string)(this["StaticDBFile"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Errors.db")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        public string ErrorsDbFile {
            get {
                return ((string)(this["ErrorsDbFile"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1.5")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        public string PlateActiveRowHeightCoef {
            get {
                return ((string)(this["PlateActiveRowHeightCoef"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("3")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        public string PlateActiveColumnWidthCoef {
            get {
                return ((string)(this["PlateActiveColumnWidthCoef"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("VelviDor")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        public string TempFolderName {
            get {
                return ((string)(this["TempFolderName"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("DynamicData.db")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        public string DynamicDBFile {
            get {
                return ((string)(this["DynamicDBFile"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("C:\\ProgramData\\Oracle\\Java\\javapath\\javaw.exe")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        public string SAIexefile {
            get {
                return ((string)(this["SAIexefile"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("C:\\SAIDataSystem\\MALDI\\saldef\\MALDIMainFrame.lockfile")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        public string SAIlockfile {
            get {
                return ((string)(this["SAIlockfile"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("-mx500000000 uk.co.saiman.msapex.wmaldi.MALDIMainFrame c:\\windows\\system\\saienv" +
            "iropath.txt")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        public string SAIexeparams {
            get {
                return ((string)(this["SAIexeparams"]));
            }
        }
    }
}
