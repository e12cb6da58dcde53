// Stand-in for the host's infrastructure library (Common.Infrastructure): menu items, the layer
// enums and the host's one Unity container with the registrations the layers panel resolves.
namespace Common.Infrastructure.MenuItems
{
    using System.Collections.ObjectModel;
    using System.Windows.Input;
    using Common.MVVM;

    public interface ICommonMenuItem
    {
        string Name { get; set; }
        ICommand Command { get; }
        object CommandParameter { get; set; }
        bool IsSelected { get; set; }

        /// <summary>The submenu.</summary>
        ObservableCollection<ICommonMenuItem> Items { get; }
    }

    public class MenuSelectableItem : ObservableItem, ICommonMenuItem
    {
        private string _name;
        private bool _isSelected;

        public MenuSelectableItem(string name, ICommand command)
        {
            _name = name;
            Command = command;
        }

        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                RaisePropertyChanged(nameof(Name));
            }
        }

        public ICommand Command { get; }

        public object CommandParameter { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
                RaisePropertyChanged(nameof(IsSelected));
            }
        }

        public ObservableCollection<ICommonMenuItem> Items { get; } = new ObservableCollection<ICommonMenuItem>();
    }
}

namespace Common.Infrastructure.Enums
{
    public enum LayerTypeEnum
    {
        Image,
        Adjustment,
    }

    public enum LayerImageTypeEnum
    {
        UsedOriginalImage,
        LoadedImage,
    }

    public enum ImageMappingModes
    {
        Fit,
        Fill,
    }
}

namespace Common.Infrastructure.ApplicationEnvironment
{
    using Luminar.Core.Interfaces;
    using MiplWrapper;
    using Unity;

    public static class IOContainer
    {
        public static IUnityContainer Instance { get; } = new UnityContainer()
            .RegisterType<ITextureLoader, TextureLoader>()
            .RegisterType<IImageReaderWrapper, ImageReaderWrapper>()
            .RegisterType<IResultFactory, ResultFactory>()
            .RegisterType<IConvertImageHelper, ConvertImageHelper>()
            .RegisterSingleton<ILayersService, LayersService>()
            .RegisterSingleton<IMasksService, MasksService>();
    }
}
