// Stand-in for the host's core library (Common.Core): what a layer shows of itself to the panel.
namespace Common.Core.Enums
{
    public enum LayerEnabledEnum
    {
        Enabled,
        Disabled,
    }
}

namespace Common.Core.Interfaces
{
    using Common.Core.Enums;
    using Common.Infrastructure.Enums;
    using MiplWrapper;

    public interface ILayer
    {
        uint ID { get; }
        string Name { get; }
        LayerTypeEnum LayerType { get; }
        LayerImageTypeEnum LayerImageType { get; }
        string CacheNameImageFile { get; }
        bool IsBaseLayer { get; }

        /// <summary>0..1.</summary>
        double Opacity { get; }
        MiplBlendMode BlendMode { get; }
        LayerEnabledEnum LayerEnabled { get; }

        /// <summary>0..1.</summary>
        double FiltersAmount { get; }
        IFiltersGroup FiltersGroup { get; }
        IMiplImage ImageMask { get; }
        IMiplImage PreviewImage { get; }
    }

    public interface IFiltersGroup
    {
        bool GetIsAnyFilterChanged();
    }

    public interface ILayout
    {
    }
}
