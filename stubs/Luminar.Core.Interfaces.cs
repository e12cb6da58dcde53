// Stand-in for the host's layers and masks services (Luminar.Core.Interfaces): one of each for the
// whole host. Every method takes the document first and works on its layers; the services hold no
// document state and raise app-wide events. No filter or blend mode is rendered.
namespace Luminar.Core.Interfaces
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using Common.Core.Enums;
    using Common.Core.Interfaces;
    using Common.Infrastructure.Enums;
    using Luminar.Core.Documents;
    using MiplWrapper;
    using SixLabors.ImageSharp;
    using SixLabors.ImageSharp.PixelFormats;

    public interface ILayersService
    {
        event Action<ILayer, uint> LayerAdded;
        event Action<uint> LayerRemoved;
        event Action<uint, uint> LayerMoved;
        event Action<uint, double> LayerOpacityChanged;
        event Action<uint, LayerEnabledEnum> LayerEnabledChanged;
        event Action<uint, MiplBlendMode> LayerBlendModeChanged;
        event Action<uint> LayerPreviewImageChanged;
        event Action<ILayer> CurrentLayerChanged;
        event Action FiltersGroupChanged;
        event Action FiltersAmountChanged;

        void SetCurrentLayer(ILuminarImageDocument document, uint layerID, CancellationToken cancellationToken);
        void SetCurrentLayout(ILuminarImageDocument document, uint layerID, CancellationToken cancellationToken);
        void AddAdjustmentLayer(ILuminarImageDocument document, CancellationToken cancellationToken);
        void AddImageLayer(ILuminarImageDocument document, string fileName, CancellationToken cancellationToken);
        void AddStampedLayer(ILuminarImageDocument document, CancellationToken cancellationToken);
        void AddCopyImageLayerAfter(ILuminarImageDocument document, ILayer layer, IMiplImage image, CancellationToken cancellationToken, bool setCurrent);
        void AddCopyAdjustmentLayerAfter(ILuminarImageDocument document, ILayer layer, CancellationToken cancellationToken, bool setCurrent);
        void RemoveLayer(ILuminarImageDocument document, uint layerID, CancellationToken cancellationToken);
        void MoveLayer(ILuminarImageDocument document, uint layerID, uint movedOverLayerID, CancellationToken cancellationToken);
        void ChangeLayerEnabled(ILuminarImageDocument document, uint layerID, CancellationToken cancellationToken);
        void SetLayerName(ILuminarImageDocument document, uint layerID, string name, CancellationToken cancellationToken);
        void SetOpacity(ILuminarImageDocument document, uint layerID, double opacity, CancellationToken cancellationToken);
        void PreviewLayerOpacity(ILuminarImageDocument document, uint layerID, double opacity);
        void SetBlendMode(ILuminarImageDocument document, uint layerID, MiplBlendMode blendMode, CancellationToken cancellationToken);
        void PreviewLayerBlendMode(ILuminarImageDocument document, uint layerID, MiplBlendMode blendMode);
        void ReturnBlendModeAfterPreview(ILuminarImageDocument document, uint layerID, MiplBlendMode blendMode);
        void SetImageMappingMode(ILuminarImageDocument document, uint layerID, ImageMappingModes imageMapping, CancellationToken cancellationToken);
        void SetFiltersAmount(ILuminarImageDocument document, uint layerID, double amount, CancellationToken cancellationToken);
        void PreviewUpdateFiltersAmount(ILuminarImageDocument document, uint layerID, double amount);
        void CreatePreset(ILuminarImageDocument document, CancellationToken cancellationToken);
    }

    public class LayersService : ILayersService
    {
        public event Action<ILayer, uint> LayerAdded;
        public event Action<uint> LayerRemoved;
        public event Action<uint, uint> LayerMoved;
        public event Action<uint, double> LayerOpacityChanged;
        public event Action<uint, LayerEnabledEnum> LayerEnabledChanged;
        public event Action<uint, MiplBlendMode> LayerBlendModeChanged;
        public event Action<uint> LayerPreviewImageChanged;
        public event Action<ILayer> CurrentLayerChanged;
        public event Action FiltersGroupChanged;
        public event Action FiltersAmountChanged;

        /// <summary>Each preset: every layer's filter values, bottom-up, as they were when it was made.</summary>
        public List<List<Dictionary<string, double>>> Presets { get; } = new List<List<Dictionary<string, double>>>();

        public void SetCurrentLayer(ILuminarImageDocument document, uint layerID, CancellationToken cancellationToken)
        {
            var doc = (LuminarImageDocument)document;
            doc.CurrentLayer = doc.Find(layerID);
            doc.IsBrushMode = false;
            CurrentLayerChanged?.Invoke(doc.CurrentLayer);
        }

        /// <summary>Selecting the current layer again picks its layout, its mask, for the brush.</summary>
        public void SetCurrentLayout(ILuminarImageDocument document, uint layerID, CancellationToken cancellationToken)
        {
            var doc = (LuminarImageDocument)document;
            doc.CurrentLayer = doc.Find(layerID);
            doc.IsBrushMode = true;
        }

        public void AddAdjustmentLayer(ILuminarImageDocument document, CancellationToken cancellationToken)
        {
            var doc = (LuminarImageDocument)document;
            Add(doc, new Layer(doc.NextID(), "Adjustment Layer", LayerTypeEnum.Adjustment, LayerImageTypeEnum.UsedOriginalImage, null, doc.Original), doc.CurrentLayer);
        }

        public void AddImageLayer(ILuminarImageDocument document, string fileName, CancellationToken cancellationToken)
        {
            var doc = (LuminarImageDocument)document;
            var image = LuminarImageDocument.Load(fileName, cancellationToken);
            Add(doc, new Layer(doc.NextID(), Path.GetFileNameWithoutExtension(fileName), LayerTypeEnum.Image, LayerImageTypeEnum.LoadedImage, fileName, image), doc.CurrentLayer);
        }

        /// <summary>The enabled image layers composited bottom-up by opacity, saved to a file, on top.</summary>
        public void AddStampedLayer(ILuminarImageDocument document, CancellationToken cancellationToken)
        {
            var doc = (LuminarImageDocument)document;
            int width = doc.Original.Width, height = doc.Original.Height;
            var pixels = new byte[width * height];
            foreach (var layer in doc.LayerList.Where(l => l.LayerType == LayerTypeEnum.Image && l.LayerEnabled == LayerEnabledEnum.Enabled))
            {
                var image = layer.PreviewImage;
                for (var y = 0; y < Math.Min(height, image.Height); y++)
                {
                    for (var x = 0; x < Math.Min(width, image.Width); x++)
                    {
                        var i = y * width + x;
                        pixels[i] = (byte)Math.Round(pixels[i] * (1 - layer.Opacity) + image.Pixels[y * image.Width + x] * layer.Opacity);
                    }
                }
            }

            var fileName = Path.Combine(Path.GetTempPath(), $"stamped-{Guid.NewGuid():N}.png");
            using (var file = Image.LoadPixelData<L8>(pixels, width, height))
            {
                file.SaveAsPng(fileName);
            }

            Add(doc, new Layer(doc.NextID(), "Stamped Layer", LayerTypeEnum.Image, LayerImageTypeEnum.LoadedImage, fileName, new MiplImage(width, height, pixels)), doc.LayerList.Last());
        }

        public void AddCopyImageLayerAfter(ILuminarImageDocument document, ILayer layer, IMiplImage image, CancellationToken cancellationToken, bool setCurrent)
        {
            AddCopy((LuminarImageDocument)document, layer, image, setCurrent);
        }

        public void AddCopyAdjustmentLayerAfter(ILuminarImageDocument document, ILayer layer, CancellationToken cancellationToken, bool setCurrent)
        {
            AddCopy((LuminarImageDocument)document, layer, layer.PreviewImage, setCurrent);
        }

        public void RemoveLayer(ILuminarImageDocument document, uint layerID, CancellationToken cancellationToken)
        {
            var doc = (LuminarImageDocument)document;
            var layer = doc.Find(layerID);
            var index = doc.LayerList.IndexOf(layer);
            doc.LayerList.Remove(layer);
            LayerRemoved?.Invoke(layerID);
            if (doc.CurrentLayer == layer)
            {
                SetCurrentLayer(doc, doc.LayerList[Math.Max(0, index - 1)].ID, cancellationToken);
            }
        }

        /// <summary>The moved layer takes the index of the layer it is dropped over.</summary>
        public void MoveLayer(ILuminarImageDocument document, uint layerID, uint movedOverLayerID, CancellationToken cancellationToken)
        {
            var doc = (LuminarImageDocument)document;
            var layer = doc.Find(layerID);
            var index = doc.LayerList.IndexOf(doc.Find(movedOverLayerID));
            doc.LayerList.Remove(layer);
            doc.LayerList.Insert(index, layer);
            LayerMoved?.Invoke(layerID, movedOverLayerID);
        }

        public void ChangeLayerEnabled(ILuminarImageDocument document, uint layerID, CancellationToken cancellationToken)
        {
            var layer = ((LuminarImageDocument)document).Find(layerID);
            layer.LayerEnabled = layer.LayerEnabled == LayerEnabledEnum.Enabled ? LayerEnabledEnum.Disabled : LayerEnabledEnum.Enabled;
            LayerEnabledChanged?.Invoke(layerID, layer.LayerEnabled);
        }

        public void SetLayerName(ILuminarImageDocument document, uint layerID, string name, CancellationToken cancellationToken)
        {
            ((LuminarImageDocument)document).Find(layerID).Name = name;
        }

        public void SetOpacity(ILuminarImageDocument document, uint layerID, double opacity, CancellationToken cancellationToken)
        {
            var layer = ((LuminarImageDocument)document).Find(layerID);
            layer.Opacity = layer.ShownOpacity = opacity;
            LayerOpacityChanged?.Invoke(layerID, opacity);
        }

        public void PreviewLayerOpacity(ILuminarImageDocument document, uint layerID, double opacity)
        {
            ((LuminarImageDocument)document).Find(layerID).ShownOpacity = opacity;
            LayerPreviewImageChanged?.Invoke(layerID);
        }

        public void SetBlendMode(ILuminarImageDocument document, uint layerID, MiplBlendMode blendMode, CancellationToken cancellationToken)
        {
            var layer = ((LuminarImageDocument)document).Find(layerID);
            layer.BlendMode = layer.ShownBlendMode = blendMode;
            LayerBlendModeChanged?.Invoke(layerID, blendMode);
        }

        public void PreviewLayerBlendMode(ILuminarImageDocument document, uint layerID, MiplBlendMode blendMode)
        {
            ((LuminarImageDocument)document).Find(layerID).ShownBlendMode = blendMode;
            LayerPreviewImageChanged?.Invoke(layerID);
        }

        public void ReturnBlendModeAfterPreview(ILuminarImageDocument document, uint layerID, MiplBlendMode blendMode)
        {
            PreviewLayerBlendMode(document, layerID, blendMode);
        }

        public void SetImageMappingMode(ILuminarImageDocument document, uint layerID, ImageMappingModes imageMapping, CancellationToken cancellationToken)
        {
            ((LuminarImageDocument)document).Find(layerID).ImageMapping = imageMapping;
            LayerPreviewImageChanged?.Invoke(layerID);
        }

        public void SetFiltersAmount(ILuminarImageDocument document, uint layerID, double amount, CancellationToken cancellationToken)
        {
            var layer = ((LuminarImageDocument)document).Find(layerID);
            layer.FiltersAmount = layer.ShownFiltersAmount = amount;
            FiltersAmountChanged?.Invoke();
        }

        public void PreviewUpdateFiltersAmount(ILuminarImageDocument document, uint layerID, double amount)
        {
            ((LuminarImageDocument)document).Find(layerID).ShownFiltersAmount = amount;
            LayerPreviewImageChanged?.Invoke(layerID);
        }

        /// <summary>The host's filter panels' way in.</summary>
        public void SetFilterValue(ILuminarImageDocument document, uint layerID, string name, double value)
        {
            ((FiltersGroup)((LuminarImageDocument)document).Find(layerID).FiltersGroup).Values[name] = value;
            FiltersGroupChanged?.Invoke();
        }

        public void CreatePreset(ILuminarImageDocument document, CancellationToken cancellationToken)
        {
            Presets.Add(((LuminarImageDocument)document).LayerList
                .Select(layer => new Dictionary<string, double>(((FiltersGroup)layer.FiltersGroup).Values)).ToList());
        }

        private void AddCopy(LuminarImageDocument doc, ILayer layer, IMiplImage image, bool setCurrent)
        {
            var copy = new Layer(doc.NextID(), layer.Name + " copy", layer.LayerType, layer.LayerImageType, layer.CacheNameImageFile, image)
            {
                Opacity = layer.Opacity,
                ShownOpacity = layer.Opacity,
                BlendMode = layer.BlendMode,
                ShownBlendMode = layer.BlendMode,
                LayerEnabled = layer.LayerEnabled,
                FiltersAmount = layer.FiltersAmount,
                ShownFiltersAmount = layer.FiltersAmount,
            };
            foreach (var filter in ((FiltersGroup)layer.FiltersGroup).Values)
            {
                ((FiltersGroup)copy.FiltersGroup).Values.Add(filter.Key, filter.Value);
            }

            Add(doc, copy, layer, setCurrent);
        }

        /// <summary>Puts a new layer above another and, unless told otherwise, makes it current.</summary>
        private void Add(LuminarImageDocument doc, Layer layer, ILayer below, bool setCurrent = true)
        {
            doc.LayerList.Insert(doc.LayerList.IndexOf((Layer)below) + 1, layer);
            LayerAdded?.Invoke(layer, below.ID);
            if (setCurrent)
            {
                SetCurrentLayer(doc, layer.ID, CancellationToken.None);
            }
        }
    }

    public interface IMasksService
    {
        event Action<uint> MaskChanged;
        event Action<uint> LuminosityMaskRequested;

        /// <summary>A mask has been copied.</summary>
        bool CanCopy { get; }

        void FillMask(ILuminarImageDocument document, uint layerID);
        void InvertMask(ILuminarImageDocument document, uint layerID);
        void ClearMask(ILuminarImageDocument document, uint layerID);
        void CopyMask(ILuminarImageDocument document, uint layerID);
        void PasteMask(ILuminarImageDocument document, uint layerID);
        void CreateLuminosityMask(ILuminarImageDocument document, uint layerID);
    }

    /// <summary>Masks are 8-bit, the size of the document's image; a layer without one shows all of itself (255).</summary>
    public class MasksService : IMasksService
    {
        private byte[] _copiedMask;

        public event Action<uint> MaskChanged;
        public event Action<uint> LuminosityMaskRequested;

        public bool CanCopy => _copiedMask != null;

        public void FillMask(ILuminarImageDocument document, uint layerID) => SetMask(document, layerID, (mask, i) => 255);

        public void InvertMask(ILuminarImageDocument document, uint layerID) => SetMask(document, layerID, (mask, i) => (byte)(255 - (mask?.Pixels[i] ?? 255)));

        public void ClearMask(ILuminarImageDocument document, uint layerID) => SetMask(document, layerID, (mask, i) => 0);

        public void CopyMask(ILuminarImageDocument document, uint layerID)
        {
            _copiedMask = (byte[])((LuminarImageDocument)document).Find(layerID).ImageMask?.Pixels.Clone() ?? _copiedMask;
        }

        public void PasteMask(ILuminarImageDocument document, uint layerID)
        {
            var copied = _copiedMask;
            if (copied != null)
            {
                SetMask(document, layerID, (mask, i) => copied[i]);
            }
        }

        /// <summary>The mask becomes the luminance of the layer's preview.</summary>
        public void CreateLuminosityMask(ILuminarImageDocument document, uint layerID)
        {
            var doc = (LuminarImageDocument)document;
            var preview = doc.Find(layerID).PreviewImage;
            var width = doc.Original.Width;
            SetMask(doc, layerID, (mask, i) => i % width < preview.Width && i / width < preview.Height ? preview.Pixels[i / width * preview.Width + i % width] : (byte)0);
        }

        /// <summary>The host's mask tool's way in.</summary>
        public void RequestLuminosityMask(uint layerID) => LuminosityMaskRequested?.Invoke(layerID);

        private void SetMask(ILuminarImageDocument document, uint layerID, Func<IMiplImage, int, byte> value)
        {
            var doc = (LuminarImageDocument)document;
            var layer = doc.Find(layerID);
            var pixels = new byte[doc.Original.Width * doc.Original.Height];
            for (var i = 0; i < pixels.Length; i++)
            {
                pixels[i] = value(layer.ImageMask, i);
            }

            layer.ImageMask = new MiplImage(doc.Original.Width, doc.Original.Height, pixels);
            MaskChanged?.Invoke(layerID);
        }
    }
}
