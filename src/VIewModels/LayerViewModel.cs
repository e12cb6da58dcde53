/*
 * Builds the layer's popup menu once the base constructor has stored the layer, document and lock
 * flag, preparing blend mode items before the layer menu.
 */
namespace Luminar.Layers.ViewModels;

using System.Collections.ObjectModel;
using Core.Documents;
using Common.Infrastructure.MenuItems;
using VIewModels;
using Common.Core.Interfaces;

/// <summary>
/// <see cref="LayerViewModel"/> - used for layers representation.
/// </summary>
public class LayerViewModel : LayerViewModelBase
{
    public LayerViewModel(ILayer layer, ILuminarImageDocument document, bool isLocked = false) : base(layer, document, isLocked)
    {
        InitPopupMenu();
    }

    private void InitPopupMenu()
    {
        this.InitBlendModeMenuItems();
        this.UpdateSelectionBlendMode();

        // A new empty collection replaces any earlier one before InitLayerMenu runs.
        PopupMenuLayer = new ObservableCollection<ICommonMenuItem>();
        InitLayerMenu();
    }
}
