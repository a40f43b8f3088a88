/*
 * Saves the pending task queue to task.bin with BinaryFormatter and reads it back once, since
 * Deserialize loads the file and then deletes it. Deserialize also sets the folder that Serialize
 * writes to, so it must run first; before that, SavePath is empty and Combine yields just
 * "task.bin".
 */
using System.Collections.Generic;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization;
using System.IO;

namespace ObdeDex.Blog.Task
{
    public static class Serialization
    {
        private static string SavePath = string.Empty;

        public static void Serialize(Queue<TaskBase> queue)
        {
            // File.Create replaces any earlier file, and WriteThrough asks the OS to write the
            // bytes through to disk rather than leave them cached.
            FileStream sw = File.Create(Path.Combine(SavePath, "task.bin"), 1024, FileOptions.WriteThrough);
            try
            {
                IFormatter formatter = new BinaryFormatter();
                formatter.Serialize(sw, queue);
            }
            finally
            {
                sw.Close();
            }
        }

        public static Queue<TaskBase> Deserialize()
        {
            SavePath = AppPath.PhysicalPath;
            string fullName = Path.Combine(SavePath, "task.bin");
            if (File.Exists(fullName))
            {
                Queue<TaskBase> queue;
                FileStream sr = File.Open(fullName, FileMode.Open, FileAccess.Read, FileShare.Delete);
                try
                {
                    IFormatter formatter = new BinaryFormatter();
                    queue = (Queue<TaskBase>)formatter.Deserialize(sr);
                }
                catch
                {
                    queue = new Queue<TaskBase>();
                }
                finally
                {
                    sr.Close();
                    File.Delete(fullName);
                }
                return queue;
            }
            return new Queue<TaskBase>();
        }
    }
}
