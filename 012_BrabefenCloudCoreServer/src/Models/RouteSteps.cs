namespace Brabefen.Cloud.Core.Server.Models
{
    /// <summary>A filter step of a job route (selects what the route carries).</summary>
    public interface IFilter
    {
    }

    /// <summary>A transform step of a job route (changes what the route carries).</summary>
    public interface ITransform
    {
    }
}
