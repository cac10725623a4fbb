using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace CommonRegister.Helpers
{
    /// <summary>
    /// Loads the library's language dictionary into the application's resources and names the
    /// library's images.
    /// </summary>
    public static class ResourceDictionaryHelper
    {
        private const string ResourceRoot = "pack://application:,,,/CommonRegister;component/Resources/";
        private const string DefaultLanguage = "en-US";

        public static string IconPath => ResourceRoot + "Images/icon.png";
        public static string ErrorImagePath => ResourceRoot + "Images/error.png";
        public static string SmallErrorImagePath => ResourceRoot + "Images/smallError.png";
        public static string SuccessImagePath => ResourceRoot + "Images/success.png";

        private static ResourceDictionary _language;

        /// <summary>
        /// Merges the default language dictionary into the application's resources, once.
        /// </summary>
        public static void Init()
        {
            OnUiThread(() =>
            {
                if (_language == null)
                {
                    _language = Load(DefaultLanguage);
                    Application.Current.Resources.MergedDictionaries.Add(_language);
                }
            });
        }

        /// <summary>
        /// Swaps in the dictionary of the culture, or of its language, or the default one.
        /// </summary>
        public static void InitLanguageResource(CultureInfo culture)
        {
            Init();
            OnUiThread(() =>
            {
                var dictionary = Load(culture.Name) ?? Load(culture.TwoLetterISOLanguageName) ?? Load(DefaultLanguage);
                var merged = Application.Current.Resources.MergedDictionaries;
                merged[merged.IndexOf(_language)] = dictionary;
                _language = dictionary;
            });
        }

        /// <summary>
        /// Runs at once on the UI thread. From another thread it is queued without waiting, ahead
        /// of that thread's later Dispatcher.Invoke calls, so a static constructor that runs on a
        /// worker thread never blocks on the UI thread.
        /// </summary>
        private static void OnUiThread(Action action)
        {
            var dispatcher = Application.Current.Dispatcher;
            if (dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                dispatcher.BeginInvoke(DispatcherPriority.Send, action);
            }
        }

        private static ResourceDictionary Load(string name)
        {
            try
            {
                return new ResourceDictionary { Source = new Uri(ResourceRoot + "Language/" + name + ".xaml") };
            }
            catch (IOException)
            {
                return null;
            }
        }
    }
}
