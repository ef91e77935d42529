using System;

namespace Brabefen.Metabase.Interfaces
{
    /// <summary>A bound list that keeps a current item and a selection.</summary>
    public interface ISelectableList
    {
        int CurrentIndex { get; set; }
        int[] SelectedIndices { get; set; }
        event EventHandler CurrentIndexChanged;
        event EventHandler SelectedIndicesChanged;
    }

    /// <summary>A bound list that can hide items through filters.</summary>
    public interface IFilterableList
    {
        bool IsFiltered { get; }
    }
}
