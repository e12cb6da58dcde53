using System.Windows.Input;
using System.Windows.Media;

namespace Luminar.Layers.DataModels
{
    /// <summary>
    /// An entry of the panel's add-layer popup: a command with its text and icons.
    /// </summary>
    public class LuminarPopupMenuItem
    {
        public string Name { get; set; }

        public ICommand Command { get; set; }

        public double ImageWidth { get; set; }

        public double ImageHeight { get; set; }

        public ImageSource Image { get; set; }

        public ImageSource ImageOver { get; set; }

        public ImageSource ImageSelected { get; set; }
    }
}
