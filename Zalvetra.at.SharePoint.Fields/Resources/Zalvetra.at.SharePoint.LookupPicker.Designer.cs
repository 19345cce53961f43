namespace Zalvetra.at.SharePoint.Fields.Resources {
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    internal class Zalvetra_at_SharePoint_LookupPicker {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Zalvetra_at_SharePoint_LookupPicker() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Zalvetra.at.SharePoint.Fields.Resources.Zalvetra.at.SharePoint.LookupPicker" +
                            "", typeof(Zalvetra_at_SharePoint_LookupPicker).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string AdditionalDisplayFields {
            get {
                return ResourceManager.GetString("AdditionalDisplayFields", resourceCulture);
            }
        }
        
        internal static string AdditionalSearchFields {
            get {
                return ResourceManager.GetString("AdditionalSearchFields", resourceCulture);
            }
        }
        
        internal static string AllowShowAll {
            get {
                return ResourceManager.GetString("AllowShowAll", resourceCulture);
            }
        }
        
        internal static string BrandingText {
            get {
                return ResourceManager.GetString("BrandingText", resourceCulture);
            }
        }
        
        internal static string ErrorEmptySearchText {
            get {
                return ResourceManager.GetString("ErrorEmptySearchText", resourceCulture);
            }
        }
        
        internal static string ErrorNoMatch {
            get {
                return ResourceManager.GetString("ErrorNoMatch", resourceCulture);
            }
        }
        
        internal static string Filters {
            get {
                return ResourceManager.GetString("Filters", resourceCulture);
            }
        }
        
        internal static string LimitContentTypes {
            get {
                return ResourceManager.GetString("LimitContentTypes", resourceCulture);
            }
        }
        
        internal static string List {
            get {
                return ResourceManager.GetString("List", resourceCulture);
            }
        }
        
        internal static string LookupFilterDescription {
            get {
                return ResourceManager.GetString("LookupFilterDescription", resourceCulture);
            }
        }
        
        internal static string LookupFilterTitle {
            get {
                return ResourceManager.GetString("LookupFilterTitle", resourceCulture);
            }
        }
        
        internal static string LookupPickerDesc {
            get {
                return ResourceManager.GetString("LookupPickerDesc", resourceCulture);
            }
        }
        
        internal static string LookupPickerDialogHeader {
            get {
                return ResourceManager.GetString("LookupPickerDialogHeader", resourceCulture);
            }
        }
        
        internal static string LookupPickerDialogTitle {
            get {
                return ResourceManager.GetString("LookupPickerDialogTitle", resourceCulture);
            }
        }
        
        internal static string LookupPickerTitle {
            get {
                return ResourceManager.GetString("LookupPickerTitle", resourceCulture);
            }
        }
        
        internal static string LookupSettings {
            get {
                return ResourceManager.GetString("LookupSettings", resourceCulture);
            }
        }
        
        internal static string MainDisplayField {
            get {
                return ResourceManager.GetString("MainDisplayField", resourceCulture);
            }
        }
        
        internal static string ScopeFilesOnly {
            get {
                return ResourceManager.GetString("ScopeFilesOnly", resourceCulture);
            }
        }
        
        internal static string ScopeNoFolders {
            get {
                return ResourceManager.GetString("ScopeNoFolders", resourceCulture);
            }
        }
        
        internal static string ScopeRecursiveAll {
            get {
                return ResourceManager.GetString("ScopeRecursiveAll", resourceCulture);
            }
        }
        
        internal static string ScopeRootLevelItems {
            get {
                return ResourceManager.GetString("ScopeRootLevelItems", resourceCulture);
            }
        }
        
        internal static string SearchScope {
            get {
                return ResourceManager.GetString("SearchScope", resourceCulture);
            }
        }
        
        internal static string Web {
            get {
                return ResourceManager.GetString("Web", resourceCulture);
            }
        }
    }
}
