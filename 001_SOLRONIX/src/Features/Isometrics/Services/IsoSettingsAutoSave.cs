/*
 * Saves the settings automatically after edits, with a delay so that several quick edits lead to
 * one save. A change to any settings property, to the title block collection, or to any single
 * title block item restarts a 750 ms DispatcherTimer, and the save runs when the timer fires.
 * Because DispatcherTimer runs on the dispatcher of the thread that creates it, ticks arrive on
 * that thread. Dispose detaches every handler and saves at once if a save was still pending.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows.Threading;
using SOLRONIX.Configuration;

namespace SOLRONIX.Features.Isometrics.Services
{
    internal sealed class IsoSettingsAutoSave : IDisposable
    {
        private readonly IsoSettings _settings;
        private readonly DispatcherTimer _settingsSaveTimer;

        public IsoSettingsAutoSave(IsoSettings settings)
        {
            _settings = settings;
            _settingsSaveTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(750)
            };
            _settingsSaveTimer.Tick += OnSaveTimerTick;
            _settings.PropertyChanged += OnSettingsPropertyChanged;
            // The collection handler keeps item subscriptions in step with items that are added or
            // removed. The call below subscribes the items that already exist.
            _settings.TitleBlockItems.CollectionChanged += OnTitleBlockItemsChanged;
            SubscribeTitleBlockItems();
        }

        private void OnSettingsPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ScheduleSave();
        }

        /// <summary>
        /// Removed items are unsubscribed and added items subscribed before the save is scheduled,
        /// so every item in the list notifies exactly once.
        /// </summary>
        private void OnTitleBlockItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (var item in e.OldItems.OfType<TitleBlockItem>())
                    item.PropertyChanged -= OnTitleBlockItemChanged;
            }
            if (e.NewItems != null)
            {
                foreach (var item in e.NewItems.OfType<TitleBlockItem>())
                    item.PropertyChanged += OnTitleBlockItemChanged;
            }
            ScheduleSave();
        }

        private void SubscribeTitleBlockItems()
        {
            foreach (var item in _settings.TitleBlockItems)
                item.PropertyChanged += OnTitleBlockItemChanged;
        }

        private void OnTitleBlockItemChanged(object sender, PropertyChangedEventArgs e)
        {
            ScheduleSave();
        }

        private void ScheduleSave()
        {
            // Stop followed by Start restarts the full interval. For example, edits at 0, 500 and
            // 1000 ms give a single save at about 1750 ms.
            _settingsSaveTimer.Stop();
            _settingsSaveTimer.Start();
        }

        private void OnSaveTimerTick(object sender, EventArgs e)
        {
            // DispatcherTimer repeats until stopped, so stopping it here gives one save per burst
            // of edits.
            _settingsSaveTimer.Stop();
            _settings.Save();
        }

        public void Dispose()
        {
            // An enabled timer means a change has not been saved yet. This is read before Stop
            // clears it.
            var hadPendingSave = _settingsSaveTimer.IsEnabled;
            _settingsSaveTimer.Stop();
            _settingsSaveTimer.Tick -= OnSaveTimerTick;
            _settings.PropertyChanged -= OnSettingsPropertyChanged;
            _settings.TitleBlockItems.CollectionChanged -= OnTitleBlockItemsChanged;
            foreach (var item in _settings.TitleBlockItems)
                item.PropertyChanged -= OnTitleBlockItemChanged;

            // Flushes that pending change so it is not lost when the owner closes.
            if (hadPendingSave)
                _settings.Save();
        }
    }
}
