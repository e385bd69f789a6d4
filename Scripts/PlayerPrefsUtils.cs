/*
 * Thin wrappers over PlayerPrefs: the TryGet methods report whether a key exists instead of
 * returning a silent default, and Increment reads an int counter, adds one and writes it back.
 */
using UnityEngine;

public static class PlayerPrefsUtils
{
    public static bool TryGetString(string key, out string value)
    {
        if (PlayerPrefs.HasKey(key))
        {
            value = PlayerPrefs.GetString(key);
            return true;
        }
        value = null;
        return false;
    }

    public static bool TryGetInt(string key, out int value)
    {
        if (PlayerPrefs.HasKey(key))
        {
            value = PlayerPrefs.GetInt(key);
            return true;
        }
        value = 0;
        return false;
    }

    public static bool TryGetFloat(string key, out float value)
    {
        if (PlayerPrefs.HasKey(key))
        {
            value = PlayerPrefs.GetFloat(key);
            return true;
        }
        value = 0;
        return false;
    }

    /// <summary>
    /// A missing key counts up from defaultValue, so the first call with the default of 0 stores
    /// and returns 1; PlayerPrefs.Save is not called.
    /// </summary>
    public static int Increment(string key, int defaultValue = 0)
    {
        int value = PlayerPrefs.GetInt(key, defaultValue) + 1;
        PlayerPrefs.SetInt(key, value);
        return value;
    }
}
