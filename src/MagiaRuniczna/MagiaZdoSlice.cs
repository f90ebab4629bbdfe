using System.Collections.Generic;

namespace MagiaRuniczna
{
    /// <summary>
    /// Skan ZDO po prefabie rozłożony na kolejne ramki (Step). MaxCalls to
    /// bezpiecznik kończący skan po zadanej liczbie wywołań. Wynik jest dostępny
    /// w Result dopiero po zakończeniu skanu.
    /// </summary>
    internal sealed class MagiaZdoSlice
    {
        /// <summary>
        /// The scan writes ZDOs into _work and fills Result only on completion, so readers never
        /// see a half-filled list.
        /// </summary>
        internal bool Running { get; private set; }
        private string _prefab;
        private readonly List<ZDO> _work = new List<ZDO>(64);
        internal readonly List<ZDO> Result = new List<ZDO>(64);
        private int _idx;
        private int _calls;
        internal int MaxCalls = 100000;
        private ZDOMan _man;

        internal void Start(string prefab)
        {
            _prefab = prefab; _idx = 0; _calls = 0; _work.Clear();
            _man = ZDOMan.instance;
            Running = _man != null && !string.IsNullOrEmpty(prefab);
        }
        internal void Cancel() { Running = false; _work.Clear(); }
        /// <summary>false = trwa; true = wynik gotowy w Result. Zrzucony ZDOMan anuluje po cichu.</summary>
        internal bool Step()
        {
            if (!Running) return false;
            var man = ZDOMan.instance;
            // If the ZDOMan was replaced mid-scan the partial work is dropped and Step reports not
            // done.
            if (man == null || man != _man) { Cancel(); return false; }
            // After MaxCalls steps the scan ends and keeps whatever was collected, even if the
            // iteration has not finished.
            bool more = man.GetAllZDOsWithPrefabIterative(_prefab, _work, ref _idx)
                        || ++_calls >= MaxCalls;
            if (!more) return false;
            // The prefab hash check drops entries that no longer match, as well as null or invalid
            // ones.
            int want = StringExtensionMethods.GetStableHashCode(_prefab);
            Result.Clear();
            for (int i = 0; i < _work.Count; i++)
            {
                var z = _work[i];
                if (z != null && z.IsValid() && z.GetPrefab() == want) Result.Add(z);
            }
            _work.Clear(); Running = false;
            return true;
        }
    }
}
