namespace GallaTor.Data.SqlServer {
    using System.Globalization;
    using System.Reflection;
    using System.Resources;
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "18.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class CB_Data_SqlServer {
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal CB_Data_SqlServer() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("GallaTor.Data.SqlServer.CB_Data_SqlServer", typeof(CB_Data_SqlServer).Assembly);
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
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à -- Commande générée par le programme de mise à jour de la base de données..
        /// </summary>
        internal static string BaseSqlServerDapperUpdater_EnqueueWithInfo_CreatorMessage {
            get {
                return ResourceManager.GetString("BaseSqlServerDapperUpdater_EnqueueWithInfo_CreatorMessage", resourceCulture);
            }
        }
        
        internal static string SqlServerDapperWorker_CreateDbCommand_NotSupportedException {
            get {
                return ResourceManager.GetString("SqlServerDapperWorker_CreateDbCommand_NotSupportedException", resourceCulture);
            }
        }
        
        internal static string SqlServerDapperWorker_LogFileName_InvalidOperationException {
            get {
                return ResourceManager.GetString("SqlServerDapperWorker_LogFileName_InvalidOperationException", resourceCulture);
            }
        }
        
        internal static string SqlServerDapperWorker_Options_InvalidOperationException {
            get {
                return ResourceManager.GetString("SqlServerDapperWorker_Options_InvalidOperationException", resourceCulture);
            }
        }
        
        internal static string SqlServerDapperWorker_SqlPoolCleared_Warning {
            get {
                return ResourceManager.GetString("SqlServerDapperWorker_SqlPoolCleared_Warning", resourceCulture);
            }
        }
        
        internal static string SqlServerDapperWorker_SqlPoolClearedWithAttempts_Warning {
            get {
                return ResourceManager.GetString("SqlServerDapperWorker_SqlPoolClearedWithAttempts_Warning", resourceCulture);
            }
        }
    }
}
