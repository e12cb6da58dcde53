using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media.Imaging;
using Common.Core.Enums;
using Common.Core.Interfaces;
using Common.Infrastructure.ApplicationEnvironment;
using Common.Infrastructure.Enums;
using Common.Infrastructure.MenuItems;
using Common.Localizer.Helpers;
using Common.MVVM;
using Luminar.Core.Documents;
using Luminar.Layers.Models;
using MiplWrapper;
using Prism.Commands;
using Unity;

namespace Luminar.Layers.VIewModels
{
    /// <summary>
    /// Base view model of one row of the layers panel. It mirrors the layer as it was when the row
    /// was built; the panel keeps it in step through the model's events. Its menus reach the layer
    /// through a LayerModel on the row's document.
    /// </summary>
    public abstract class LayerViewModelBase : ObservableItem
    {
        protected readonly ILayer _layer;
        protected readonly LayerModel _layerModel;
        protected List<ICommonMenuItem> _blendModeMenuItems;

        private string _name;
        private bool _isEditing;
        private int _opacity;
        private LayerEnabledEnum _layerEnabled;
        private MiplBlendMode _blendMode;
        private BitmapSource _imageMask;
        private BitmapSource _thumbnail;
        private ObservableCollection<ICommonMenuItem> _popupMenuLayer;
        private ICommonMenuItem _showHideLayerMenuItem;
        private DelegateCommand _copyLayerCommand;
        private DelegateCommand<MiplBlendMode> _previewBlendModeCommand;
        private DelegateCommand _returnBlendModeCommand;

        /// <summary>
        /// No WPF type is touched here: the thumbnail is converted when first read.
        /// </summary>
        protected LayerViewModelBase(ILayer layer, ILuminarImageDocument document, bool isLocked = false)
        {
            _layer = layer;
            _layerModel = new LayerModel(document);
            IsLocked = isLocked;
            _name = layer.Name;
            _opacity = (int)Math.Round(layer.Opacity * 100);
            _layerEnabled = layer.LayerEnabled;
            _blendMode = layer.BlendMode;
        }

        public uint ID => _layer.ID;

        public bool IsLocked { get; }

        public string Name
        {
            get => _name;
            set
            {
                if (_name != value)
                {
                    _name = value;
                    RaisePropertyChanged(nameof(Name));
                }
            }
        }

        /// <summary>
        /// Leaving edit mode commits the name.
        /// </summary>
        public bool IsEditing
        {
            get => _isEditing;
            set
            {
                if (_isEditing != value)
                {
                    _isEditing = value;
                    RaisePropertyChanged(nameof(IsEditing));
                    if (!value)
                    {
                        _layerModel.ChangeLayerName(ID, Name);
                    }
                }
            }
        }

        /// <summary>
        /// A whole percent, 0..100.
        /// </summary>
        public int Opacity
        {
            get => _opacity;
            set
            {
                if (_opacity != value)
                {
                    _opacity = value;
                    RaisePropertyChanged(nameof(Opacity));
                }
            }
        }

        public LayerEnabledEnum LayerEnabled
        {
            get => _layerEnabled;
            set
            {
                if (_layerEnabled != value)
                {
                    _layerEnabled = value;
                    RaisePropertyChanged(nameof(LayerEnabled));
                    UpdateShowHideLayerMenuItemName();
                }
            }
        }

        /// <summary>
        /// The blend mode entries follow it.
        /// </summary>
        public MiplBlendMode BlendMode
        {
            get => _blendMode;
            set
            {
                if (_blendMode != value)
                {
                    _blendMode = value;
                    RaisePropertyChanged(nameof(BlendMode));
                    UpdateSelectionBlendMode();
                }
            }
        }

        public BitmapSource ImageMask
        {
            get => _imageMask;
            set
            {
                _imageMask = value;
                RaisePropertyChanged(nameof(ImageMask));
            }
        }

        /// <summary>
        /// The layer's preview, converted when first read after the row is built or told to update.
        /// </summary>
        public BitmapSource Thumbnail => _thumbnail ??= IOContainer.Instance.Resolve<IConvertImageHelper>().ToBitmapSource(_layer.PreviewImage);

        public ObservableCollection<ICommonMenuItem> PopupMenuLayer
        {
            get => _popupMenuLayer;
            set
            {
                _popupMenuLayer = value;
                RaisePropertyChanged(nameof(PopupMenuLayer));
            }
        }

        public DelegateCommand CopyLayerCommand => _copyLayerCommand ??= new DelegateCommand(_layerModel.AddCopyLayer);

        /// <summary>
        /// Shows a blend mode while the pointer rests on its entry.
        /// </summary>
        public DelegateCommand<MiplBlendMode> PreviewBlendModeCommand =>
            _previewBlendModeCommand ??= new DelegateCommand<MiplBlendMode>(mode => _layerModel.PreviewBlendMode(ID, mode));

        /// <summary>
        /// Shows the committed blend mode again once the pointer leaves the entries.
        /// </summary>
        public DelegateCommand ReturnBlendModeCommand =>
            _returnBlendModeCommand ??= new DelegateCommand(() => _layerModel.ReturnBlendModeAfterPreview(ID, BlendMode));

        /// <summary>
        /// Sets the thumbnail; null takes the layer's preview again.
        /// </summary>
        public void UpdateThumbnail(BitmapSource image)
        {
            _thumbnail = image;
            RaisePropertyChanged(nameof(Thumbnail));
        }

        /// <summary>
        /// One entry per blend mode; executing one commits it.
        /// </summary>
        protected void InitBlendModeMenuItems()
        {
            var setBlendModeCommand = new DelegateCommand<MiplBlendMode>(mode => _layerModel.SetBlendMode(ID, mode));

            _blendModeMenuItems = Enum.GetValues<MiplBlendMode>()
                .Select(mode => (ICommonMenuItem)new MenuSelectableItem(mode.ToString().Translate(), setBlendModeCommand) { CommandParameter = mode })
                .ToList();
        }

        protected void UpdateSelectionBlendMode()
        {
            foreach (var item in _blendModeMenuItems)
            {
                item.IsSelected = Equals(item.CommandParameter, BlendMode);
            }
        }

        /// <summary>
        /// Fills PopupMenuLayer with the full layer menu. The blend mode entries must be built first.
        /// </summary>
        protected void InitLayerMenu()
        {
            _showHideLayerMenuItem = Item(string.Empty, () => _layerModel.ChangeLayerEnabled(ID));
            UpdateShowHideLayerMenuItemName();

            // Paste is offered only once a mask has been copied.
            var pasteMaskCommand = new DelegateCommand(() => _layerModel.PasteLayerMask(_layer), _layerModel.IsCanPasteMask);

            PopupMenuLayer.Add(new MenuSelectableItem("Duplicate Layer".Translate(), CopyLayerCommand));
            PopupMenuLayer.Add(Item("Delete Layer", () => _layerModel.RemoveLayer(ID)));
            PopupMenuLayer.Add(_showHideLayerMenuItem);
            PopupMenuLayer.Add(Item("Rename Layer", () => IsEditing = true));
            PopupMenuLayer.Add(Submenu("Blend Mode", _blendModeMenuItems));
            if (_layer.LayerType == LayerTypeEnum.Image)
            {
                PopupMenuLayer.Add(Submenu("Image Mapping", Enum.GetValues<ImageMappingModes>()
                    .Select(mode => Item(mode.ToString(), () => _layerModel.SetImageMapping(ID, mode)))));
            }

            PopupMenuLayer.Add(Submenu("Mask", new[]
            {
                Item("Fill", () => _layerModel.FillLayerMask(_layer)),
                Item("Invert", () => _layerModel.InvertLayerMask(_layer)),
                Item("Clear", () => _layerModel.ClearLayerMask(_layer)),
                Item("Copy", () =>
                {
                    _layerModel.CopyLayerMask(_layer);
                    pasteMaskCommand.RaiseCanExecuteChanged();
                }),
                new MenuSelectableItem("Paste".Translate(), pasteMaskCommand),
            }));
        }

        private static ICommonMenuItem Item(string name, Action execute)
        {
            return new MenuSelectableItem(name.Translate(), new DelegateCommand(execute));
        }

        private static ICommonMenuItem Submenu(string name, IEnumerable<ICommonMenuItem> items)
        {
            var submenu = new MenuSelectableItem(name.Translate(), null);
            foreach (var item in items)
            {
                submenu.Items.Add(item);
            }

            return submenu;
        }

        private void UpdateShowHideLayerMenuItemName()
        {
            if (_showHideLayerMenuItem != null)
            {
                _showHideLayerMenuItem.Name = LayerEnabled == LayerEnabledEnum.Enabled ? "Hide Layer".Translate() : "Show Layer".Translate();
            }
        }
    }
}
