/*
 * Keeps one JSON-serialized value of T in PlayerPrefs under a string key and caches it in memory.
 * The first Get loads and deserializes the stored string, or writes the default when one was given
 * and the key is absent; later Gets return the cached value without touching PlayerPrefs. Set and
 * Save serialize and store the value immediately.
 */
using Newtonsoft.Json;
using UnityEngine;
using Utils;

public class PrefsCache<T> where T : new()
{
    private T cachedValue;
    private string key;
    private bool initialized = false;
    private bool hasDefaultValue = false;
    private T defaultValue;
    
    public static implicit operator T(PrefsCache<T> cache)
    {
        return cache.Get();
    }
    
    /// <summary>
    /// Without a key the type name is used, so every cache of the same T created without a key
    /// shares one PlayerPrefs entry.
    /// </summary>
    public PrefsCache(string key = null)
    {
        this.key = key ?? typeof(T).Name;
    }
    
    public PrefsCache(string key, T defaultValue)
    {
        this.key = key ?? typeof(T).Name;
        this.hasDefaultValue = true;
        this.defaultValue = defaultValue;
    }

    public static bool Has(string key = null)
    {
        return PlayerPrefs.HasKey(key ?? typeof(T).Name);
    }
    
    public T Get()
    {
        if (!initialized)
        {
            if (hasDefaultValue && !PlayerPrefs.HasKey(key))
            {
                Set(defaultValue);
            }
            else
            {
                LoadCachedValue();
            }
            
            initialized = true;
        }
        
        return cachedValue;
    }
    
    /// <summary>
    /// initialized stays true, so the next Get returns default(T) instead of reloading or applying
    /// the constructor's default again.
    /// </summary>
    public void Clear()
    {
        PlayerPrefs.DeleteKey(key);
        cachedValue = default;
    }

    /// <summary>
    /// Writes the cached value back, for example after changing an object returned by Get.
    /// </summary>
    public void Save()
    {
        Set(cachedValue);
    }
    
    public void Set(T value)
    {
        JsonUtils.EnsureInitialized();
        
        string json = JsonConvert.SerializeObject(value);
        PlayerPrefs.SetString(key, json);
        cachedValue = value;
    }

    private void LoadCachedValue()
    {
        string serializedValue = PlayerPrefs.GetString(key, null);
        
        if (!TextUtils.IsSet(serializedValue))
        {
            cachedValue = default(T);
            return;
        }
        
        try
        {
            JsonUtils.EnsureInitialized();
            
            // Marking every error as handled lets deserialization skip bad members instead of
            // throwing; anything still thrown is swallowed below, leaving cachedValue unchanged.
            JsonSerializerSettings settings = new JsonSerializerSettings
            {
                Error = (sender, args) => 
                {
                    args.ErrorContext.Handled = true;
                }
            };
            
            cachedValue = JsonConvert.DeserializeObject<T>(serializedValue, settings);
        }
        catch
        {
        }
    }
}
