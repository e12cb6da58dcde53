/*
 * Presents one layer as a view model: it builds a blend-mode list and a context menu when
 * constructed, and keeps a whole-percent FiltersAmount in step with the layer's fractional filter
 * amount. Two commands send the edited value back to the layer model, one as a preview and one as
 * a final setting. The shared _isPreview flag decides whether later change notifications may
 * overwrite the displayed value. FiltersGroupChanged and FilterAmountChanged are called by the
 * owning layers view model when the model reports filter changes.
 */
using System.Collections.ObjectModel;
using Common.Core.Interfaces;
using Common.Infrastructure.MenuItems;
using Common.Localizer.Helpers;
using Common.MVVM.DataModels;
using Luminar.Core.Documents;
using Luminar.Layers.ViewModels;
using Prism.Commands;

namespace Luminar.Layers.VIewModels
{
    public class Luminar4LayerViewModel : LayerViewModelBase
    {
        private ObservableCollection<ICommonMenuItem> _blendModeList;

        private int _filtersAmount;

        /// <summary>
        /// Set by the preview command and cleared by the final command; while it is set,
        /// UpdateFiltersAmount leaves FiltersAmount untouched, so notifications arriving during a
        /// preview do not reset the value being edited.
        /// </summary>
        private bool _isPreview;

        private DelegateCommand _filtersAmountChangedCommand;
        private DelegateCommand _previewFiltersAmountChangedCommand;
        
        public ObservableCollection<ICommonMenuItem> BlendModeList
        {
            get => _blendModeList;
            set
            {
                if (_blendModeList != value)
                {
                    _blendModeList = value;
                    RaisePropertyChanged(nameof(BlendModeList));
                }
            }
        }

        public int FiltersAmount
        {
            get => _filtersAmount;
            set
            {
                if (_filtersAmount != value)
                {
                    _filtersAmount = value;
                    RaisePropertyChanged(nameof(FiltersAmount));
                }
            }
        }

        /// <summary>
        /// Has no backing field and is recomputed on every read, which is why FiltersGroupChanged
        /// raises its change notification explicitly.
        /// </summary>
        public bool IsChanged => IsGroupPresetsChanged();
        
        /// <summary>
        /// Built on first access and reused afterwards, so bindings always see the same command
        /// instance.
        /// </summary>
        public DelegateCommand FiltersAmountChangedCommand =>
            _filtersAmountChangedCommand ?? (_filtersAmountChangedCommand = new DelegateCommand(FiltersAmountChangedCommandExecute));

        public DelegateCommand PreviewFiltersAmountChangedCommand =>
            _previewFiltersAmountChangedCommand ?? (_previewFiltersAmountChangedCommand = new DelegateCommand(PreviewFiltersAmountChangedCommandExecute));


        public Luminar4LayerViewModel(ILayer layer, ILuminarImageDocument document, bool isLocked = false)
            : base(layer, document, isLocked)
        {
            InitPopupMenu();
            Init();
        }

        internal void FiltersGroupChanged()
        {
            RaisePropertyChanged(nameof(IsChanged));
            UpdateFiltersAmount();
        }

        internal void FilterAmountChanged()
        {
            UpdateFiltersAmount();
        }

        private void InitBaseLayerMenu()
        {
            PopupMenuLayer.Add(new MenuSelectableItem(TranslatorExtension.Translate("Duplicate Layer"), CopyLayerCommand));
        }

        private void Init()
        {
            _isPreview = false;
            // Writes the field directly, so no change notification fires during construction; a
            // layer amount of 0.5 gives 50.
            _filtersAmount = CalculateFiltersAmount(_layer.FiltersAmount);
        }

        private void InitPopupMenu()
        {
            InitBlendModeMenuItems();
            // Copies the blend-mode items prepared by the base class into a new collection that
            // the view can bind to.
            BlendModeList = new ObservableCollection<ICommonMenuItem>(_blendModeMenuItems);
            UpdateSelectionBlendMode();

            PopupMenuLayer = new ObservableCollection<ICommonMenuItem>();
            // A base layer gets only the Duplicate Layer entry, while any other layer gets
            // whatever InitLayerMenu adds.
            if (_layer.IsBaseLayer)
            {
                InitBaseLayerMenu();
            }
            else
            {
                InitLayerMenu();
            }
        }

        private void FiltersAmountChangedCommandExecute()
        {
            _isPreview = false;
            // Turns the percent back into a fraction, so 75 is sent as 0.75; clearing _isPreview
            // first lets later model notifications refresh the displayed value again.
            _layerModel.SetFiltersAmount(ID, FiltersAmount / 100.0);
        }

        private void PreviewFiltersAmountChangedCommandExecute()
        {
            _isPreview = true;
            // Same conversion as the final command, but sent through the preview call and with
            // _isPreview set.
            _layerModel.PreviewSetFiltersAmount(ID, FiltersAmount / 100.0);
        }

        private void UpdateFiltersAmount()
        {
            if (!_isPreview)
            {
                FiltersAmount = CalculateFiltersAmount(_layer.FiltersAmount);
            }
        }

        private bool IsGroupPresetsChanged()
        {
            // A null layer or a null filters group yields false; comparing with true turns the
            // nullable result into a plain bool.
            return _layer?.FiltersGroup?.GetIsAnyFilterChanged() == true;
        }

        private int CalculateFiltersAmount(double filtersAmount)
        {
            // Rounds to the nearest whole percent, so 0.29 gives 29 although 0.29 * 100 falls just below.
            return (int)System.Math.Round(filtersAmount * 100);
        }
    }
}
