using System.Linq;
using System.Threading.Tasks;
using Common.Core.Enums;
using Common.Core.Interfaces;
using Common.Infrastructure.ApplicationEnvironment;
using Common.Infrastructure.Enums;
using Luminar.Core.Containers;
using Luminar.Core.Documents;
using Luminar.Core.Interfaces;
using Luminar.Layers.Models;
using MiplWrapper;
using Unity;
using Xunit;

namespace Luminar.Layers.Tests;

public class LayersModelTests : DocumentTests
{
    /// <summary>
    /// Exactly one LayersUpdated is counted across the add and the document swap. After the swap,
    /// the list holds only the new base layer.
    /// </summary>
    [Fact]
    public void ListsLayersBottomUpAndAgainWhenAnotherDocumentOpens()
    {
        var updates = 0;
        _model.LayersUpdated += () => updates++;
        _model.AddAdjustmentLayer();

        Assert.True(_model.GetLayers()[0].IsBaseLayer);
        Assert.Equal(LayerTypeEnum.Adjustment, _model.GetLayers()[1].LayerType);

        _container.CurrentImageDocument = TestImage.Open();

        Assert.Equal(1, updates);
        Assert.True(Assert.Single(_model.GetLayers()).IsBaseLayer);
    }

    /// <summary>
    /// Selecting a layer clears brush mode and reports the layer. Selecting its layout sets brush
    /// mode, and the stub raises no event for that.
    /// </summary>
    [Fact]
    public void SelectsALayerAndThenItsLayout()
    {
        var baseLayer = Document.CurrentLayer;
        _model.AddAdjustmentLayer();
        ILayer selected = null;
        _model.CurrentLayerChanged += layer => selected = layer;

        _model.SetCurrentLayer(baseLayer.ID);
        Assert.Same(baseLayer, Document.CurrentLayer);
        Assert.Same(baseLayer, selected);
        Assert.False(_model.IsBrushMode);

        _model.SetCurrentLayout(baseLayer.ID);
        Assert.True(_model.IsBrushMode);
    }

    /// <summary>
    /// Worked through: the list is [base, A] with base current, so the stub inserts at base's index
    /// + 1 = 1, which gives [base, new, A]. It reports base.ID as the layer below.
    /// </summary>
    [Fact]
    public void AddsAnAdjustmentLayerAboveTheCurrentOne()
    {
        var baseLayer = Document.CurrentLayer;
        _model.AddAdjustmentLayer();
        _model.SetCurrentLayer(baseLayer.ID);
        (ILayer Layer, uint After) added = default;
        _model.LayerAdded += (layer, afterLayerID) => added = (layer, afterLayerID);

        _model.AddAdjustmentLayer();

        Assert.Equal(baseLayer.ID, added.After);
        Assert.Same(added.Layer, _model.GetLayers()[1]);
        Assert.Same(added.Layer, Document.CurrentLayer);
    }

    [Fact]
    public void AddsAnImageLayerFromAFile()
    {
        var fileName = TestImage.Write(TestImage.Pixels(7));

        _model.AddImageLayer(fileName);

        var layer = Document.CurrentLayer;
        Assert.Equal(LayerImageTypeEnum.LoadedImage, layer.LayerImageType);
        Assert.Equal(fileName, layer.CacheNameImageFile);
        Assert.Equal(TestImage.Pixels(7), layer.PreviewImage.Pixels);
    }

    /// <summary>
    /// Only enabled image layers are stamped, bottom-up. Pixel i is 0.5·(100+i) + 0.5·(200+i) =
    /// 150+i, with the base at full opacity, while the hidden 0+i layer and the adjustment layer
    /// add nothing.
    /// </summary>
    [Fact]
    public void StampsTheVisibleImageLayersByOpacity()
    {
        Assert.False(_model.CanAddStampedLayer());
        _model.AddImageLayer(TestImage.Write(TestImage.Pixels(200)));
        _model.SetOpacity(Document.CurrentLayer.ID, 0.5);
        _model.AddImageLayer(TestImage.Write(TestImage.Pixels(0)));
        _model.ChangeLayerEnabled(Document.CurrentLayer.ID);
        _model.AddAdjustmentLayer();
        Assert.True(_model.CanAddStampedLayer());

        _model.AddStampedLayer();

        var stamped = Document.CurrentLayer;
        var expected = TestImage.Pixels(150);
        Assert.Same(stamped, _model.GetLayers().Last());
        Assert.Equal(expected, stamped.PreviewImage.Pixels);
        Assert.Equal(expected, new ImageReaderWrapper().Read(stamped.CacheNameImageFile).Pixels);
    }

    /// <summary>
    /// The file is rewritten with 50+i after the image layer is added, and its copy shows 50+i. So
    /// a file layer is copied by reading its file again. Six layers in all: three originals and
    /// three copies.
    /// </summary>
    [Fact]
    public void DuplicatesTheBaseFromTheCacheAFileLayerFromItsFileAndAnAdjustmentLayer()
    {
        var baseLayer = Document.CurrentLayer;
        _model.AddCopyLayer();
        Assert.Equal(baseLayer.PreviewImage.Pixels, Document.CurrentLayer.PreviewImage.Pixels);
        Assert.NotSame(baseLayer.PreviewImage.Pixels, Document.CurrentLayer.PreviewImage.Pixels);

        var fileName = TestImage.Write(TestImage.Pixels(1));
        _model.AddImageLayer(fileName);
        TestImage.Write(TestImage.Pixels(50), fileName);
        _model.AddCopyLayer();
        Assert.Equal(TestImage.Pixels(50), Document.CurrentLayer.PreviewImage.Pixels);

        _model.AddAdjustmentLayer();
        LayersService.SetFilterValue(Document, Document.CurrentLayer.ID, "Exposure", 0.3);
        _model.AddCopyLayer();
        Assert.Equal(LayerTypeEnum.Adjustment, Document.CurrentLayer.LayerType);
        Assert.True(Document.CurrentLayer.FiltersGroup.GetIsAnyFilterChanged());
        Assert.Equal(6, _model.GetLayers().Count);
    }

    /// <summary>
    /// Removing index 1 makes the stub select index 1 - 1 = 0, the base.
    /// </summary>
    [Fact]
    public void DeletesALayerAndSelectsTheOneBelow()
    {
        _model.AddAdjustmentLayer();
        var id = Document.CurrentLayer.ID;
        uint? removed = null;
        _model.LayerRemoved += layerID => removed = layerID;

        _model.RemoveLayer(id);

        Assert.Equal(id, removed);
        Assert.True(Assert.Single(_model.GetLayers()).IsBaseLayer);
        Assert.True(Document.CurrentLayer.IsBaseLayer);
    }

    [Fact]
    public void HidesAndShowsALayer()
    {
        _model.AddAdjustmentLayer();
        var id = Document.CurrentLayer.ID;
        LayerEnabledEnum? reported = null;
        _model.LayerEnabledChanged += (layerID, enabled) => reported = enabled;

        _model.ChangeLayerEnabled(id);
        Assert.Equal(LayerEnabledEnum.Disabled, reported);
        Assert.Equal(LayerEnabledEnum.Disabled, Document.CurrentLayer.LayerEnabled);

        _model.ChangeLayerEnabled(id);
        Assert.Equal(LayerEnabledEnum.Enabled, Document.CurrentLayer.LayerEnabled);
    }

    /// <summary>
    /// A preview sets only ShownOpacity and raises one LayerPreviewImageChanged, while Opacity
    /// stays 1 until SetOpacity writes both fields.
    /// </summary>
    [Fact]
    public void PreviewsOpacityUntilItIsCommitted()
    {
        _model.AddAdjustmentLayer();
        var layer = (Layer)Document.CurrentLayer;
        var previews = 0;
        double? committed = null;
        _model.LayerPreviewImageChanged += layerID => previews++;
        _model.LayerOpacityChanged += (layerID, opacity) => committed = opacity;

        _model.PreviewSetOpacity(layer.ID, 0.3);
        Assert.Equal((0.3, 1, 1, null), (layer.ShownOpacity, layer.Opacity, previews, committed));

        _model.SetOpacity(layer.ID, 0.6);
        Assert.Equal((0.6, 0.6, 0.6), (layer.ShownOpacity, layer.Opacity, committed));
    }

    /// <summary>
    /// Worked through: in [base, a, b, c], c sits at 3. Removing a gives [base, b, c], and
    /// inserting a at 3 gives [base, b, c, a].
    /// </summary>
    [Fact]
    public void MovesALayerToTheIndexOfTheOneItIsDroppedOver()
    {
        _model.AddAdjustmentLayer();
        var a = Document.CurrentLayer;
        _model.AddAdjustmentLayer();
        var b = Document.CurrentLayer;
        _model.AddAdjustmentLayer();
        var c = Document.CurrentLayer;
        (uint, uint) moved = default;
        _model.LayerMoved += (layerID, movedOverLayerID) => moved = (layerID, movedOverLayerID);

        _model.MoveLayer(a.ID, c.ID);

        Assert.Equal((a.ID, c.ID), moved);
        Assert.Equal(new[] { b, c, a }, _model.GetLayers().Skip(1));
    }

    /// <summary>
    /// The loop stops one short of MaxLayersCount, and the last add reaches it, which turns both
    /// checks false.
    /// </summary>
    [Fact]
    public void RefusesNewLayersOnceTheDocumentIsFull()
    {
        while (_model.GetLayers().Count < LayersModel.MaxLayersCount - 1)
        {
            _model.AddAdjustmentLayer();
        }

        Assert.True(_model.CanAddNewLayer());
        Assert.True(_model.CanAddStampedLayer());

        _model.AddAdjustmentLayer();

        Assert.False(_model.CanAddNewLayer());
        Assert.False(_model.CanAddStampedLayer());
    }

    /// <summary>
    /// Presets live on the app-wide service, so the count is read first. Layers are listed
    /// bottom-up, so [1] is the adjustment layer.
    /// </summary>
    [Fact]
    public void CreatesAPresetOnceAFilterChanged()
    {
        _model.AddAdjustmentLayer();
        var presets = LayersService.Presets.Count;
        Assert.False(_model.CanCreatePreset());

        LayersService.SetFilterValue(Document, Document.CurrentLayer.ID, "Contrast", 0.4);
        Assert.True(_model.CanCreatePreset());
        _model.CreatePreset();

        Assert.Equal(presets + 1, LayersService.Presets.Count);
        Assert.Equal(0.4, LayersService.Presets.Last()[1]["Contrast"]);
    }

    /// <summary>
    /// The mask is the base preview's luminance. The preview has the document's size, so pixel i
    /// maps to itself: i = 5 is x 1, y 1, read back at 1 * 4 + 1 = 5.
    /// </summary>
    [Fact]
    public async Task MakesTheLuminosityMaskTheMaskToolAskedFor()
    {
        var layer = Document.CurrentLayer;
        uint? requested = null;
        _model.CreateLuminosityMask += layerID => requested = layerID;

        ((MasksService)IOContainer.Instance.Resolve<IMasksService>()).RequestLuminosityMask(layer.ID);
        Assert.Equal(layer.ID, requested);

        await _model.AddLuminosityMaskToLayerAsync(layer.ID);
        Assert.Equal(TestImage.Pixels(100), layer.ImageMask.Pixels);
    }

    /// <summary>
    /// Without a document, every call must do nothing rather than throw, and CanCreatePreset gives
    /// null rather than false.
    /// </summary>
    [Fact]
    public void DoesNothingWithoutADocument()
    {
        var model = new LayersModel(new LuminarContainer());
        var layerModel = new LayerModel(null);

        model.AddAdjustmentLayer();
        model.SetOpacity(1, 0.5);
        layerModel.AddCopyLayer();
        layerModel.RemoveLayer(1);
        layerModel.SetBlendMode(1, MiplBlendMode.Screen);
        layerModel.FillLayerMask(null);

        Assert.Empty(model.GetLayers());
        Assert.Null(model.CanCreatePreset());
        Assert.False(model.CanAddNewLayer());
    }
}
