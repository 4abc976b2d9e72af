/*
 * Parameter list owned by a ViewModel that rebuilds the owner's instance after every clear,
 * insert, remove or replace, so each new instance sees the updated list.
 */
using System.Collections.ObjectModel;

namespace LanriRen.WindowsDesktop.App.View.Utils;

public sealed class ViewModelParameterCollection : Collection<ViewModelParameter>
{
    private readonly ViewModel _owner;

    internal ViewModelParameterCollection(ViewModel owner)
    {
        _owner = owner;
    }

    protected override void ClearItems()
    {
        // The base change runs first so ReCreateViewModel iterates the updated items.
        base.ClearItems();
        _owner.ReCreateViewModel();
    }

    protected override void InsertItem(int index, ViewModelParameter item)
    {
        base.InsertItem(index, item);
        _owner.ReCreateViewModel();
    }

    protected override void RemoveItem(int index)
    {
        base.RemoveItem(index);
        _owner.ReCreateViewModel();
    }

    protected override void SetItem(int index, ViewModelParameter item)
    {
        base.SetItem(index, item);
        _owner.ReCreateViewModel();
    }
}
