/*
 * Union-find over arbitrary keys: GetParent registers unseen keys as their own roots and
 * compresses paths, while Union links one root under the other without ranking.
 */
using System.Collections.Generic;

namespace AlveVik
{
  public class DisjointSet<T>
  {
    private readonly IDictionary<T, T> parents;

    public DisjointSet()
    {
      parents = new Dictionary<T, T>();
    }

    public T GetParent(T key)
    {
      if (!parents.TryGetValue(key, out _))
      {
        parents[key] = key;
      }
      if (parents[key].Equals(key))
      {
        return key;
      }
      // The recursion repoints key straight at its root, so later lookups on this chain take one
      // step.
      var result = GetParent(parents[key]);
      parents[key] = result;
      return parents[key];
    }

    public void Union(T a, T b)
    {
      var i = GetParent(a);
      var j = GetParent(b);

      if (i.Equals(j))
      {
        return;
      }

      parents[i] = j;
    }
  }
}
