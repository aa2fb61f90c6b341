using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace SambaPOSExt
{
    // Writes a JSON file atomically and keeps the file it replaces at
    // DineInQueueStore.BackupPath, so a corrupt file can be recovered.
    internal static class DurableJson
    {
        internal static bool TryRead<T>(string path, out T value) where T : class
        {
            value = null;
            try
            {
                if (!File.Exists(path)) return false;
                value = JsonConvert.DeserializeObject<T>(File.ReadAllText(path, Encoding.UTF8));
                return value != null;
            }
            catch (Exception)
            {
                value = null;
                return false;
            }
        }

        internal static void Write<T>(string path, T value)
        {
            SyncSafety.AtomicWriteText(path, JsonConvert.SerializeObject(value, Formatting.Indented), DineInQueueStore.BackupPath(path));
        }
    }
}
