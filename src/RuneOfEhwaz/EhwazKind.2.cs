/*
 * Mutable value type grouping one kind's key, name, health, price and flags.
 */
namespace RuneOfEhwaz
{
    internal struct EhwazKind
    {
        public string Key;
        public string Name;
        public float BaseHealth;
        public float CustomPrice;
        public int MinLevel;
        public bool Immune;
    }
}
