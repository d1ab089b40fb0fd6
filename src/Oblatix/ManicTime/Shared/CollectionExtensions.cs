/*
 * Removes each given item from a list; each item removes only its first equal occurrence.
 */
namespace Oblatix.ManicTime.Shared;

public static class CollectionExtensions
{
    public static void RemoveRange<T>(this List<T> list, IEnumerable<T> items)
    {
        foreach (var item in items)
        {
            list.Remove(item);
        }
    }
}
