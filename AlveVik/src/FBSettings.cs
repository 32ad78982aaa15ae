/*
 * Keeps application settings as a string-keyed map of objects, loaded once from a binary file
 * beside the entry assembly and rewritten whole on every change. The constructor fills the
 * in-memory map and falls back to an empty one when the file is absent or unreadable; the GetValue
 * overloads read only from that map. SetValue and SetValues update the map and then call Serialize
 * to write it out. Loading goes through a nested binder that refuses any type outside a fixed
 * list, while SetRegistryValue writes to the current user's registry instead of the file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Microsoft.Win32;

namespace AlveVik
{
    public class FBSettings : SingletonBase<FBSettings>
    {
        /// <summary>
        /// In-memory copy of every setting; reads never touch the disk.
        /// </summary>
        private readonly Dictionary<string, object> kvmap;
        private readonly string settingsFilePath;

        public const string CurrentUserRegKey = @"HKEY_CURRENT_USER\Software\Facebook\Games";
        const string RegKey = @"Software\Facebook\Games";

        public FBSettings()
        {
            try
            {
                // Any failure from here on, including a corrupt file or a type the binder refuses,
                // is swallowed by the catch below.
                string path = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                if (path == null)
                {
                    return;
                }
                settingsFilePath = Path.Combine(path, "melvalix.settings");
                if (File.Exists(settingsFilePath))
                {
                    using (FileStream serializationStream = File.OpenRead(settingsFilePath))
                    {
                        var formatter = new BinaryFormatter();
                        formatter.Binder = new SettingsBinder();
                        // The as-cast turns a file whose root object is some other type into null,
                        // which the next check replaces with an empty map.
                        kvmap = formatter.Deserialize(serializationStream) as Dictionary<string, object>;
                        if (kvmap == null)
                        {
                            kvmap = new Dictionary<string, object>();
                        }
                    }
                }
            }
            catch
            {

            }

            // Covers the missing-file case and the exception paths that leave the map unset.
            if (kvmap == null)
            {
                kvmap = new Dictionary<string, object>();
            }
        }

        /// <summary>
        /// Gets the value of a setting with a default value
        /// </summary>
        /// <typeparam name="T">Type of value</typeparam>
        /// <param name="key">Value key</param>
        /// <param name="defaultValue">Default value</param>
        /// <returns>The value stored for the given key or the default value if the key does not exist</returns>
        public T GetValue<T>(string key, T defaultValue)
        {
            object kvalue;
            // Lookup order: a missing key gives the default, an exact type match is returned as
            // is, string targets use ToString, other targets go through the type's TypeConverter,
            // and anything else gives the default.
            if (!this.kvmap.TryGetValue(key, out kvalue))
            {
                return defaultValue;
            }

            if (kvalue is T)
            {
                return (T)kvalue;
            }

            if (typeof(T) == typeof(string))
            {
                if (kvalue != null)
                {
                    // For example a stored int 5 read as GetValue<string> returns "5"; a stored
                    // null falls through to the default.
                    return (T)(object)kvalue.ToString();
                }
            }
            else
            {
                // For example a stored "42" read as GetValue<int> passes CanConvertFrom(string)
                // and returns 42, while "abc" makes ConvertFrom throw to the caller.
                TypeConverter c = TypeDescriptor.GetConverter(typeof(T));
                if (kvalue != null && c.CanConvertFrom(kvalue.GetType()))
                {
                    return (T)c.ConvertFrom(kvalue);
                }
            }

            return defaultValue;
        }

        /// <summary>
        /// Gets the value of a setting as default(T) if no value for the supplied key is set
        /// </summary>
        /// <typeparam name="T">Type of value</typeparam>
        /// <param name="key">Value key</param>
        /// <returns>The value stored for the given key or default(T) if the key does not exist</returns>
        public T GetValue<T>(string key)
        {
            return this.GetValue<T>(key, default(T));
        }

        public void SetRegistryValue(string key, object value)
        {
            try
            {
                // CreateSubKey opens the key or creates it; any registry error is swallowed and
                // nothing is written.
                using (RegistryKey registryKey = Registry.CurrentUser.CreateSubKey(RegKey))
                {
                    if (registryKey == null)
                    {
                        return;
                    }
					
                    if (value != null)
                    {
                        registryKey.SetValue(key, value);
                    }
                    else
                    {
                        // A null value removes the entry; the false argument keeps a missing value
                        // from being an error.
                        registryKey.DeleteValue(key, false);
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Store value in the settings file
        /// </summary>
        /// <param name="key">Value key</param>
        /// <param name="value">The value to store</param>
        public void SetValue<T>(string key, T value)
        {
            // Each call rewrites the entire file, so several values are better stored through
            // SetValues, which writes once.
            kvmap[key] = value;

            Serialize();
        }

        /// <summary>
        /// Batch store multiple values in the settings file
        /// </summary>
        public void SetValues<T>(Dictionary<string, T> kvps)
        {
            foreach (KeyValuePair<string, T> kvp in kvps)
            {
                kvmap[kvp.Key] = kvp.Value;
            }

            Serialize();
        }

        private void Serialize()
        {
            try
            {
                // Every failure here, the explicit throw included, is caught and ignored, so the
                // map keeps the new values even when the file was not written.
                string directoryName = Path.GetDirectoryName(settingsFilePath);
                if (directoryName == null)
                {
                    throw new Exception("Settings file path does not exist.");
                }
                if (!Directory.Exists(directoryName))
                {
                    Directory.CreateDirectory(directoryName);
                }
                using (FileStream serializationStream = File.Create(settingsFilePath))
                {
                    var binaryFormatter = new BinaryFormatter();
                    binaryFormatter.Serialize(serializationStream, kvmap);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Used only when loading: each type named in the stream is checked, and a refused one
        /// throws, which aborts the whole load.
        /// </summary>
        private sealed class SettingsBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = Type.GetType(typeName + ", " + assemblyName, false);
                if (type == null || !IsAllowed(type))
                {
                    throw new SerializationException("Type not allowed in settings: " + typeName);
                }
                return type;
            }

            /// <summary>
            /// Recurses into array element types and generic arguments, so Dictionary&lt;string,
            /// List&lt;int&gt;&gt; passes while a list of any other class fails.
            /// </summary>
            private static bool IsAllowed(Type type)
            {
                if (type.IsArray)
                {
                    return IsAllowed(type.GetElementType());
                }

                if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(object)
                    || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(TimeSpan) || type == typeof(Guid)
                    || type == typeof(System.Drawing.Size) || type == typeof(System.Drawing.Point))
                {
                    return true;
                }

                if (type.IsGenericType)
                {
                    Type definition = type.GetGenericTypeDefinition();
                    // A serialized Dictionary carries its entries as key-value pairs and its
                    // equality comparer, so those types must be allowed for a saved map to load
                    // again.
                    if (definition == typeof(Dictionary<,>) || definition == typeof(List<>) || definition == typeof(KeyValuePair<,>)
                        || definition.FullName == "System.Collections.Generic.GenericEqualityComparer`1")
                    {
                        foreach (Type argument in type.GetGenericArguments())
                        {
                            if (!IsAllowed(argument))
                            {
                                return false;
                            }
                        }
                        return true;
                    }
                }

                return false;
            }
        }
    }
}
