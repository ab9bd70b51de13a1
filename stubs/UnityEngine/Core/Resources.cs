// Plain stand-in for the Unity engine: Resources.Load, from the host's assets first, then from
// the Resources/ folder beside the build (JSON settings, PNG images, 16-bit PCM WAV clips).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class Resources
    {
        internal static readonly Dictionary<string, Object> hostAssets = new Dictionary<string, Object>();
        static readonly Dictionary<(string, Type), Object> cache = new Dictionary<(string, Type), Object>();

        internal static string Folder => Path.Combine(AppContext.BaseDirectory, "Resources");

        internal static void Reset()
        {
            hostAssets.Clear();
            cache.Clear();
        }

        public static Object Load(string path) => Load(path, typeof(Object));
        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        public static Object Load(string path, Type systemTypeInstance)
        {
            if (path == null) return null;
            // A host asset hides the file at its path; a null one hides it with nothing.
            if (hostAssets.TryGetValue(path, out Object asset))
            {
                if (asset is GameObject go && typeof(Component).IsAssignableFrom(systemTypeInstance)) return go.GetComponent(systemTypeInstance);
                return systemTypeInstance.IsInstanceOfType(asset) ? asset : null;
            }
            if (cache.TryGetValue((path, systemTypeInstance), out Object cached) && cached != null) return cached;
            Object loaded = LoadFile(path, systemTypeInstance);
            if (loaded != null) cache[(path, systemTypeInstance)] = loaded;
            return loaded;
        }

        static Object LoadFile(string path, Type type)
        {
            string basePath = Path.Combine(Folder, path);
            string json = basePath + ".json", png = basePath + ".png", wav = basePath + ".wav";
            // A JSON file loads only when the requested type is a concrete ScriptableObject type,
            // so Load(path) with the type Object never returns one, unlike Unity.
            if (File.Exists(json) && typeof(ScriptableObject).IsAssignableFrom(type) && !type.IsAbstract)
            {
                ScriptableObject so = (ScriptableObject)Activator.CreateInstance(type, true);
                so.name = Path.GetFileName(path);
                using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(json)))
                    ReadInto(so, doc.RootElement);
                Engine.WakeAsset(so);
                return so;
            }
            if (File.Exists(png) && (type == typeof(Sprite) || type.IsAssignableFrom(typeof(Texture2D))))
            {
                byte[] bytes = File.ReadAllBytes(png);
                // Only the width and height are taken from the PNG header, and the pixel data is
                // never decoded, unlike Unity's imported texture.
                int width = ReadBigEndian(bytes, 16), height = ReadBigEndian(bytes, 20);
                Texture2D texture = new Texture2D(width, height) { name = Path.GetFileName(path) };
                if (type != typeof(Sprite)) return texture;
                Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f), 100f);
                sprite.name = texture.name;
                return sprite;
            }
            if (File.Exists(wav) && type.IsAssignableFrom(typeof(AudioClip)))
                return ReadWav(Path.GetFileName(path), File.ReadAllBytes(wav));
            return null;
        }

        static int ReadBigEndian(byte[] b, int at) => b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3];

        static AudioClip ReadWav(string name, byte[] bytes)
        {
            int channels = 1, rate = 44100, at = 12;
            float[] samples = Array.Empty<float>();
            while (at + 8 <= bytes.Length)
            {
                string id = Encoding.ASCII.GetString(bytes, at, 4);
                int size = BitConverter.ToInt32(bytes, at + 4);
                if (id == "fmt ")
                {
                    channels = BitConverter.ToInt16(bytes, at + 10);
                    rate = BitConverter.ToInt32(bytes, at + 12);
                }
                else if (id == "data")
                {
                    samples = new float[size / 2];
                    for (int i = 0; i < samples.Length; i++) samples[i] = BitConverter.ToInt16(bytes, at + 8 + i * 2) / 32768f;
                }
                at += 8 + size + (size & 1);
            }
            AudioClip clip = AudioClip.Create(name, Math.Max(1, samples.Length / Math.Max(1, channels)), channels, rate, false);
            if (samples.Length > 0) clip.SetData(samples, 0);
            return clip;
        }

        /// <summary>Sets the serialized fields of an object from a JSON object of their names.</summary>
        internal static void ReadInto(object target, JsonElement json)
        {
            for (Type t = target.GetType(); t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (Engine.IsSerialized(f) && json.TryGetProperty(f.Name, out JsonElement value))
                        f.SetValue(target, Read(value, f.FieldType));
        }

        static object Read(JsonElement e, Type type)
        {
            if (e.ValueKind == JsonValueKind.Null) return null;
            if (typeof(Object).IsAssignableFrom(type)) return Load(e.GetString(), type);
            if (type.IsEnum) return e.ValueKind == JsonValueKind.String ? Enum.Parse(type, e.GetString()) : Enum.ToObject(type, e.GetInt32());
            if (type == typeof(string)) return e.GetString();
            if (type == typeof(bool)) return e.GetBoolean();
            if (type.IsPrimitive) return Convert.ChangeType(e.GetDouble(), type, System.Globalization.CultureInfo.InvariantCulture);
            if (type.IsArray)
            {
                Type element = type.GetElementType();
                Array array = Array.CreateInstance(element, e.GetArrayLength());
                int i = 0;
                foreach (JsonElement item in e.EnumerateArray()) array.SetValue(Read(item, element), i++);
                return array;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList list = (IList)Activator.CreateInstance(type);
                foreach (JsonElement item in e.EnumerateArray()) list.Add(Read(item, type.GetGenericArguments()[0]));
                return list;
            }
            object made = Activator.CreateInstance(type, true);
            ReadInto(made, e);
            return made;
        }
    }
}
