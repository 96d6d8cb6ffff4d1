/*
 * Reads the Windows Backup event log from newest to oldest and turns each record into an entry
 * with a kind and a one-line summary. SetDurations then walks the finished list from oldest to
 * newest to give each outcome its job's duration. Description, task, opcode and keyword texts go
 * through Safe, so a record whose texts cannot be formatted still yields an entry with empty
 * strings.
 */
using System.Diagnostics.Eventing.Reader;
using BackupPanel.Models;

namespace BackupPanel.Services;

/// <summary>Dnevnik Windows Backupa (Microsoft-Windows-Backup), najnoviji događaji prvi.</summary>
public static class BackupLogService
{
    private const string LogName = "Microsoft-Windows-Backup";

    /// <summary>
    /// Event IDs in this set are classed as Failed before the level is considered.
    /// </summary>
    private static readonly HashSet<int> FailedIds =
        [5, 9, 17, 18, 19, 20, 22, 49, 50, 517, 521, 527, 528, 544, 545, 546, 561, 564, 612];

    /// <summary>Događaji od <paramref name="since"/> (null: svi), najnoviji prvi.</summary>
    public static List<BackupLogEntry> Load(DateTime? since)
    {
        var entries = new List<BackupLogEntry>();
        // ReverseDirection makes the reader return the newest record first, which the early break
        // below depends on.
        var query = new EventLogQuery(LogName, PathType.LogName) { ReverseDirection = true };
        using var reader = new EventLogReader(query);
        for (var record = reader.ReadEvent(); record != null; record = reader.ReadEvent())
        {
            using (record)
            {
                var time = record.TimeCreated ?? DateTime.MinValue;
                // Since records arrive newest first, the first one older than since ends the loop.
                // A record without a time counts as DateTime.MinValue, so with a since value set
                // it stops the loop.
                if (since != null && time < since) break;
                var message = Safe(record.FormatDescription) ?? "";
                entries.Add(new BackupLogEntry
                {
                    Time = time,
                    EventId = record.Id,
                    Level = record.Level,
                    RecordId = record.RecordId,
                    ProcessId = record.ProcessId,
                    ThreadId = record.ThreadId,
                    Kind = KindOf(record.Id, record.Level),
                    ProviderName = record.ProviderName ?? "",
                    MachineName = record.MachineName ?? "",
                    TaskDisplayName = Safe(() => record.TaskDisplayName) ?? "",
                    OpcodeDisplayName = Safe(() => record.OpcodeDisplayName) ?? "",
                    KeywordsDisplayNames = Safe(() => string.Join(", ", record.KeywordsDisplayNames)) ?? "",
                    Message = message,
                    Summary = message.Split('\n')[0].Trim(),
                });
            }
        }
        // Summary is the text up to the first newline, trimmed, which drops a trailing '\r'.
        SetDurations(entries);
        return entries;
    }

    private static string? Safe(Func<string?> read)
    {
        try { return read(); }
        catch { return null; }
    }

    /// <summary>Vrsta po ID-u događaja Windows Backupa, inače po razini.</summary>
    internal static BackupLogKind KindOf(int eventId, byte? level) => eventId switch
    {
        1 => BackupLogKind.Started,
        4 => BackupLogKind.Succeeded,
        8 => BackupLogKind.Canceled,
        14 => BackupLogKind.Completed,
        _ when FailedIds.Contains(eventId) => BackupLogKind.Failed,
        _ => level switch
        {
            1 or 2 => BackupLogKind.Error,
            3 => BackupLogKind.Warning,
            _ => BackupLogKind.Information,
        },
    };

    /// <summary>Ishod (uspjeh, greška, otkaz, završetak) dobiva trajanje od početka svog posla,
    /// tj. najbližeg starijeg događaja "Started". Popis je poredan od najnovijeg.</summary>
    internal static void SetDurations(List<BackupLogEntry> newestFirst)
    {
        // Scanning from the oldest entry, start holds the time of the most recent Started seen so
        // far. For the list [Succeeded 10:40, Started 10:00] it becomes 10:00 at index 1, and the
        // Succeeded entry gets 40 minutes. start is not cleared after an outcome, so a later
        // outcome without a new Started is also measured from it. Outcomes older than any Started,
        // and Error, Warning and Information entries, keep no duration.
        DateTime? start = null;
        for (int i = newestFirst.Count - 1; i >= 0; i--)
        {
            var e = newestFirst[i];
            if (e.Kind == BackupLogKind.Started) start = e.Time;
            else if (start != null && e.Kind is BackupLogKind.Succeeded or BackupLogKind.Failed
                     or BackupLogKind.Canceled or BackupLogKind.Completed)
                e.Duration = e.Time - start.Value;
        }
    }
}
