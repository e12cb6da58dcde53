namespace Luminar.Layers.Models;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Common.Core.Enums;
using Common.Core.Interfaces;
using Common.Infrastructure.ApplicationEnvironment;
using Core.Containers;
using Core.Documents;
using Core.Interfaces;
using MiplWrapper;
using Unity;

/// <summary>
/// Layers panel model. It works on the document open in the container at the time of each call and
/// relays the host's layers and masks service events to the panel.
/// </summary>
public class LayersModel
{
    /// <summary>
    /// The most layers the host keeps in one document.
    /// </summary>
    public const int MaxLayersCount = 20;

    private static readonly Lazy<IConvertImageHelper> _convertImageHelper = new(() => IOContainer.Instance.Resolve<IConvertImageHelper>());

    private readonly LuminarContainer _container;
    private readonly IMasksService _masksService;
    private Action<uint, BitmapSource> _layerMaskChanged;

    public LayersModel(LuminarContainer container)
    {
        _container = container;
        _masksService = IOContainer.Instance.Resolve<IMasksService>();
        var layersService = IOContainer.Instance.Resolve<ILayersService>();

        _container.CurrentImageDocumentChanged += () => LayersUpdated?.Invoke();
        _masksService.LuminosityMaskRequested += layerID => CreateLuminosityMask?.Invoke(layerID);
        layersService.LayerAdded += (layer, afterLayerID) => LayerAdded?.Invoke(layer, afterLayerID);
        layersService.LayerRemoved += layerID => LayerRemoved?.Invoke(layerID);
        layersService.LayerMoved += (layerID, movedOverLayerID) => LayerMoved?.Invoke(layerID, movedOverLayerID);
        layersService.LayerOpacityChanged += (layerID, opacity) => LayerOpacityChanged?.Invoke(layerID, opacity);
        layersService.LayerEnabledChanged += (layerID, layerEnabled) => LayerEnabledChanged?.Invoke(layerID, layerEnabled);
        layersService.LayerBlendModeChanged += (layerID, blendMode) => LayerBlendModeChanged?.Invoke(layerID, blendMode);
        layersService.LayerPreviewImageChanged += layerID => LayerPreviewImageChanged?.Invoke(layerID);
        layersService.CurrentLayerChanged += layer => CurrentLayerChanged?.Invoke(layer);
        layersService.FiltersGroupChanged += () => FiltersGroupChanged?.Invoke();
        layersService.FiltersAmountChanged += () => FiltersAmountChanged?.Invoke();
    }

    public event Action<uint> LayerRemoved;
    public event Action<uint, uint> LayerMoved;
    public event Action<uint, double> LayerOpacityChanged;
    public event Action<uint> LayerPreviewImageChanged;
    public event Action<uint> CreateLuminosityMask;
    public event Action<uint, LayerEnabledEnum> LayerEnabledChanged;
    public event Action<ILayer> CurrentLayerChanged;
    public event Action<ILayer, uint> LayerAdded;
    public event Action LayersUpdated;
    public event Action<uint, MiplBlendMode> LayerBlendModeChanged;
    public event Action FiltersGroupChanged;
    public event Action FiltersAmountChanged;

    /// <summary>
    /// The mask service is listened to only while this event has listeners, so no mask is converted
    /// for nobody.
    /// </summary>
    public event Action<uint, BitmapSource> LayerMaskChanged
    {
        add
        {
            if (_layerMaskChanged is null)
            {
                _masksService.MaskChanged += OnMaskChanged;
            }

            _layerMaskChanged += value;
        }
        remove
        {
            _layerMaskChanged -= value;
            if (_layerMaskChanged is null)
            {
                _masksService.MaskChanged -= OnMaskChanged;
            }
        }
    }

    /// <summary>
    /// Whether the host's brush works on the current layer.
    /// </summary>
    public bool IsBrushMode => Document?.IsBrushMode == true;

    private ILuminarImageDocument Document => _container.CurrentImageDocument;

    /// <summary>
    /// Document layers, bottom-up with the base layer first; none while no document is open.
    /// </summary>
    public IReadOnlyList<ILayer> GetLayers()
    {
        return Document?.Layers ?? Array.Empty<ILayer>();
    }

    /// <summary>
    /// A cancelled selection is passed on to the panel, which goes back to the current layer.
    /// </summary>
    public void SetCurrentLayer(uint layerID)
    {
        Document?.LayersService?.SetCurrentLayer(Document, layerID, Document.CancellationToken);
    }

    public void SetCurrentLayout(uint layerID)
    {
        Run(document => document.LayersService.SetCurrentLayout(document, layerID, document.CancellationToken));
    }

    /// <summary>
    /// Adds an adjustment layer above the current one.
    /// </summary>
    public void AddAdjustmentLayer()
    {
        Run(document => document.LayersService.AddAdjustmentLayer(document, document.CancellationToken));
    }

    /// <summary>
    /// Adds a layer holding the image file above the current one.
    /// </summary>
    public void AddImageLayer(string fileName)
    {
        Run(document => document.LayersService.AddImageLayer(document, fileName, document.CancellationToken));
    }

    public void AddCopyLayer()
    {
        new LayerModel(Document).AddCopyLayer();
    }

    /// <summary>
    /// Adds on top a layer holding the visible layers merged.
    /// </summary>
    public void AddStampedLayer()
    {
        Run(document => document.LayersService.AddStampedLayer(document, document.CancellationToken));
    }

    /// <summary>
    /// A layer must stand above the base one, and there must be room for one more.
    /// </summary>
    public bool CanAddStampedLayer()
    {
        return GetLayers().Count > 1 && CanAddNewLayer();
    }

    public bool CanAddNewLayer()
    {
        return Document is not null && Document.Layers.Count < MaxLayersCount;
    }

    public void RemoveLayer(uint layerID)
    {
        new LayerModel(Document).RemoveLayer(layerID);
    }

    /// <summary>
    /// The moved layer takes the place of the layer it is dropped over.
    /// </summary>
    public void MoveLayer(uint layerID, uint movedOverLayerID)
    {
        Run(document => document.LayersService.MoveLayer(document, layerID, movedOverLayerID, document.CancellationToken));
    }

    /// <param name="opacity">0..1.</param>
    public void SetOpacity(uint layerID, double opacity)
    {
        Run(document => document.LayersService.SetOpacity(document, layerID, opacity, document.CancellationToken));
    }

    /// <summary>
    /// Shows the opacity while it is still changing; SetOpacity commits it.
    /// </summary>
    public void PreviewSetOpacity(uint layerID, double opacity)
    {
        Document?.LayersService?.PreviewLayerOpacity(Document, layerID, opacity);
    }

    public void ChangeLayerEnabled(uint layerID)
    {
        new LayerModel(Document).ChangeLayerEnabled(layerID);
    }

    public void CreatePreset()
    {
        Run(document => document.LayersService.CreatePreset(document, document.CancellationToken));
    }

    /// <summary>
    /// Null while no document is open, else whether any layer's filters have changed.
    /// </summary>
    public bool? CanCreatePreset()
    {
        return Document?.Layers.Any(layer => layer.FiltersGroup?.GetIsAnyFilterChanged() == true);
    }

    /// <summary>
    /// Builds the layer's luminosity mask off the calling thread.
    /// </summary>
    public async Task AddLuminosityMaskToLayerAsync(uint layerID)
    {
        try
        {
            var document = Document;
            if (document?.MasksService is null)
            {
                return;
            }

            await Task.Run(() => document.MasksService.CreateLuminosityMask(document, layerID), document.CancellationToken);
        }
        catch (OperationCanceledException)
        {
            // skip possible thread operation cancellation
        }
    }

    private void OnMaskChanged(uint layerID)
    {
        var layer = GetLayers().FirstOrDefault(x => x.ID == layerID);
        _layerMaskChanged?.Invoke(layerID, _convertImageHelper.Value.ToBitmapSource(layer?.ImageMask));
    }

    /// <summary>
    /// Runs a layers service call on the open document; with no document or service it does nothing.
    /// </summary>
    private void Run(Action<ILuminarImageDocument> action)
    {
        try
        {
            var document = Document;
            if (document?.LayersService is null)
            {
                return;
            }

            action(document);
        }
        catch (OperationCanceledException)
        {
            // skip possible thread operation cancellation
        }
    }
}
