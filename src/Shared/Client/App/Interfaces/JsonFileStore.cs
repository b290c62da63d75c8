/*
 * Keeps one JSON file in memory as a single object of type T. The constructor and Reload read the
 * file, Read runs a function over the object, and Write changes the object and saves all of it,
 * each under one lock. DataFile.Write saves by writing a temporary file next to the target and
 * then moving it over the target.
 */
using System;
using System.IO;
using System.Text;
using Shared.Utility.Json;

namespace Shared.Client.App.Interfaces
{
    /// <summary>
    /// One JSON file held in memory: read at start and on Reload, written whole on every change.
    /// </summary>
    internal class JsonFileStore<T> where T : class, new()
    {
        private readonly object _lock = new object();
        private readonly string _path;
        private readonly bool _ownerOnly;
        /// <summary>
        /// Never null: Reload falls back to a new T when the file is missing or deserializes to
        /// null.
        /// </summary>
        private T _data;

        public JsonFileStore(string path, bool ownerOnly)
        {
            _path = path;
            _ownerOnly = ownerOnly;
            Reload();
        }

        public void Reload()
        {
            lock (_lock)
            {
                // Replaces the whole in-memory object, so changes written by other processes since
                // the last read become visible.
                _data = (File.Exists(_path) ? Serializer.ToObject<T>(File.ReadAllText(_path)) : null) ?? new T();
            }
        }

        public TResult Read<TResult>(Func<T, TResult> read)
        {
            lock (_lock)
            {
                return read(_data);
            }
        }

        public void Write(Action<T> write)
        {
            lock (_lock)
            {
                write(_data);
                // The save happens inside the lock, right after the change, so two writers cannot
                // interleave their saves.
                DataFile.Write(_path, Encoding.UTF8.GetBytes(Serializer.ToJson(_data)), _ownerOnly);
            }
        }

        /// <summary>
        /// Empties the file.
        /// </summary>
        public void Reset()
        {
            // The lambda replaces _data instead of changing the object passed in; Write then
            // serializes _data, which by then is the new empty T.
            Write(data => _data = new T());
        }
    }

    internal static class DataFile
    {
        /// <summary>
        /// Replaces a file at once; an owner-only file is created with mode 600.
        /// </summary>
        public static void Write(string path, byte[] content, bool ownerOnly)
        {
            // Content goes to the path plus '.tmp' first, so the target is never seen
            // half-written.
            var temporaryPath = path + ".tmp";
            // Clears any leftover temporary file, since CreateNew below fails when the file
            // already exists.
            File.Delete(temporaryPath);
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
            if (ownerOnly && !OperatingSystem.IsWindows())
            {
                // The mode only applies when a file is created, which CreateNew ensures here, and
                // the move keeps it.
                options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            }

            using (var file = new FileStream(temporaryPath, options))
            {
                file.Write(content, 0, content.Length);
            }

            File.Move(temporaryPath, path, true);
        }
    }
}
