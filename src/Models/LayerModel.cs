namespace Luminar.Layers.Models;

using System;
using System.Threading;
using Common.Infrastructure.ApplicationEnvironment;
using Common.Infrastructure.Enums;
using Core.Documents;
using MiplWrapper;
using Unity;
using Common.Core.Interfaces;

/// <summary>
/// Base layers model.
/// </summary>
public class LayerModel
{
    private readonly ILuminarImageDocument _document;

    /// <summary>
    /// Resolved from the container on first use and then shared by every LayerModel instance.
    /// </summary>
    private static readonly Lazy<ITextureLoader> _textureLoader = new(() => IOContainer.Instance.Resolve<ITextureLoader>());
    private static readonly Lazy<IImageReaderWrapper> _imageReader = new(() => IOContainer.Instance.Resolve<IImageReaderWrapper>());

    public LayerModel(ILuminarImageDocument document)
    {
        _document = document;
    }

    /// <summary>
    /// Inverts layer visibility.
    /// </summary>
    public void ChangeLayerEnabled(uint layerID)
    {
        try
        {
            // A missing document or layers service makes every layer action a silent no-op rather
            // than an error.
            if (_document?.LayersService is null)
            {
                return;
            }

            _document.LayersService.ChangeLayerEnabled(_document, layerID, _document.CancellationToken);
        }
        catch (OperationCanceledException)
        {
            // skip possible thread operation cancellation
        }
    }

    /// <summary>
    /// Deletes layer.
    /// </summary>
    public void RemoveLayer(uint layerID)
    {
        try
        {
            if (_document?.LayersService is null)
            {
                return;
            }

            _document.LayersService.RemoveLayer(_document, layerID, _document.CancellationToken);
        }
        catch (OperationCanceledException)
        {
            // skip possible thread operation cancellation
        }
    }

    /// <summary>
    /// Adds copy of selected layer.
    /// </summary>
    public void AddCopyLayer()
    {
        try
        {
            if (_document?.LayersService is null)
            {
                return;
            }

            var currentLayer = _document.CurrentLayer;

            // Only image and adjustment layers are duplicated; any other layer type leaves the
            // document unchanged.
            switch (currentLayer.LayerType)
            {
                case LayerTypeEnum.Image:
                    // Image layers need their pixels loaded before the copy is added; adjustment
                    // layers carry no image.
                    var image = this.GetMiplImageFromCurrentLayer(currentLayer);

                    _document.LayersService.AddCopyImageLayerAfter(
                        _document,
                        currentLayer,
                        image,
                        _document.CancellationToken,
                        true);
                    
                    break;
                case LayerTypeEnum.Adjustment:
                    _document.LayersService.AddCopyAdjustmentLayerAfter(
                        _document,
                        currentLayer,
                        _document.CancellationToken,
                        true);
                    break;
            }
        }
        catch (OperationCanceledException)
        {
            // skip possible thread operation cancellation
        }
    }

    /// <summary>
    /// Sets blend mode.
    /// </summary>
    public void SetBlendMode(uint layerID, MiplBlendMode blendMode)
    {
        try
        {
            if (_document?.LayersService is null)
            {
                return;
            }

            _document.LayersService.SetBlendMode(
                _document,
                layerID,
                blendMode,
                _document.CancellationToken);
        }
        catch (OperationCanceledException)
        {
            // skip possible thread operation cancellation
        }
    }
    
    /// <summary>
    /// Sets on change blend mode to check results.
    /// </summary>
    public void PreviewBlendMode(uint layerID, MiplBlendMode blendMode)
    {
        // Preview calls take no cancellation token and are not wrapped in a cancellation catch,
        // unlike committed changes.
        if (_document?.LayersService is null)
        {
            return;
        }
        
        // Applies the mode only for display while the pointer rests on a menu entry; SetBlendMode
        // commits it.
        _document.LayersService.PreviewLayerBlendMode(_document, layerID, blendMode);
    }

    /// <summary>
    /// Returns blend mode after mouse over exit.
    /// </summary>
    public void ReturnBlendModeAfterPreview(uint layerID, MiplBlendMode blendMode)
    {
        if (_document?.LayersService is null)
        {
            return;
        }
        
        // Call with the layer's committed blend mode to restore it once the pointer leaves the
        // preview entries.
        _document.LayersService.ReturnBlendModeAfterPreview(_document, layerID, blendMode);
    }

    /// <summary>
    /// Sets image mapping.
    /// </summary>
    public void SetImageMapping(uint layerID, ImageMappingModes imageMapping)
    {
        try
        {
            if (_document?.LayersService is null)
            {
                return;
            }

            _document.LayersService.SetImageMappingMode(
                _document,
                layerID,
                imageMapping,
                _document.CancellationToken);
        }
        catch (OperationCanceledException)
        {
            // skip possible thread operation cancellation
        }
    }

    /// <summary>
    /// Fill layer mask.
    /// </summary>
    /// <param name="layer">Layer.</param>
    public void FillLayerMask(ILayer layer)
    {
        try
        {
            // The guard checks LayersService while the call below goes through MasksService, so a
            // null MasksService is not caught here.
            if (_document?.LayersService is null)
            {
                return;
            }

            _document.MasksService.FillMask(_document, layer.ID);
        }
        catch (OperationCanceledException)
        {
            // skip possible thread operation cancellation
        }
    }

    /// <summary>
    /// Invert layer mask.
    /// </summary>
    /// <param name="layer">Layer.</param>
    public void InvertLayerMask(ILayer layer)
    {
        try
        {
            // Unlike the other mask actions, there is no document or service guard here; a null
            // document or service throws NullReferenceException, which the catch does not handle.
            _document.MasksService.InvertMask(_document, layer.ID);
        }
        catch (OperationCanceledException)
        {
            // skip possible thread operation cancellation
        }
    }

    /// <summary>
    /// Clears layer mask.
    /// </summary>
    /// <param name="layer">Layer.</param>
    public void ClearLayerMask(ILayer layer)
    {
        try
        {
            if (_document?.LayersService is null)
            {
                return;
            }

            _document.MasksService.ClearMask(_document, layer.ID);
        }
        catch (OperationCanceledException)
        {
            // skip possible thread operation cancellation
        }
    }

    /// <summary>
    /// Copies layer mask.
    /// </summary>
    /// <param name="layer">Layer.</param>
    public void CopyLayerMask(ILayer layer)
    {
        try
        {
            if (_document?.MasksService is null)
            {
                return;
            }

            // A layer without a mask has nothing to copy, so the clipboard keeps its previous
            // mask.
            if (layer.ImageMask is not null)
            {
                _document.MasksService.CopyMask(_document, layer.ID);
            }
        }
        catch (OperationCanceledException)
        {
            // skip possible thread operation cancellation
        }
    }

    /// <summary>
    /// Pastes layer mask.
    /// </summary>
    /// <param name="layer">Layer.</param>
    public void PasteLayerMask(ILayer layer)
    {
        try
        {
            if (_document?.MasksService is null)
            {
                return;
            }

            _document.MasksService.PasteMask(_document, layer.ID);
        }
        catch (OperationCanceledException)
        {
            // skip possible thread operation cancellation
        }
    }

    /// <summary>
    /// Changes layer name.
    /// </summary>
    public void ChangeLayerName(uint layerId, string newName)
    {
        try
        {
            if (_document?.LayersService is null)
            {
                return;
            }

            _document.LayersService.SetLayerName(
                _document,
                layerId,
                newName,
                _document.CancellationToken);
        }
        catch (OperationCanceledException)
        {
            // skip possible thread operation cancellation
        }
    }

    /// <summary>
    /// Method returns availability of paste operation.
    /// </summary>
    /// <returns><c>bool</c> which show is mask can paste or not.</returns>
    public bool IsCanPasteMask()
    {
        // Paste is allowed only when the mask service reports that a mask has been copied.
        return _document.MasksService.CanCopy;
    }

    /// <summary>
    /// Sets filters amount.
    /// </summary>
    /// <param name="layerID">LayerId.</param>
    /// <param name="amount">amount.</param>
    public void SetFiltersAmount(uint layerID, double amount)
    {
        try
        {
            // Amount is passed through unchanged; this method does no range check.
            if (_document?.LayersService is null)
            {
                return;
            }

            _document.LayersService?.SetFiltersAmount(
                _document,
                layerID,
                amount,
                _document.CancellationToken);
        }
        catch (OperationCanceledException)
        {
            // skip possible thread operation cancellation
        }
    }

    /// <summary>
    /// Preview amount.
    /// </summary>
    /// <param name="layerID">LayerId.</param>
    /// <param name="amount">amount.</param>
    public void PreviewSetFiltersAmount(uint layerID, double amount)
    {
        // Null-conditional calls make this a no-op when the document or service is missing, with
        // no cancellation handling.
        _document?.LayersService?.PreviewUpdateFiltersAmount(
            _document,
            layerID,
            amount);
    }

    /// <summary>
    /// The source depends on how the layer stores its pixels: compressed cache data for layers that
    /// use the original image, a loaded texture file for the rest.
    /// </summary>
    private IMiplImage GetMiplImageFromCurrentLayer(ILayer currentLayer)
    {
        IMiplImage image;

        if (currentLayer.LayerImageType == LayerImageTypeEnum.UsedOriginalImage)
        {
            // Falls back to CancellationToken.None when no document token is available.
            var compressImageSource = _document.CacheManager.GetCompressData(currentLayer.CacheNameImageFile,
                _document?.CancellationToken ?? CancellationToken.None);

            image = new MiplImage(IOContainer.Instance.Resolve<IResultFactory>(),
                IOContainer.Instance.Resolve<IConvertImageHelper>(), compressImageSource);
        }
        else
        {
            image = _textureLoader.Value.LoadImage(_imageReader.Value, currentLayer.CacheNameImageFile, false, false, _document?.CancellationToken ?? CancellationToken.None);
        }

        return image;
    }
}
