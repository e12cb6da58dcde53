/*
 * Keeps the layer view models in step with LayersModel by subscribing to its events in the
 * constructor and then rebuilding or patching the collection as they fire. A full rebuild makes
 * the first model layer a locked background at the end of the list, places each later layer before
 * it in reverse model order, and then restores the previous selection by ID. Filter notifications
 * go only to the currently selected layer, and only when it is a Luminar4LayerViewModel.
 */
using System.Collections.Generic;
using System.Linq;
using Luminar.Core.Containers;
using Luminar.Core.Documents;
using Luminar.Core.Interfaces;
using Luminar.Layers.Models;
using Luminar.Layers.ViewModels;
using Common.Core.Interfaces;

namespace Luminar.Layers.VIewModels
{
    public class Luminar4LayersViewModel : LayersViewModelBase
    {
        private readonly LuminarContainer _container;

        public Luminar4LayersViewModel(LuminarContainer container, LayersModel layersModel)
            : base(container, layersModel)
        {
            _container = container;
            _layersModel.CurrentLayerChanged += OnCurrentLayerChanged;
            _layersModel.LayerAdded += OnLayerAdded;
            _layersModel.LayersUpdated += OnLayersUpdated;
            _layersModel.LayerBlendModeChanged += OnBlendModeChanged;
            _layersModel.FiltersGroupChanged += OnFiltersGroupChanged;
            _layersModel.FiltersAmountChanged += OnFiltersAmountChanged;
            // Builds the initial list once all event handlers are attached.
            UpdateLayers();
        }

        private void OnCurrentLayerChanged(ILayer layer)
        {
            // Does nothing when the layer is already current; an ID that has no matching view
            // model is ignored.
            if (CurrentLayer?.ID != layer.ID)
            {
                LayerViewModelBase vm = Layers.FirstOrDefault(x => x.ID == layer.ID);
                if (vm != null)
                {
                    SelectLayer(vm);
                }
            }
        }

        private void OnFiltersGroupChanged()
        {
            (CurrentLayer as Luminar4LayerViewModel)?.FiltersGroupChanged();
        }

        private void OnFiltersAmountChanged()
        {
            (CurrentLayer as Luminar4LayerViewModel)?.FilterAmountChanged();
        }

        private void OnLayersUpdated() 
        {
            UpdateLayers();
        }

        private void OnLayerAdded(ILayer layer, uint afterLayerID)
        {
            if (layer == null)
            {
                return;
            }

            Luminar4LayerViewModel vm = new Luminar4LayerViewModel(layer, _container.CurrentImageDocument);
            // The list runs from the last model layer down to the background, so inserting at the
            // index of the afterLayerID layer puts the new layer just above it; with no match it
            // goes to index 0, the very top.
            LayerViewModelBase layerVM = _layers.FirstOrDefault(x => x.ID == afterLayerID);
            if (layerVM == null)
            {
                _layers.Insert(0, vm);
            }
            else
            {
                int index = _layers.IndexOf(layerVM);
                _layers.Insert(index, vm);
            }

            // The layer count has changed, so the remove command's availability and
            // IsCanAddNewLayer may change with it.
            RemoveLayerCommand.RaiseCanExecuteChanged();
            RaisePropertyChanged(nameof(IsCanAddNewLayer));
        }

        private void OnBlendModeChanged(uint layerID, MiplWrapper.MiplBlendMode blendMode)
        {
            LayerViewModelBase vm = _layers.FirstOrDefault(x => x.ID == layerID);
            if (vm == null)
            {
                return;
            }

            // Updates are applied by layer ID, and notifications for IDs not in the list are
            // dropped.
            vm.BlendMode = blendMode;
        }

        private void UpdateLayers()
        {
            // Captured before Layers is replaced, because the rebuild creates new view model
            // instances and selection can only be restored by ID.
            uint? currentSelectedLayerID = CurrentLayer?.ID;

            var layerViewModels = new System.Collections.ObjectModel.ObservableCollection<LayerViewModelBase>();
            List<ILayer> layers = _layersModel.GetLayers().ToList();
            if (layers.Any())
            {
                // The first model layer is the background and is created locked; in plugin mode it
                // takes the host's original image name.
                Luminar4LayerViewModel backgroundVM = new Luminar4LayerViewModel(layers.FirstOrDefault(), _container.CurrentImageDocument, true);
                if (Common.Plugin.PluginManager.Instance.IsPluginMode)
                {
                    backgroundVM.Name = Common.Plugin.PluginManager.Instance.OriginalImageName;
                }

                layerViewModels.Insert(0, backgroundVM);
            }

            foreach (ILayer layer in layers.Skip(1))
            {
                // Inserting each layer at index 0 reverses the model order: model layers
                // [background, A, B] become [B, A, background].
                layerViewModels.Insert(0, new Luminar4LayerViewModel(layer, _container.CurrentImageDocument));
            }

            Layers = layerViewModels;
            if (currentSelectedLayerID != null)
            {
                SelectLayer(layerViewModels.FirstOrDefault(x => x.ID == currentSelectedLayerID));
            }

            RaisePropertyChanged(nameof(IsCanAddNewLayer));
        }
    }
}
