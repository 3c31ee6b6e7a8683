using System.Collections;

namespace SolviTra.Core.NN.Data
{
    /// <summary>
    /// One-to-one map, e.g. from a label colour to its class value. Setting a key drops any
    /// earlier pair that held the key or the value, so each side stays unique and can be looked up
    /// from the other.
    /// </summary>
    public class BiDictionary<TFirst, TSecond> : IEnumerable<KeyValuePair<TFirst, TSecond>>
        where TFirst : notnull where TSecond : notnull
    {
        private readonly Dictionary<TFirst, TSecond> _firstToSecond = new Dictionary<TFirst, TSecond>();
        private readonly Dictionary<TSecond, TFirst> _secondToFirst = new Dictionary<TSecond, TFirst>();

        public TSecond this[TFirst first]
        {
            get => _firstToSecond[first];
            set
            {
                if (_firstToSecond.TryGetValue(first, out var oldSecond))
                    _secondToFirst.Remove(oldSecond);
                if (_secondToFirst.TryGetValue(value, out var oldFirst))
                    _firstToSecond.Remove(oldFirst);
                _firstToSecond[first] = value;
                _secondToFirst[value] = first;
            }
        }

        public bool TryGetBySecond(TSecond second, out TFirst first) => _secondToFirst.TryGetValue(second, out first!);

        public IEnumerator<KeyValuePair<TFirst, TSecond>> GetEnumerator() => _firstToSecond.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
