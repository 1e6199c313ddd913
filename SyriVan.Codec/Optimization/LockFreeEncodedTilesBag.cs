namespace SyriVan.Codec.Optimization;

using System.Runtime.CompilerServices;
using System.Threading;

/// <summary>
/// Lock-free коллекция для тайлов с безопасным добавлением результатов
/// </summary>
public sealed class LockFreeEncodedTilesBag<T> where T : class
{
    /// <summary>
    /// Fixed-size slot array; its capacity is set once in the constructor and never grows.
    /// </summary>
    private readonly T[] _items;
    /// <summary>
    /// Counts reserved slots, not stored items, so it can exceed the capacity.
    /// </summary>
    private int _count;

    /// <summary>
    /// Создает lock-free коллекцию с фиксированной емкостью
    /// </summary>
    public LockFreeEncodedTilesBag(int maxCapacity)
    {
        _items = new T[maxCapacity];
        _count = 0;
    }

    /// <summary>
    /// Безопасно добавляет элемент без блокировок
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Add(T item)
    {
        // Each caller reserves a unique slot atomically, so two concurrent adds never write the
        // same index.
        var index = Interlocked.Increment(ref _count) - 1;
        // Items past capacity are dropped without error, but Count still includes them.
        if (index < _items.Length)
        {
            // Используем Volatile.Write для гарантии видимости
            // Другие потоки увидят изменения немедленно
            Volatile.Write(ref _items[index], item);
        }
    }

    /// <summary>
    /// Текущее количество элементов
    /// </summary>
    public int Count => Volatile.Read(ref _count);

    /// <summary>
    /// Снимок сохранённых элементов в виде списка (вызывать после завершения добавлений)
    /// </summary>
    public List<T> ToList()
    {
        // Slots past capacity were never stored, so the snapshot stops at the array length.
        int count = Math.Min(Volatile.Read(ref _count), _items.Length);
        var list = new List<T>(count);
        for (int i = 0; i < count; i++)
        {
            list.Add(Volatile.Read(ref _items[i]));
        }
        return list;
    }

    /// <summary>
    /// Очищает коллекцию (не thread-safe, вызывать только когда нет добавлений)
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Clear()
    {
        // Only the counter is reset; old references stay in the array until their slots are
        // overwritten.
        Volatile.Write(ref _count, 0);
    }
}
