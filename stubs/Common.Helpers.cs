// Stand-in for the host's small helper libraries: the localizer (Common.Localizer), the file
// dialogs (Common.Files) and the plug-in state (Common.Plugin).
namespace Common.Localizer.Helpers
{
    public static class TranslatorExtension
    {
        /// <summary>The English text is the key, and no other language ships.</summary>
        public static string Translate(this string text) => text;
    }
}

namespace Common.Files.Helpers
{
    using System.Windows.Forms;

    public static class FileDialogHelper
    {
        public static OpenFileDialog CreateOpenFileDialog(bool multiselect)
        {
            return new OpenFileDialog
            {
                Multiselect = multiselect,
                Filter = "Image files|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp",
            };
        }
    }
}

namespace Common.Plugin
{
    /// <summary>The host sets these when another application starts it as a plug-in.</summary>
    public class PluginManager
    {
        public static PluginManager Instance { get; } = new PluginManager();

        public bool IsPluginMode { get; set; }

        public string OriginalImageName { get; set; }
    }
}
