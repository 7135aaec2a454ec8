using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Xml;

namespace ConfigTuner
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The game's folder, where the user puts the program; no trailing separator.
        /// </summary>
        public static string CurrentFolder;
        /// <summary>
        /// The game's version, such as 0.9.15.1: the name of the res_mods folder that the game reads.
        /// </summary>
        public static string fullVersion;
        public static string engineConfig;
        public static string graphicsSettings;

        private void App_OnStartup(object sender, StartupEventArgs e)
        {
            CurrentFolder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            var xmlDoc = new XmlDocument();
            try
            {
                xmlDoc.Load(CurrentFolder + @"\version.xml");
                // The version text reads like " v.0.9.15.1 #298 ".
                fullVersion = xmlDoc.DocumentElement.SelectSingleNode("/version.xml/version")
                    .InnerText.Trim().Split(' ')[0].Replace("v.", "");
            }
            catch (System.Exception)
            {
                MessageBox.Show(Loc("IncorrectFolderMsg"), Loc("IncorrectFolder"), MessageBoxButton.OK, MessageBoxImage.Hand);
                Shutdown();
                return;
            }
            engineConfig = CurrentFolder + @"\res_mods\" + fullVersion + @"\engine_config.xml";
            graphicsSettings = CurrentFolder + @"\res_mods\" + fullVersion + @"\system\data\graphics_settings.xml";
            new MainWindow().Show();
        }

        /// <summary>
        /// The Russian string for key under a Russian UI culture, else its English key + "_en".
        /// </summary>
        public static string Loc(string key)
        {
            if (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName != "ru")
                key += "_en";
            return ConfigTuner.Properties.Resources.ResourceManager.GetString(key);
        }

        /// <summary>
        /// Writes an embedded resource to file; an existing file stays as it is unless overwrite is
        /// set.
        /// </summary>
        public static void ExtractResource(string file, string resourceName, bool overwrite)
        {
            if (!overwrite && File.Exists(file))
                return;
            using (var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            using (var output = File.Create(file))
                resource.CopyTo(output);
        }
    }
}
