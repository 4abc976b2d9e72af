/*
 * Keeps items through weak references, so the collection never holds them alive by itself. Every
 * public read or change walks the list through EnumerateAliveItems, which deletes entries whose
 * targets are already collected as it passes them. The list is therefore pruned only as far as
 * something enumerates it. Add and Remove first finish that walk and then act on the list. Null is
 * rejected, and an object already present is not added again.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace ElbeLix.EvalKit.Common.Utils.Collections
{
  /// <summary>
  /// Describes a collection of items that are wrapped by <see cref="WeakReference" />-instances.
  /// </summary>
  /// <typeparam name="T">The type of the collected items.</typeparam>
  public sealed class WeakReferenceCollection<T> : ICollection<T> where T : class
  {
    /// <summary>
    /// Count and IsReadOnly read this list directly, so Count still includes collected entries
    /// until an enumeration prunes them.
    /// </summary>
    private readonly IList<WeakReference<T>> _references;

    /// <summary>
    /// Creates a new collection instance.
    /// </summary>
    public WeakReferenceCollection()
    {
      _references = new List<WeakReference<T>>();
    }

    /// <inheritdoc />
    public int Count => _references.Count;
    /// <inheritdoc />
    public bool IsReadOnly => _references.IsReadOnly;

    /// <inheritdoc />
    public List<T> ToList()
    {
      // The capacity comes from Count, which may include collected entries, so the returned list
      // can be shorter than that capacity.
      var result = new List<T>(Count);
      foreach ((int _, T item) in EnumerateAliveItems())
      {
        result.Add(item);
      }

      return result;
    }

    /// <inheritdoc />
    public void Clear()
    {
      _references.Clear();
    }

    /// <inheritdoc />
    public bool Add(T item)
    {
      if (item == null)
      {
        return false;
      }

      bool notAdded = true;
      // The loop keeps going after a match so that it prunes the whole list before the new
      // reference is appended.
      foreach ((int i, T it) in EnumerateAliveItems())
      {
        // With T constrained to class, == compares references, so two distinct objects that are
        // equal by value are both kept.
        if (it == item)
        {
          notAdded = false;
        }
      }

      if (notAdded)
      {
        _references.Add(new WeakReference<T>(item));
      }

      return notAdded;
    }

    /// <inheritdoc />
    public bool Remove(T item)
    {
      if (item == null)
      {
        return false;
      }

      var index = -1;
      foreach ((int i, T it) in EnumerateAliveItems())
      {
        if (it == item)
        {
          // Entries removed later in this loop all sit above the recorded index, so it still
          // points at the match when RemoveAt runs.
          index = i;
        }
      }

      if (index >= 0)
      {
        _references.RemoveAt(index);
        return true;
      }

      return false;
    }

    /// <inheritdoc />
    public bool Contains(T item)
    {
      if (item == null)
      {
        return false;
      }

      bool contains = false;
      foreach ((int _, T it) in EnumerateAliveItems())
      {
        if (it == item)
        {
          contains = true;
        }
      }

      return contains;
    }

    /// <inheritdoc />
    public IEnumerator<T> GetEnumerator()
    {
      foreach ((_, T item) in EnumerateAliveItems())
      {
        yield return item;
      }
    }
    /// <summary>
    /// Yields each live target with its current index. The decrement keeps the loop on the entry
    /// that shifts into the freed slot. Example: with [a, collected, c] it yields (0, a), removes
    /// slot 1, then yields (1, c).
    /// </summary>
    private IEnumerable<(int i, T t)> EnumerateAliveItems()
    {
      for (var i = 0; i < _references.Count; i++)
      {
        if (_references[i].TryGetTarget(out T? target))
        {
          yield return (i, target);
        }
        else
        {
          _references.RemoveAt(i--);
        }
      }
    }

    /// <inheritdoc />
    [Obsolete("Is not supported, will throw a NotSupportedException. Use ToList instead", true)]
    public void CopyTo(T[] array, int arrayIndex)
    {
      throw new NotSupportedException();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    /// <summary>
    /// The interface Add returns void, so the result telling whether the item was added is dropped.
    /// </summary>
    void ICollection<T>.Add(T item)
    {
      Add(item);
    }
  }
}
