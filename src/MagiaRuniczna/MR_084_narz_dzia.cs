/*
 * Lets callers drive an EnergyLoadState by passing only the wanted amount, because each Tick
 * supplies MagiaEnergy.Available itself. EnergyDrainState holds one WasFull flag.
 */
namespace MagiaRuniczna
{
    internal sealed class EnergyDrainState { internal bool WasFull; }

    internal sealed class EnergyLoad
    {
        private readonly EnergyLoadState _s;

        internal EnergyLoad(float threshold) { _s = new EnergyLoadState(threshold); }

        internal float Loaded { get { return _s.Loaded; } }
        internal bool Reached { get { return _s.Reached; } }
        /// <summary>
        /// Available energy is read fresh on every call, so the state always works against the
        /// current amount.
        /// </summary>
        internal float Tick(float want) { return _s.Tick(want, MagiaEnergy.Available); }
        internal float End() { return _s.End(); }
        internal float Cancel() { return _s.Cancel(); }
    }
}
