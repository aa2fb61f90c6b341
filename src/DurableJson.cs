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
            string temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
            File.WriteAllText(temporary, JsonConvert.SerializeObject(value, Formatting.Indented), new UTF8Encoding(false));
            using (FileStream stream = File.Open(temporary, FileMode.Open, FileAccess.Read, FileShare.Read))
                stream.Flush(true);
            if (File.Exists(path)) File.Replace(temporary, path, DineInQueueStore.BackupPath(path), true);
            else File.Move(temporary, path);
        }
    }
}
