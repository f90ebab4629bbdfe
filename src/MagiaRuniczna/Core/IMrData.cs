/*
 * Declares a key-value store with typed get and set pairs for int, float and string, where each
 * getter takes a fallback; MrKeys holds one shared key name.
 */
namespace MagiaRuniczna.Core
{
    internal static class MrKeys
    {
        public const string Schema = "MR_Schema";
    }

    internal interface IMrData
    {
        bool Has(string key);
        int GetInt(string key, int fallback);
        void SetInt(string key, int value);
        float GetFloat(string key, float fallback);
        void SetFloat(string key, float value);
        string GetString(string key, string fallback);
        void SetString(string key, string value);
    }
}
