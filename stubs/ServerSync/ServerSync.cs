// Stand-in for ServerSync (not the real library): server and client share one process, so "sending" is keeping the
// server's copy of each value. While this process is the source of truth (StandIn.Sync.IsSourceOfTruth) every
// local change becomes the server's value; as a client, a locked entry snaps back to the server's value for
// non-admins (StandIn.Sync.IsAdmin), and custom synced values are read as the server last set them.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync
{
    public abstract partial class OwnConfigEntryBase
    {
        public object LocalBaseValue;
        public bool SynchronizedConfig = true;
        public abstract ConfigEntryBase BaseConfig { get; }
        /// <summary>The value the server holds (what a client receives).</summary>
        internal object ServerValue;
    }

    public partial class SyncedConfigEntry<T> : OwnConfigEntryBase
    {
        public readonly ConfigEntry<T> SourceConfig;
        public SyncedConfigEntry(ConfigEntry<T> sourceConfig) { SourceConfig = sourceConfig; ServerValue = sourceConfig.Value; }
        public override ConfigEntryBase BaseConfig => SourceConfig;
    }

    public abstract partial class CustomSyncedValueBase
    {
        public readonly string Identifier;
        public readonly Type Type;
        public int Priority;
        private object _boxedValue;
        public event Action ValueChanged;

        protected CustomSyncedValueBase(ConfigSync configSync, string identifier, Type type)
        {
            Identifier = identifier;
            Type = type;
            configSync.AddCustomValue(this);
        }

        public object BoxedValue
        {
            get => _boxedValue;
            set
            {
                if (Equals(_boxedValue, value)) return;
                _boxedValue = value;
                ValueChanged?.Invoke();
            }
        }
    }

    public sealed partial class CustomSyncedValue<T> : CustomSyncedValueBase
    {
        public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default, int priority = 0) : base(configSync, identifier, typeof(T))
        {
            Priority = priority;
            Value = value;
        }
        public T Value { get => (T)BoxedValue; set => BoxedValue = value; }
    }

    public partial class ConfigSync
    {
        internal static readonly List<ConfigSync> configSyncs = new List<ConfigSync>();

        public readonly string Name;
        public string DisplayName;
        public string CurrentVersion;
        public string MinimumRequiredVersion;

        private readonly List<OwnConfigEntryBase> _allConfigs = new List<OwnConfigEntryBase>();
        private readonly List<CustomSyncedValueBase> _allCustomValues = new List<CustomSyncedValueBase>();
        private OwnConfigEntryBase _lockedConfig;

        public event Action<bool> SourceOfTruthChanged;

        public ConfigSync(string name)
        {
            Name = name;
            configSyncs.Add(this);
        }

        public bool IsSourceOfTruth => StandIn.Sync.IsSourceOfTruth;
        public bool IsAdmin => StandIn.Sync.IsAdmin;
        /// <summary>Locked while the server's value of the locking entry says so (no locking entry: unlocked).</summary>
        public bool IsLocked
        {
            get => _lockedConfig != null && Convert.ToBoolean(_lockedConfig.ServerValue);
            set { if (_lockedConfig != null) _lockedConfig.BaseConfig.BoxedValue = value; }
        }

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            foreach (OwnConfigEntryBase own in _allConfigs)
                if (own.BaseConfig == configEntry) return (SyncedConfigEntry<T>)own;
            var synced = new SyncedConfigEntry<T>(configEntry);
            _allConfigs.Add(synced);
            configEntry.SettingChanged += (_, __) => OnLocalChange(synced);
            return synced;
        }

        public SyncedConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : IConvertible
        {
            if (_lockedConfig != null) throw new Exception("Cannot initialize locking ConfigEntry twice");
            SyncedConfigEntry<T> synced = AddConfigEntry(lockingConfig);
            _lockedConfig = synced;
            return synced;
        }

        internal void AddCustomValue(CustomSyncedValueBase customValue)
        {
            foreach (CustomSyncedValueBase v in _allCustomValues)
                if (v.Identifier == customValue.Identifier || customValue.Identifier == "serverversion")
                    throw new Exception("Cannot have multiple settings with the same name or with a reserved name (serverversion)");
            _allCustomValues.Add(customValue);
            _allCustomValues.Sort((a, b) => -a.Priority.CompareTo(b.Priority));
        }

        /// <summary>The server takes local changes as its values; a locked client that is not an admin gets the server's back.</summary>
        private void OnLocalChange(OwnConfigEntryBase entry)
        {
            if (!entry.SynchronizedConfig) return;
            if (IsSourceOfTruth) entry.ServerValue = entry.BaseConfig.BoxedValue;
            else if ((IsLocked || entry == _lockedConfig) && !IsAdmin && !Equals(entry.BaseConfig.BoxedValue, entry.ServerValue))
            {
                entry.LocalBaseValue = entry.BaseConfig.BoxedValue;
                entry.BaseConfig.BoxedValue = entry.ServerValue;
            }
        }

        /// <summary>Called by StandIn.Sync when this process stops or starts being the server.</summary>
        internal void SourceOfTruthSwitched(bool isServer)
        {
            if (!isServer)
                foreach (OwnConfigEntryBase e in _allConfigs)
                    if (e.SynchronizedConfig && (IsLocked || e == _lockedConfig) && !IsAdmin) e.BaseConfig.BoxedValue = e.ServerValue;
            SourceOfTruthChanged?.Invoke(isServer);
        }
    }
}
