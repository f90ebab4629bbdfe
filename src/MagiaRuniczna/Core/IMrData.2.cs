/*
 * Declares a typed key-value store: int, float and string entries are read with a caller-supplied
 * fallback, written by key, and checked for presence.
 */
namespace MagiaRuniczna.Core
{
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
