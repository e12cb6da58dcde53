/*
 * Keeps a layers panel in step with a LayersModel, showing each model layer as a
 * LayerViewModelBase item in _layers and passing the user's actions to the model by layer ID.
 * Commands are created lazily and call into _layersModel. The model's events come back through the
 * On* handlers, which find the matching item by ID and update it, so the order, opacity and
 * enabled state shown on screen follow the model rather than lead it. The constructor subscribes
 * to the model and builds the add-layer popup, so a non-null LayersModel is required. _layers is
 * not created here and must be assigned (through Layers or by a derived class) before any command
 * or event handler reads it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media.Imaging;
using Common.Core.Enums;
using Common.Files.Helpers;
using Luminar.Layers.DataModels;
using Luminar.Layers.Models;
using Prism.Commands;
using Common.Core.Interfaces;
using Luminar.Core.Containers;
using Common.Infrastructure;
using Common.Infrastructure.Enums;
using Common.Infrastructure.MenuItems;
using Common.Localizer.Helpers;
using Common.MVVM;
using Common.MVVM.DataModels;


namespace Luminar.Layers.VIewModels
{
    /// <summary>
    /// Derived classes fill _layers and the remaining popup menus, and can hook
    /// UpdateCurrentLayerElements and OnLayerEnabledChanged to refresh their own controls.
    /// </summary>
    public abstract class LayersViewModelBase : ObservableItem
    {
        /// <summary>
        /// Shared with derived classes. Every command forwards to this model, and every subscribed
        /// event comes from it.
        /// </summary>
        protected readonly LayersModel _layersModel;
        /// <summary>
        /// Used only to reach the current image document's current layer, both to restore the
        /// selection after a cancelled change and to decide whether a copy can be made.
        /// </summary>
        private readonly LuminarContainer _container;

        #region Popup Menus

        private ObservableCollection<LuminarPopupMenuItem> _popupMenuAddLayer;
        private ObservableCollection<ICommonMenuItem> _popupMenuLayer;
        private ObservableCollection<ICommonMenuItem> _popupMenuLayerSettings;
        #endregion


        #region private fields
        private bool _isLayoutSelectionActive;
        private bool _isBrushMode;
        /// <summary>
        /// Looked up by layer ID in every event handler. Several can-execute checks use
        /// Skip(1).Any(), which is true only when it holds two or more items.
        /// </summary>
        protected ObservableCollection<LayerViewModelBase> _layers;
        /// <summary>
        /// Protected so that derived classes can set the field directly, which bypasses the
        /// CurrentLayer setter and raises no change notification.
        /// </summary>
        protected LayerViewModelBase _currentLayer;
        private ILayout _currentLayout;
        private DelegateCommand _selectLayerCommand;
        private DelegateCommand<object> _addLayerCommand;
        private DelegateCommand<object> _addImageLayerCommand;
        private DelegateCommand _addCopyLayerCommand;
        private DelegateCommand _removeLayerCommand;
        private DelegateCommand _renameLayerCommand;
        private DelegateCommand _opacityChangedCommand;
        private DelegateCommand _previewOpacityChangedCommand;
        private DelegateCommand<uint?> _changeLayerEnabledCommand;
        private DelegateCommand _createPresetCommand;

        private DelegateCommand<ItemsReorderCommandParameters> _moveLayerCommand;
        #endregion

        /// <summary>
        /// Its Name is rewritten by UpdateShowHideLayerCommandName so that the menu reads Hide or
        /// Show to match the current layer.
        /// </summary>
        protected ICommonMenuItem _showHideLayerMenuItem;

        public DelegateCommand SelectLayerCommand
        {
            get
            {
                // Each command getter creates its command on first access and caches it. Bindings,
                // menu items and RaiseCanExecuteChanged calls therefore all reach the same
                // instance.
                return _selectLayerCommand ?? (_selectLayerCommand = new DelegateCommand(SelectLayerCommandExecute));
            }
        }

        public DelegateCommand<object> AddLayerCommand
        {
            get
            {
                // The command parameter is accepted for binding and ignored.
                return _addLayerCommand ?? (_addLayerCommand = new DelegateCommand<object>((x) => AddLayerCommandExecute()));
            }
        }

        public DelegateCommand OpacityChangedCommand
        {
            get
            {
                return _opacityChangedCommand ?? (_opacityChangedCommand = new DelegateCommand(OpacityChangedCommandExecute));
            }
        }

        public DelegateCommand PreviewOpacityChangedCommand
        {
            get
            {
                return _previewOpacityChangedCommand ?? (_previewOpacityChangedCommand = new DelegateCommand(PreviewOpacityChangedCommandExecute));
            }
        }

        public DelegateCommand<object> AddImageLayerCommand
        {
            get
            {
                return _addImageLayerCommand ?? (_addImageLayerCommand = new DelegateCommand<object>((x) => AddImageLayerCommandExecute()));
            }
        }
        public DelegateCommand AddCopyLayerCommand
        {
            get
            {
                // Can-execute reads the container's current document layer rather than
                // CurrentLayer, so it can disagree with the panel's selection until the two are
                // synced.
                return _addCopyLayerCommand ?? (_addCopyLayerCommand = new DelegateCommand(AddCopyLayerCommandExecute, AddCopyLayerCommandCanExecute));
            }
        }

        public DelegateCommand RemoveLayerCommand
        {
            get
            {
                return _removeLayerCommand ?? (_removeLayerCommand = new DelegateCommand(RemoveLayerCommandExecute, RemoveLayerCommandCanExecute));
            }
        }

        /// <summary>
        /// Bound straight to the model's own methods, with no view-model logic in between.
        /// </summary>
        public DelegateCommand CreateStampedLayerCommand => _createStampedLayerCommand ??
                                                            (_createStampedLayerCommand = new DelegateCommand(_layersModel.AddStampedLayer,
                                                                 _layersModel.CanAddStampedLayer));

        public DelegateCommand<uint?> ChangeLayerEnabledCommand
        {
            get
            {
                return _changeLayerEnabledCommand ?? (_changeLayerEnabledCommand = new DelegateCommand<uint?>(ChangeLayerEnabledCommandExecute));
            }
        }

        public DelegateCommand CreatePresetCommand
        {
            get
            {
                return _createPresetCommand ?? (_createPresetCommand = new DelegateCommand(CreatePresetCommandExecute, CreatePresetCommandCanExecute));
            }
        }

        public DelegateCommand ChangeCurrentLayerEnabledCommand
        {
            get
            {
                return _changeCurrentLayerEnabledCommand ?? (_changeCurrentLayerEnabledCommand = new DelegateCommand(ChangeCurrentLayerEnabledCommandExecute, ChangeCurrentLayerEnabledCanExecute));
            }
        }

        DelegateCommand _changeCurrentLayerEnabledCommand;
        private DelegateCommand _createStampedLayerCommand;

        /// <summary>
        /// Needs a selected, unlocked layer and at least two layers. With a single layer, hiding,
        /// removing and renaming are all disabled.
        /// </summary>
        private bool ChangeCurrentLayerEnabledCanExecute()
        {
            return CurrentLayer != null && !CurrentLayer.IsLocked && _layers.Skip(1).Any();
        }

        /// <summary>
        /// Locked layers can neither be dragged nor used as a drop target; see
        /// MoveLayerCommandCanExecute and MoveLayerCommandExecute.
        /// </summary>
        public DelegateCommand<ItemsReorderCommandParameters> MoveLayerCommand
                => _moveLayerCommand ?? (_moveLayerCommand = new DelegateCommand<ItemsReorderCommandParameters>(MoveLayerCommandExecute, MoveLayerCommandCanExecute));

        public DelegateCommand RenameLayerCommand
                => _renameLayerCommand ?? (_renameLayerCommand = new DelegateCommand(RenameLayerCommandExecute, RenameLayerCommandCanExecute));

        private bool RemoveLayerCommandCanExecute()
        {
            return CurrentLayer != null && !CurrentLayer.IsLocked && _layers.Skip(1).Any();
        }

        private bool RenameLayerCommandCanExecute()
        {
            return CurrentLayer != null && !CurrentLayer.IsLocked && _layers.Skip(1).Any();
        }

        #region public properties

        public ObservableCollection<ICommonMenuItem> PopupMenuLayer
        {
            get { return _popupMenuLayer; }
            set
            {
                _popupMenuLayer = value;
                RaisePropertyChanged("PopupMenuLayer");
            }
        }

        public ObservableCollection<LayerViewModelBase> Layers
        {
            get { return _layers; }
            set
            {
                _layers = value;
                RaisePropertyChanged("Layers");
            }
        }

        public ObservableCollection<LuminarPopupMenuItem> PopupMenuAddLayer
        {
            get { return _popupMenuAddLayer; }
            set
            {
                _popupMenuAddLayer = value;
                RaisePropertyChanged("PopupMenuAddLayer");
            }
        }
        public ObservableCollection<ICommonMenuItem> PopupMenuLayerSettings
        {
            get { return _popupMenuLayerSettings; }
            set
            {
                _popupMenuLayerSettings = value;
                RaisePropertyChanged("PopupMenuLayerSettings");
            }
        }

        /// <summary>
        /// The setter only records the choice and notifies the UI when the reference changes. It
        /// does not tell the model; SelectLayer and SelectLayerCommandExecute do that.
        /// </summary>
        public LayerViewModelBase CurrentLayer
        {
            get { return _currentLayer; }
            set
            {
                if (_currentLayer != value)
                {
                    _currentLayer = value;
                    RaisePropertyChanged("CurrentLayer");
                }
            }
        }

        public ILayout CurrentLayout
        {
            get { return _currentLayout; }
            set
            {
                if (_currentLayout != value)
                {
                    _currentLayout = value;
                    RaisePropertyChanged("CurrentLayout");
                }
            }
        }

        public bool IsLayoutSelectionActive
        {
            get { return _isLayoutSelectionActive; }
            set
            {
                _isLayoutSelectionActive = value;
                RaisePropertyChanged("IsLayoutSelectionActive");
            }
        }

        /// <summary>
        /// Computed on each read and true only for a locked current layer; no change notification
        /// is raised for it here.
        /// </summary>
        public bool IsCurrentLayerOriginal => CurrentLayer != null && CurrentLayer.IsLocked;
        public bool IsBrushMode
        {
            get { return _isBrushMode; }
            set
            {
                if (_isBrushMode != value)
                {
                    _isBrushMode = value;
                    RaisePropertyChanged("IsBrushMode");
                }
            }
        }

        /// <summary>
        /// Computed from the model on each read. OnLayerRemoved raises its change notification so
        /// that bindings re-query it.
        /// </summary>
        public bool IsCanAddNewLayer
        {
            get
            {
                return _layersModel != null && _layersModel.CanAddNewLayer();
            }
        }

        #endregion

        public LayersViewModelBase(LuminarContainer container, LayersModel layersModel)
        {
            _layersModel = layersModel;
            _container = container;

           
            // Created with an empty name, which UpdateShowHideLayerCommandName fills in later.
            // Reading ChangeCurrentLayerEnabledCommand here also creates that command.
            _showHideLayerMenuItem = new MenuSelectableItem("", ChangeCurrentLayerEnabledCommand);

            Init();
        }

        protected virtual void UpdateCurrentLayerElements()
        {
            
        }

        private void Init()
        {
            // After these subscriptions, the model's changes reach this view model only through
            // the handlers at the end of the class.
            _layersModel.LayerRemoved += OnLayerRemoved;
            _layersModel.LayerMoved += OnLayerMoved;
            _layersModel.LayerOpacityChanged += OnLayerOpacityChanged;
            _layersModel.LayerMaskChanged += OnLayerMaskChanged;
            _layersModel.LayerPreviewImageChanged += OnLayerPreviewImageChanged;
            _layersModel.CreateLuminosityMask += OnCreateLuminosityMask;
            _layersModel.LayerEnabledChanged += OnLayerEnabledChanged;
            InitPopupMenuAddLayer();
        }


        private void InitPopupMenuAddLayer()
        {
            // Three entries: adjustment layer, image layer and stamped layer. Each uses a single
            // icon for its normal, hover and selected states.
            _popupMenuAddLayer = new ObservableCollection<LuminarPopupMenuItem>
            {
                new LuminarPopupMenuItem
                {
                    Name = "Add New Adjustment Layer...".Translate(),
                    Command = AddLayerCommand,
                    ImageWidth = 18,
                    ImageHeight = 14,
                    Image =
                        new BitmapImage(new Uri(
                            "pack://application:,,,/Luminar.Layers;component/Resources/adjustment_icon_selected@2x.png",
                            UriKind.Absolute)),
                    ImageOver =
                        new BitmapImage(new Uri(
                            "pack://application:,,,/Luminar.Layers;component/Resources/adjustment_icon_selected@2x.png",
                            UriKind.Absolute)),
                    ImageSelected =
                        new BitmapImage(new Uri(
                            "pack://application:,,,/Luminar.Layers;component/Resources/adjustment_icon_selected@2x.png",
                            UriKind.Absolute)),
                },
                new LuminarPopupMenuItem
                {
                    Name = "Add New Image Layer...".Translate(),
                    Command = AddImageLayerCommand,
                    ImageWidth = 19,
                    ImageHeight = 14,
                    Image =
                        new BitmapImage(new Uri(
                            "pack://application:,,,/Luminar.Layers;component/Resources/custom_texture_icon_selected@2x.png",
                            UriKind.Absolute)),
                    ImageOver =
                        new BitmapImage(new Uri(
                            "pack://application:,,,/Luminar.Layers;component/Resources/custom_texture_icon_selected@2x.png",
                            UriKind.Absolute)),
                    ImageSelected =
                        new BitmapImage(new Uri(
                            "pack://application:,,,/Luminar.Layers;component/Resources/custom_texture_icon_selected@2x.png",
                            UriKind.Absolute)),
                },
                new LuminarPopupMenuItem
                {
                    Name = "Create Stamped Layer".Translate(),
                    Command = CreateStampedLayerCommand,
                    ImageWidth = 19,
                    ImageHeight = 14,
                    Image =
                        new BitmapImage(new Uri(
                            "pack://application:,,,/Luminar.Layers;component/Resources/stamped_layer_icon_selected@2x.png",
                            UriKind.Absolute)),
                    ImageOver =
                        new BitmapImage(new Uri(
                            "pack://application:,,,/Luminar.Layers;component/Resources/stamped_layer_icon_selected@2x.png",
                            UriKind.Absolute)),
                    ImageSelected =
                        new BitmapImage(new Uri(
                            "pack://application:,,,/Luminar.Layers;component/Resources/stamped_layer_icon_selected@2x.png",
                            UriKind.Absolute)),
                },
                
            };
        }

        /// <summary>
        /// Selecting null is ignored. OperationCanceledException from the model is swallowed, and a
        /// cancelled selection puts the panel back on the model's current layer.
        /// </summary>
        internal void SelectLayer(LayerViewModelBase layer)
        {
            try
            {
                if (layer == null)
                    return;

                // A different layer is made current in both the panel and the model. Picking the
                // layer that is already current only asks the model to set the current layout for
                // that ID.
                if (CurrentLayer?.ID != layer.ID)
                {
                    CurrentLayer = layer;
                    _layersModel.SetCurrentLayer(CurrentLayer.ID);
                    UpdateCurrentLayerElements();
                }
                else if (CurrentLayer != null)
                    _layersModel.SetCurrentLayout(CurrentLayer.ID);

                // Runs on both paths, so brush mode follows the model even when the selection did
                // not change.
                CheckBrushMode();
            }
            catch (OperationCanceledException)
            {
                // Falls back to the document's current layer. If that ID is not in _layers,
                // CurrentLayer becomes null.
                CurrentLayer = _layers.FirstOrDefault(x => x.ID == _container.CurrentImageDocument.CurrentLayer.ID);
            }
        }

        protected void CheckBrushMode()
        {
            // Always false when nothing is selected, whatever the model reports.
            IsBrushMode = CurrentLayer != null && _layersModel.IsBrushMode;
        }

        private void SelectLayerCommandExecute()
        {
            try
            {
                // Acts on CurrentLayer as already set, for example by a list binding. Unlike
                // SelectLayer it neither compares IDs nor calls SetCurrentLayout or
                // CheckBrushMode.
                if (CurrentLayer != null)
                {
                    _layersModel.SetCurrentLayer(CurrentLayer.ID);

                    UpdateCurrentLayerElements();
                }
            }
            catch (OperationCanceledException)
            {
                CurrentLayer = _layers.FirstOrDefault(x => x.ID == _container.CurrentImageDocument.CurrentLayer.ID);
            }
        }

        private void AddLayerCommandExecute()
        {
            _layersModel.AddAdjustmentLayer();
        }

        private void AddImageLayerCommandExecute()
        {
            // Only an OK result adds a layer; cancelling the dialog does nothing.
            var openFileDialog = FileDialogHelper.CreateOpenFileDialog(false);

            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                _layersModel.AddImageLayer(openFileDialog.FileName);
            }
        }

        private void AddCopyLayerCommandExecute()
        {
            _layersModel.AddCopyLayer();
        }

        private void RemoveLayerCommandExecute()
        {
            if (CurrentLayer != null)
            {
                _layersModel.RemoveLayer(CurrentLayer.ID);
            }
        }

        private void RenameLayerCommandExecute()
        {
            if (CurrentLayer != null)
            {
                // Only puts the item into edit mode. No model call is made here.
                CurrentLayer.IsEditing = true;
            }
        }

        private void OpacityChangedCommandExecute()
        {
            // Converts the whole percent to a fraction, so 75 becomes 0.75. This call commits the
            // value, while the preview command below sends the same value through
            // PreviewSetOpacity.
            if (CurrentLayer != null)
                _layersModel.SetOpacity(CurrentLayer.ID, CurrentLayer.Opacity / 100d);
        }

        private void PreviewOpacityChangedCommandExecute()
        {
            if (CurrentLayer != null)
                _layersModel.PreviewSetOpacity(CurrentLayer.ID, CurrentLayer.Opacity / 100d);
        }

        private void ChangeLayerEnabledCommandExecute(uint? ID)
        {
            // A null ID is ignored.
            if (ID.HasValue)
                _layersModel.ChangeLayerEnabled(ID.Value);
        }

        private bool MoveLayerCommandCanExecute(ItemsReorderCommandParameters parameters)
        {
            // Anything that is not an unlocked layer item cannot be dragged.
            var item = parameters?.Item as LayerViewModelBase;

            return item != null && !item.IsLocked;
        }

        private void MoveLayerCommandExecute(ItemsReorderCommandParameters parameters)
        {
            var item = parameters?.Item as LayerViewModelBase;

            if (item == null || item.IsLocked)
                return;

            // With no drop target the last layer is used. A drop onto itself or onto a locked
            // layer is ignored. Layers cannot be empty here because item came from it.
            var movedOverLayer = parameters.MovedOver as LayerViewModelBase ?? Layers.Last();

            if (item == movedOverLayer)
                return;

            if (movedOverLayer.IsLocked)
                return;


            // The list is not reordered here; OnLayerMoved does that when the model raises
            // LayerMoved.
            _layersModel.MoveLayer(item.ID, movedOverLayer.ID);
        }

        private bool AddCopyLayerCommandCanExecute()
        {
            return !_container.CurrentImageDocument.CurrentLayer.IsBaseLayer;
        }

        private void CreatePresetCommandExecute()
        {
            _layersModel.CreatePreset();
        }

        private bool CreatePresetCommandCanExecute()
        {
            return _layersModel.CanCreatePreset() == true;
        }

        private void ChangeCurrentLayerEnabledCommandExecute()
        {
            // ID is a uint, so this is null only when CurrentLayer is null.
            if (CurrentLayer?.ID != null)
            {
                _layersModel.ChangeLayerEnabled(CurrentLayer.ID);
            }
        }

        
        private void OnLayerRemoved(uint removedLayerID)
        {
            // An ID that is not in the list is ignored.
            var removedLayer = _layers.FirstOrDefault(x => x.ID == removedLayerID);

            if (removedLayer == null)
                return;

            _layers.Remove(removedLayer);

            // A removal can leave fewer than two layers, so the remove command re-checks whether
            // it may run.
            RemoveLayerCommand.RaiseCanExecuteChanged();
            RaisePropertyChanged("IsCanAddNewLayer");
        }
        
        private void OnLayerMaskChanged(uint layerID, BitmapSource image)
        {
            var layer = _layers.FirstOrDefault(x => x.ID == layerID);

            if (layer != null)
            {
                layer.ImageMask = image;
            }
        }

        private void OnLayerPreviewImageChanged(uint layerID)
        {
            var layer = _layers.FirstOrDefault(x => x.ID == layerID);
            // Does nothing when the ID is not found.
            layer?.UpdateThumbnail(null);
        }

        private void OnLayerOpacityChanged(uint layerID, double opacity)
        {
            // An unknown ID is ignored.
            var layer = _layers.FirstOrDefault(x => x.ID == layerID);

            if (layer == null)
                return;

            // The model reports opacity as a fraction and the view model holds a whole percent, so
            // 0.456 becomes 46, rounded to the nearest.
            layer.Opacity = (int)Math.Round(opacity * 100);
        }

        private void OnLayerMoved(uint movedLayerID, uint movedOverLayerID)
        {
            var movedLayer = _layers.FirstOrDefault(x => x.ID == movedLayerID);
            if (movedLayer == null)
                return;

            var movedOverLayer = _layers.FirstOrDefault(x => x.ID == movedOverLayerID);
            if (movedOverLayer == null)
                return;

            // ObservableCollection.Move removes at oldIndex and inserts at newIndex, so the moved
            // layer takes the target's position. For [A, B, C], moving A over C gives [B, C, A],
            // and moving C over A gives [C, A, B].
            var oldIndex = _layers.IndexOf(movedLayer);
            var newIndex = _layers.IndexOf(movedOverLayer);

            Layers.Move(oldIndex, newIndex);
        }

        /// <summary>
        /// An async void handler, so the model's event call returns at the first await without
        /// waiting for the mask to be added.
        /// </summary>
        private async void OnCreateLuminosityMask(uint layerID)
        {
            await _layersModel.AddLuminosityMaskToLayerAsync(layerID);
        }

        /// <summary>
        /// Virtual so that derived classes can react too. The base version updates the matching
        /// item's enabled state.
        /// </summary>
        protected virtual void OnLayerEnabledChanged(uint layerID, LayerEnabledEnum layerEnabled)
        {
            var layer = _layers.FirstOrDefault(x => x.ID == layerID);
            
            if (layer == null)
                return;

            layer.LayerEnabled = layerEnabled;

            // The menu text depends only on the current layer, so changes to other layers leave it
            // alone.
            if (layer == CurrentLayer) UpdateShowHideLayerCommandName();

        }

        protected void UpdateShowHideLayerCommandName()
        {
            // Enabled gives "Hide Layer" and any other value gives "Show Layer". Nothing changes
            // when no layer is selected.
            if (CurrentLayer != null)
                _showHideLayerMenuItem.Name = CurrentLayer.LayerEnabled == LayerEnabledEnum.Enabled ? "Hide Layer".Translate() : "Show Layer".Translate();

        }
    }
}
