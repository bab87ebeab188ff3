using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace HouseTrained.Saddle;

/// <summary>Compares by reference alone, whatever the type's own equality says.</summary>
internal sealed class ByReference<T> : IEqualityComparer<T> where T : class
{
	/// <summary>
	/// One shared instance is enough as it holds no state.
	/// </summary>
	internal static readonly ByReference<T> Instance = new ByReference<T>();

	/// <summary>
	/// Unity objects override equality so a destroyed one equals null; by reference keeps such keys
	/// findable and removable.
	/// </summary>
	public bool Equals(T x, T y) => ReferenceEquals(x, y);

	/// <summary>
	/// The runtime identity hash, to agree with the reference equality above whatever the type
	/// overrides.
	/// </summary>
	public int GetHashCode(T obj) => RuntimeHelpers.GetHashCode(obj);
}
