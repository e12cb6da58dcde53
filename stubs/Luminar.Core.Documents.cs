// Stand-in for the host's document model (Luminar.Core.Containers, Luminar.Core.Documents): the
// open image document with its layers, kept bottom-up with the locked base layer first, and the
// cache of compressed images.
namespace Luminar.Core.Containers
{
    using System;
    using Luminar.Core.Documents;

    public class LuminarContainer
    {
        private ILuminarImageDocument _currentImageDocument;

        public event Action CurrentImageDocumentChanged;

        public ILuminarImageDocument CurrentImageDocument
        {
            get => _currentImageDocument;
            set
            {
                _currentImageDocument = value;
                CurrentImageDocumentChanged?.Invoke();
            }
        }
    }
}

namespace Luminar.Core.Documents
{
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Threading;
    using Common.Core.Enums;
    using Common.Core.Interfaces;
    using Common.Infrastructure.ApplicationEnvironment;
    using Common.Infrastructure.Enums;
    using Luminar.Core.Interfaces;
    using MiplWrapper;
    using Unity;

    public interface ILuminarImageDocument
    {
        ILayersService LayersService { get; }
        IMasksService MasksService { get; }
        CacheManager CacheManager { get; }
        CancellationToken CancellationToken { get; }
        ILayer CurrentLayer { get; }

        /// <summary>Bottom-up, the base layer first.</summary>
        IReadOnlyList<ILayer> Layers { get; }
        bool IsBrushMode { get; }
    }

    public class LuminarImageDocument : ILuminarImageDocument
    {
        internal readonly List<Layer> LayerList = new List<Layer>();
        /// <summary>Layer IDs are unique across documents.</summary>
        private static int _lastID;

        /// <summary>Opens an image: one locked base layer, current, its pixels in the cache.</summary>
        public LuminarImageDocument(string imagePath)
        {
            Original = Load(imagePath, CancellationToken);
            var baseLayer = new Layer(NextID(), "Original", LayerTypeEnum.Image, LayerImageTypeEnum.UsedOriginalImage,
                Path.GetFileName(imagePath), Original) { IsBaseLayer = true };
            CacheManager.Store(baseLayer.CacheNameImageFile, Original);
            LayerList.Add(baseLayer);
            CurrentLayer = baseLayer;
        }

        public ILayersService LayersService => IOContainer.Instance.Resolve<ILayersService>();

        public IMasksService MasksService => IOContainer.Instance.Resolve<IMasksService>();

        public CacheManager CacheManager { get; } = new CacheManager();

        public CancellationToken CancellationToken => CancellationToken.None;

        public ILayer CurrentLayer { get; internal set; }

        public IReadOnlyList<ILayer> Layers => LayerList;

        public bool IsBrushMode { get; internal set; }

        /// <summary>The opened image; its size is the size of every mask.</summary>
        internal IMiplImage Original { get; }

        /// <summary>Reads an image file through the host's texture loader.</summary>
        internal static IMiplImage Load(string fileName, CancellationToken cancellationToken)
        {
            return IOContainer.Instance.Resolve<ITextureLoader>().LoadImage(
                IOContainer.Instance.Resolve<IImageReaderWrapper>(), fileName, false, false, cancellationToken);
        }

        internal uint NextID() => (uint)Interlocked.Increment(ref _lastID);

        internal Layer Find(uint layerID) => LayerList.First(layer => layer.ID == layerID);
    }

    public class Layer : ILayer
    {
        internal Layer(uint id, string name, LayerTypeEnum layerType, LayerImageTypeEnum layerImageType, string cacheNameImageFile, IMiplImage previewImage)
        {
            ID = id;
            Name = name;
            LayerType = layerType;
            LayerImageType = layerImageType;
            CacheNameImageFile = cacheNameImageFile;
            PreviewImage = previewImage;
        }

        public uint ID { get; }
        public string Name { get; internal set; }
        public LayerTypeEnum LayerType { get; }
        public LayerImageTypeEnum LayerImageType { get; }
        public string CacheNameImageFile { get; }
        public bool IsBaseLayer { get; internal set; }
        public double Opacity { get; internal set; } = 1;
        public MiplBlendMode BlendMode { get; internal set; }
        public LayerEnabledEnum LayerEnabled { get; internal set; }
        public double FiltersAmount { get; internal set; } = 1;
        public IFiltersGroup FiltersGroup { get; } = new FiltersGroup();
        public IMiplImage ImageMask { get; internal set; }
        public ImageMappingModes ImageMapping { get; internal set; }

        /// <summary>An image layer's own pixels; an adjustment layer shows the original image, as no filter is rendered.</summary>
        public IMiplImage PreviewImage { get; }

        /// <summary>What is shown: the committed values, or a preview of others.</summary>
        public double ShownOpacity { get; internal set; } = 1;
        public MiplBlendMode ShownBlendMode { get; internal set; }
        public double ShownFiltersAmount { get; internal set; } = 1;
    }

    /// <summary>Named filter values; a filter at 0 is unchanged.</summary>
    public class FiltersGroup : IFiltersGroup
    {
        internal Dictionary<string, double> Values { get; } = new Dictionary<string, double>();

        public bool GetIsAnyFilterChanged() => Values.Values.Any(value => value != 0);
    }

    public class CacheManager
    {
        private readonly Dictionary<string, byte[]> _compressData = new Dictionary<string, byte[]>();

        public byte[] GetCompressData(string name, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return _compressData[name];
        }

        /// <summary>Width, height and pixels, deflated; <see cref="MiplImage"/> reads them back.</summary>
        internal void Store(string name, IMiplImage image)
        {
            var stream = new MemoryStream();
            using (var writer = new BinaryWriter(new DeflateStream(stream, CompressionLevel.Optimal)))
            {
                writer.Write(image.Width);
                writer.Write(image.Height);
                writer.Write(image.Pixels);
            }

            _compressData[name] = stream.ToArray();
        }
    }
}
