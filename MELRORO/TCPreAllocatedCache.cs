/*
 * Keeps only the newest Size items, dropping the oldest when full. Every method takes the same
 * lock, and reads return a copied array or a single item.
 */
namespace MELRORO;

public class TCPreAllocatedCache<T>
{
    /// <summary>
    /// The only constructor always sets Size, so this initializer value is replaced.
    /// </summary>
    public int Size { get; } = 100;


    private readonly object _lockObject = new object();
    private readonly List<T> items = new List<T>();

    public TCPreAllocatedCache(int size)
    {
        if (size <= 0)
            throw new ArgumentException("Size must be greater than zero.", nameof(size));
        Size = size;
        items = new List<T>(Size);
         
    }

    public void Add(T item)
    {
        lock (_lockObject)
        {
            // With Size 3, adding a, b, c, d leaves b, c, d. RemoveAt(0) shifts the remaining
            // items down.
            if (items.Count >= Size)
                items.RemoveAt(0);
            items.Add(item);
        }
    }
     

    public T[] GetValues(bool ascending=false)
    {
        lock (_lockObject)
        {
            T[] result=new T[items.Count]; 
            items.CopyTo(result);
            // By default the copy is reversed, so the newest item comes first: for b, c, d the
            // result is d, c, b.
            if(!ascending)
                Array.Reverse(result);
            return result;
        }
    }
    public T GetFirst()
    {
        lock (_lockObject)
        {
            if (items.Count == 0)
                throw new InvalidOperationException("The cache is empty.");

            return items[0];
        }
    }
    public T GetLast()
    {
        lock (_lockObject)
        {
            if (items.Count == 0)
                throw new InvalidOperationException("The cache is empty.");

            return items[items.Count - 1];
        }
    }
}
