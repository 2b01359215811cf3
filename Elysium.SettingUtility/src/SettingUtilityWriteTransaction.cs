/*
 * Holds a lock on a settings manager for the object's lifetime: the constructor calls Lock and
 * Dispose calls Unlock, so a using block releases it on exit.
 */
using System;
using SettingUtilImpl;

namespace Elysium.SettingUtility
{
    internal class SettingUtilityWriteTransaction : IDisposable
    {
        private readonly SUSettingsManager settingsManager;
        internal SUSettingsManager SettingsManager
        {
            get { return settingsManager; }
        }

        internal SettingUtilityWriteTransaction(SUSettingsManager settingsManager)
        {
            this.settingsManager = settingsManager;
            this.settingsManager.Lock();
        }

        public void Dispose()
        {
            // Unlock runs on every call, with no guard against a second Dispose.
            settingsManager.Unlock();
        }
    }
}
