/*
 * Keeps call history in memory, newest first and capped at 200 entries, and mirrors it to a JSON
 * file with enums written as strings. The constructor loads the file. Every Add or Update rewrites
 * the whole file and then raises Changed. Load and Save failures are only logged, so the history
 * can silently stay in memory only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Softphone
{
    public class CallHistoryStore
    {
        private const int MaxEntries = 200;
        private static readonly string HistoryPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            @"Softphone\call-history.json");

        /// <summary>
        /// Index 0 is the newest entry; Add and Load keep that order.
        /// </summary>
        private readonly List<CallHistoryEntry> _entries = new();

        /// <summary>
        /// Exposes the live list, so its contents change under a reader whenever Add or Update
        /// runs.
        /// </summary>
        public IReadOnlyList<CallHistoryEntry> Entries => _entries;

        public event Action? Changed;

        public CallHistoryStore()
        {
            Load();
        }

        public CallHistoryEntry Add(CallHistoryEntry entry)
        {
            // Inserting at the front lets Trim drop the oldest entries by cutting the tail.
            _entries.Insert(0, entry);
            Trim();
            Save();
            Changed?.Invoke();
            return entry;
        }

        /// <summary>
        /// An unknown id returns early, with no save and no Changed event.
        /// </summary>
        public void Update(Guid id, CallHistoryStatus status)
        {
            var entry = _entries.FirstOrDefault(e => e.Id == id);
            if (entry == null)
            {
                return;
            }

            entry.Status = status;
            Save();
            Changed?.Invoke();
        }

        /// <summary>
        /// Behaves exactly like Update.
        /// </summary>
        public void Finalize(Guid id, CallHistoryStatus status)
        {
            Update(id, status);
        }

        private void Trim()
        {
            if (_entries.Count > MaxEntries)
            {
                // Example: with 201 entries, one item is removed at index 200, which is the
                // oldest.
                _entries.RemoveRange(MaxEntries, _entries.Count - MaxEntries);
            }
        }

        private void Save()
        {
            try
            {
                var directory = Path.GetDirectoryName(HistoryPath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var options = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    Converters = { new JsonStringEnumConverter() }
                };
                // Writes the full list on each call, so the cost grows with the entry count, up to
                // 200.
                File.WriteAllText(HistoryPath, JsonSerializer.Serialize(_entries, options));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[CallHistoryStore] Error al guardar: {ex.Message}");
            }
        }

        private void Load()
        {
            try
            {
                if (!File.Exists(HistoryPath))
                {
                    return;
                }

                var json = File.ReadAllText(HistoryPath);
                var options = new JsonSerializerOptions
                {
                    Converters = { new JsonStringEnumConverter() }
                };
                var entries = JsonSerializer.Deserialize<List<CallHistoryEntry>>(json, options);
                if (entries != null)
                {
                    _entries.Clear();
                    // Re-sorted by Timestamp so the list is newest-first whatever the file order.
                    // No trim happens here, so a file with more than 200 entries stays whole until
                    // the next Add.
                    _entries.AddRange(entries.OrderByDescending(e => e.Timestamp));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[CallHistoryStore] Error al cargar: {ex.Message}");
            }
        }
    }
}
