/*
 * Checks the per-layer row view models against a live document. Each test adds a layer through the
 * LayersModel, wraps it in a Luminar4LayerViewModel, and drives it through popup menu entries or
 * commands. It then reads the result back from the Layer. Filter amounts and a filter value are
 * also set straight on the app-wide LayersService to see how the row reacts.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Common.Core.Enums;
using Common.Infrastructure.Enums;
using Common.Infrastructure.MenuItems;
using Luminar.Core.Documents;
using Luminar.Layers.Models;
using Luminar.Layers.ViewModels;
using Luminar.Layers.VIewModels;
using MiplWrapper;
using Xunit;

namespace Luminar.Layers.Tests;

public class LayerViewModelTests : DocumentTests
{
    /// <summary>
    /// Executing the Multiply entry changes the layer, but this row keeps marking Normal until its
    /// own BlendMode is set, while a row built fresh from the layer marks Multiply at once. A
    /// preview touches only ShownBlendMode.
    /// </summary>
    [Fact]
    public void CommitsPreviewsAndReturnsBlendModesAndMarksTheSelectedOne()
    {
        var row = AddAdjustmentRow(out var layer);

        Execute(row, "Blend Mode", "Multiply");
        Assert.Equal(MiplBlendMode.Multiply, layer.BlendMode);
        Assert.Equal("Normal", row.BlendModeList.Single(item => item.IsSelected).Name);
        Assert.Equal("Multiply", new Luminar4LayerViewModel(layer, Document).BlendModeList.Single(item => item.IsSelected).Name);

        row.BlendMode = MiplBlendMode.Multiply;
        Assert.Equal("Multiply", row.BlendModeList.Single(item => item.IsSelected).Name);

        row.PreviewBlendModeCommand.Execute(MiplBlendMode.Screen);
        Assert.Equal((MiplBlendMode.Screen, MiplBlendMode.Multiply), (layer.ShownBlendMode, layer.BlendMode));
        row.ReturnBlendModeCommand.Execute();
        Assert.Equal(MiplBlendMode.Multiply, layer.ShownBlendMode);
    }

    /// <summary>
    /// Adjustment rows lack an Image Mapping entry (see HidesAndDeletesAnotherLayerThroughItsMenu),
    /// so this test adds a layer from a file.
    /// </summary>
    [Fact]
    public void SetsTheImageMappingOfAnImageLayer()
    {
        _model.AddImageLayer(TestImage.Write(TestImage.Pixels(0)));
        var layer = (Layer)Document.CurrentLayer;

        Execute(new Luminar4LayerViewModel(layer, Document), "Image Mapping", "Fill");

        Assert.Equal(ImageMappingModes.Fill, layer.ImageMapping);
    }

    /// <summary>
    /// The first Invert gives all 0, as the stub's InvertMask does for a layer with no mask, which
    /// it reads as 255. After Clear, Invert turns 0 into 255.
    /// </summary>
    [Fact]
    public void InvertsFillsAndClearsTheMask()
    {
        var row = AddAdjustmentRow(out var layer);

        Execute(row, "Mask", "Invert");
        Assert.All(layer.ImageMask.Pixels, value => Assert.Equal(0, value));
        Execute(row, "Mask", "Fill");
        Assert.All(layer.ImageMask.Pixels, value => Assert.Equal(255, value));
        Execute(row, "Mask", "Clear");
        Assert.All(layer.ImageMask.Pixels, value => Assert.Equal(0, value));
        Execute(row, "Mask", "Invert");
        Assert.All(layer.ImageMask.Pixels, value => Assert.Equal(255, value));
    }

    /// <summary>
    /// Copying from a layer with no mask copies nothing in the stub, so paste stays disabled. The
    /// source is an adjustment layer built on the document's original, so its luminosity mask, once
    /// pasted, is the test image, 100+i.
    /// </summary>
    [Fact]
    public async Task PastesACopiedMaskOntoAnotherLayerOnlyOnceOneWasCopied()
    {
        var source = AddAdjustmentRow(out var sourceLayer);
        var target = AddAdjustmentRow(out var targetLayer);
        var paste = Entry(target, "Mask", "Paste").Command;

        Assert.False(paste.CanExecute(null));
        Execute(source, "Mask", "Copy");
        Assert.False(paste.CanExecute(null));

        await _model.AddLuminosityMaskToLayerAsync(sourceLayer.ID);
        Execute(source, "Mask", "Copy");
        Assert.True(paste.CanExecute(null));
        Execute(target, "Mask", "Paste");

        Assert.Equal(TestImage.Pixels(100), targetLayer.ImageMask.Pixels);
    }

    /// <summary>
    /// Typing a name changes only the row; the layer is renamed when IsEditing turns false.
    /// </summary>
    [Fact]
    public void RenamesTheLayerWhenEditingEnds()
    {
        var row = AddAdjustmentRow(out var layer);

        Execute(row, "Rename Layer");
        Assert.True(row.IsEditing);
        row.Name = "Sky";
        Assert.Equal("Adjustment Layer", layer.Name);

        row.IsEditing = false;
        Assert.Equal("Sky", layer.Name);
    }

    /// <summary>
    /// The row holds percent and the layer a fraction: 75 commits as 0.75 and 40 previews as 0.4.
    /// While a preview is uncommitted, an outside change to 0.9 leaves the row at 40; after the
    /// commit, the same change shows as 90.
    /// </summary>
    [Fact]
    public void CommitsAndPreviewsTheFilterStrength()
    {
        var row = AddAdjustmentRow(out var layer);

        row.FiltersAmount = 75;
        row.FiltersAmountChangedCommand.Execute();
        Assert.Equal(0.75, layer.FiltersAmount);

        row.FiltersAmount = 40;
        row.PreviewFiltersAmountChangedCommand.Execute();
        Assert.Equal((0.4, 0.75), (layer.ShownFiltersAmount, layer.FiltersAmount));
        LayersService.SetFiltersAmount(Document, layer.ID, 0.9, default);
        row.FilterAmountChanged();
        Assert.Equal(40, row.FiltersAmount);

        row.FiltersAmountChangedCommand.Execute();
        LayersService.SetFiltersAmount(Document, layer.ID, 0.9, default);
        row.FilterAmountChanged();
        Assert.Equal(90, row.FiltersAmount);

        Assert.False(row.IsChanged);
        LayersService.SetFilterValue(Document, layer.ID, "Vibrance", 0.2);
        Assert.True(row.IsChanged);
    }

    /// <summary>
    /// 0.29 * 100 is 28.999999999999996 in double, so the expected 29 needs rounding, not
    /// truncation.
    /// </summary>
    [Fact]
    public void ShowsTheFilterStrengthRoundedToAWholePercent()
    {
        AddAdjustmentRow(out var layer);
        LayersService.SetFiltersAmount(Document, layer.ID, 0.29, default);

        Assert.Equal(29, new Luminar4LayerViewModel(layer, Document).FiltersAmount);
    }

    /// <summary>
    /// The base row of a Luminar4LayerViewModel offers only Duplicate Layer. A plain LayerViewModel
    /// on the same base layer, given the same flag, lists every entry, Image Mapping included.
    /// </summary>
    [Fact]
    public void GivesTheBaseRowOnlyDuplicate()
    {
        var baseLayer = Document.CurrentLayer;
        var row = new Luminar4LayerViewModel(baseLayer, Document, true);

        Assert.Equal(new[] { "Duplicate Layer" }, row.PopupMenuLayer.Select(item => item.Name));
        Execute(row, "Duplicate Layer");
        Assert.Equal(2, Document.Layers.Count);

        var full = new[] { "Duplicate Layer", "Delete Layer", "Hide Layer", "Rename Layer", "Blend Mode", "Image Mapping", "Mask" };
        Assert.Equal(full, new LayerViewModel(baseLayer, Document, true).PopupMenuLayer.Select(item => item.Name));
    }

    /// <summary>
    /// After Hide, the test sets the row's LayerEnabled itself before it looks for the Show Layer
    /// entry on the row's menu.
    /// </summary>
    [Fact]
    public void HidesAndDeletesAnotherLayerThroughItsMenu()
    {
        var row = AddAdjustmentRow(out var layer);
        Assert.Equal(new[] { "Duplicate Layer", "Delete Layer", "Hide Layer", "Rename Layer", "Blend Mode", "Mask" }, row.PopupMenuLayer.Select(item => item.Name));

        Execute(row, "Hide Layer");
        Assert.Equal(LayerEnabledEnum.Disabled, layer.LayerEnabled);
        row.LayerEnabled = LayerEnabledEnum.Disabled;
        Execute(row, "Show Layer");
        Assert.Equal(LayerEnabledEnum.Enabled, layer.LayerEnabled);

        Execute(row, "Delete Layer");
        Assert.DoesNotContain(layer, Document.Layers);
    }

    /// <summary>
    /// The stub makes each added layer current, so Document.CurrentLayer is the new adjustment
    /// layer.
    /// </summary>
    private Luminar4LayerViewModel AddAdjustmentRow(out Layer layer)
    {
        _model.AddAdjustmentLayer();
        layer = (Layer)Document.CurrentLayer;
        return new Luminar4LayerViewModel(layer, Document);
    }

    /// <summary>
    /// Walks the menu one level per name and returns the last entry found. Single throws if a name
    /// is missing or appears twice on a level, so a wrong path fails the test instead of picking
    /// some entry.
    /// </summary>
    private static ICommonMenuItem Entry(LayerViewModelBase row, params string[] path)
    {
        IEnumerable<ICommonMenuItem> items = row.PopupMenuLayer;
        ICommonMenuItem entry = null;
        foreach (var name in path)
        {
            entry = items.Single(item => item.Name == name);
            items = entry.Items;
        }

        return entry;
    }

    private static void Execute(LayerViewModelBase row, params string[] path)
    {
        var entry = Entry(row, path);
        entry.Command.Execute(entry.CommandParameter);
    }
}
