namespace MauiRouteApp.Datatier.Maindefs {
    public class SystemSettings
    {
        /// <summary>
        /// The id, then one version string per app and platform, left empty until set.
        /// </summary>
        public string _id = Constants.nullID;
        public string ezQualityAndroidVersion = "";
        public string ezQualityIOSVersion = "";
        public string cylaTroAndroidVersion = "";
        public string cylaTroIOSVersion = "";
        public string ezRunnerAndroidVersion = "";
        public string ezRunnerIOSVersion = "";
        public string ezRunnerToolsAndroidVersion = "";
        public string ezRunnerToolsIOSVersion = "";
    }
}
