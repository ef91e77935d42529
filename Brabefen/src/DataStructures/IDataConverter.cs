namespace Brabefen.DataStructures
{
    /// <summary>Turns a value into another form (an items view's cell text, for example).</summary>
    public interface IDataConverter<TFrom, TTo>
    {
        TTo Convert(TFrom value);
    }
}
