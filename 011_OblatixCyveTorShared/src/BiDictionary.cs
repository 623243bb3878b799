using System.Collections.Generic;

namespace Oblatix.CyveTor.Shared
{
    /// <summary>
    /// Pairs that can be looked up from either side; each value on each side is unique.
    /// </summary>
    public class BiDictionary<TFirst, TSecond>
    {
        private readonly Dictionary<TFirst, TSecond> _secondByFirst = new Dictionary<TFirst, TSecond>();
        private readonly Dictionary<TSecond, TFirst> _firstBySecond = new Dictionary<TSecond, TFirst>();

        public void Add(TFirst first, TSecond second)
        {
            _secondByFirst.Add(first, second);
            try
            {
                _firstBySecond.Add(second, first);
            }
            catch
            {
                _secondByFirst.Remove(first);
                throw;
            }
        }

        public TSecond this[TFirst first] => _secondByFirst[first];

        public TFirst this[TSecond second] => _firstBySecond[second];
    }
}
