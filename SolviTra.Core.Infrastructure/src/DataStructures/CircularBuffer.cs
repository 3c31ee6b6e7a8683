/*
 * Keeps the last Count items added in a fixed array: Add writes at the cursor and wraps it to 0 at
 * the end, overwriting the oldest entry.
 */
namespace SolviTra.Core.Infrastructure.DataStructures
{
    public class CircularBuffer<T>
    {
        public CircularBuffer(int count)
        {
            Count = count;
            Buffer = new T[count];
        }

        public int Count { get; }
        T[] Buffer { get; }
        int CurrentIndex { get; set; } = 0;

        public void Add(T item)
        {
            Buffer[CurrentIndex] = item;

            CurrentIndex++;
            if (CurrentIndex >= Count)
            {
                CurrentIndex = 0;
            }
        }
    }
}
