using System.Collections;
using System.Collections.Concurrent;

namespace Misadex.IntegrationHub.PolyArmService;

/// <summary>
/// A set that threads may add to and remove from at once.
/// </summary>
public class ConcurrentHashSet<T> : IEnumerable<T> where T : notnull
{
	private readonly ConcurrentDictionary<T, byte> _items = new();

	/// <summary>False when the item was in the set already.</summary>
	public bool Add(T item) => _items.TryAdd(item, 0);

	/// <summary>False when the item was not in the set.</summary>
	public bool Remove(T item) => _items.TryRemove(item, out _);

	public IEnumerator<T> GetEnumerator() => _items.Keys.GetEnumerator();

	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
