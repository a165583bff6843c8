/*
 * Saves and loads the desktop pet's window position in preferences, under a key built from the
 * selected device IMEI. Call SelectDeviceImei before Save or Load, since both read that stored
 * IMEI.
 */
using System;

namespace ZenDesktop.Core.Persistence;

    public sealed class PetPositionStore
    {
        public const string StorageKeyBase = "desktopPet.windowPosition.v1";

        private readonly PreferenceStore _preferences;
        private string _deviceImei;

        public PetPositionStore(PreferenceStore preferences)
        {
            _preferences = preferences;
        }

        public void SelectDeviceImei(string imei)
        {
            _deviceImei = ImeiScopedStorage.NormalizedImei(imei);
        }

        public void Save(StoredPetPosition position)
        {
            // With no key, the position is dropped rather than stored under an unscoped key.
            string key = ImeiScopedStorage.PreferenceKey(StorageKeyBase, _deviceImei);
            if (key == null)
            {
                return;
            }

            // The copy clamps both relative coordinates into 0..1, so 1.3 is saved as 1.0 and -0.2
            // as 0.
            _preferences.SetJson(key, position with
            {
                RelativeX = Clamp(position.RelativeX),
                RelativeY = Clamp(position.RelativeY)
            });
        }

        public StoredPetPosition Load()
        {
            string key = ImeiScopedStorage.PreferenceKey(StorageKeyBase, _deviceImei);
            if (key != null)
            {
                return _preferences.GetJson<StoredPetPosition>(key);
            }

            // With no key, callers get null, as if nothing were stored.
            return null;
        }

        private static double Clamp(double value) => Math.Clamp(value, 0d, 1d);
    }
