/*
 * Exposes a single string constant so callers share one spelling of it.
 */
namespace MagiaRuniczna.Core
{
    internal static class MrKeys
    {
        public const string Schema = "MR_Schema";
    }
}
