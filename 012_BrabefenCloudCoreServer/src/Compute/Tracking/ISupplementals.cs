using System;
using System.Collections;
using System.Collections.Generic;
using Brabefen.Cloud.Core.Server.Interfaces;

namespace Brabefen.Cloud.Core.Server.Compute.Tracking
{
    /// <summary>A named value a job keeps beside its state (counters, sizes ...).</summary>

    public interface ISupplementalValue : IDisposable
    {
        Type SupplementalValueType { get; }
        object GetValue();
        V GetValue<V>();
        void SetValue(object value);
        void Add(ISupplementalValue toAdd);
        void AddValue(object toAdd);
        string ToDurableString();
        void InitializeFromDurableString(string value);
        void Initialize();
        void OnMilestoneStarted(string milestone);
        void OnMilestoneCompleted(string milestone);
    }

    /// <summary>The set of supplemental values of a job, by key.</summary>

    public interface ISupplementalsBase : IDisposable
    {
        IEnumerable Keys();
        object this[string key] { get; }
        void AtomicAddValue(string key, object toAdd);
        void AtomicSetValue(string key, object toAdd);
        bool KeyIsValid(string key);
        IDictionary<string, object> ToIDictionary();
        void Close();
        void OnMilestoneStarted(string milestone);
        void OnMilestoneCompleted(string milestone);
    }

    /// <summary>A supplemental key: its name, value type and whether a loaded value may overwrite it.</summary>

    public class SupplementalKey
    {
        public SupplementalKey(string key, Type supplementalType, bool readOnly = false)
        {
            Key = key; SupplementalType = supplementalType; ReadOnly = readOnly;
        }
        public string Key { get; }
        public Type SupplementalType { get; }
        public bool ReadOnly { get; }
        public static explicit operator string(SupplementalKey key) => key.Key;
    }

    public interface IJobJournalEntry
    {
        Guid JobId { get; set; }
        string Milestone { get; set; }
        string Message { get; set; }
        EntryType EntryType { get; set; }
        TimeSpan Duration { get; set; }
    }

    /// <summary>The journal a running job writes.</summary>

    /// <summary>The journal a running job writes.</summary>
    public interface IJobJournal
    {
        void WriteEntry(string format, params object[] parameters);
        void WriteEntry(EntryType entryType, string format, params object[] parameters);
        void WriteEntry(IJobJournalEntry entry);
        bool Flush();
        bool AutoFlush { get; set; }
    }
}
