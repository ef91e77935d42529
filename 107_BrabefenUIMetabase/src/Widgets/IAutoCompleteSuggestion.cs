/*
 * Declares the contract for an auto-complete entry: a short name, a detailed name and a bound
 * object, comparable and equatable with other entries.
 */
using System;
using System.Windows.Forms;
using Brabefen.Explorer;

namespace Brabefen.UI.Metabase.Widgets
{
	/// <summary>
	/// Inteface for auto suggestion support
	/// </summary>
	public interface IAutoCompleteSuggestion : IComparable<IAutoCompleteSuggestion>, IComparable, IEquatable<IAutoCompleteSuggestion>
	{
		string DetailedName { get; }
		string Name { get; }
		object BoundObject { get; }
    }
}
