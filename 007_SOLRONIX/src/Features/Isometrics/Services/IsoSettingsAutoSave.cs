/*
 * Saves the settings 750 ms after the last change to a settings property, to the title-block
 * collection, or to any title-block item in it. Each change restarts the timer, so a burst of
 * edits ends in one save. Dispose removes every handler and saves at once if a save was still
 * pending.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows.Threading;
using SOLRONIX.Configuration;

namespace SOLRONIX.Features.Isometrics.Services;

/// <summary>Debounced settings persistence for settings changed outside export actions.</summary>
internal sealed class IsoSettingsAutoSave : IDisposable
{
    private readonly IsoSettings _settings;
    private readonly DispatcherTimer _settingsSaveTimer;

    public IsoSettingsAutoSave(IsoSettings settings)
    {
        _settings = settings;
        _settingsSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(750) };
        _settingsSaveTimer.Tick += OnSaveTimerTick;
        _settings.PropertyChanged += OnSettingsPropertyChanged;
        _settings.TitleBlockItems.CollectionChanged += OnTitleBlockItemsChanged;
        SubscribeTitleBlockItems();
    }

    private void OnSettingsPropertyChanged(object sender, PropertyChangedEventArgs e) => ScheduleSave();

    /// <summary>
    /// Handlers move from removed items to added items, so replaced items stop triggering saves. A
    /// null OldItems or NewItems is treated as an empty list.
    /// </summary>
    private void OnTitleBlockItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        foreach (TitleBlockItem item in (e.OldItems ?? new System.Collections.ArrayList()).OfType<TitleBlockItem>())
            item.PropertyChanged -= OnTitleBlockItemChanged;
        foreach (TitleBlockItem item in (e.NewItems ?? new System.Collections.ArrayList()).OfType<TitleBlockItem>())
            item.PropertyChanged += OnTitleBlockItemChanged;
        ScheduleSave();
    }

    private void SubscribeTitleBlockItems()
    {
        foreach (TitleBlockItem item in _settings.TitleBlockItems)
            item.PropertyChanged += OnTitleBlockItemChanged;
    }

    private void OnTitleBlockItemChanged(object sender, PropertyChangedEventArgs e) => ScheduleSave();

    /// <summary>
    /// Stop then Start restarts the interval. For example, ten edits 200 ms apart produce one save,
    /// 750 ms after the last edit.
    /// </summary>
    private void ScheduleSave()
    {
        _settingsSaveTimer.Stop();
        _settingsSaveTimer.Start();
    }

    private void OnSaveTimerTick(object sender, EventArgs e)
    {
        // The timer is stopped first because a DispatcherTimer otherwise keeps ticking at its
        // interval.
        _settingsSaveTimer.Stop();
        _settings.Save();
    }

    public void Dispose()
    {
        // IsEnabled is read before stopping, so a pending change is still written on dispose.
        // Disposing with no pending change writes nothing.
        bool hadPendingSave = _settingsSaveTimer.IsEnabled;
        _settingsSaveTimer.Stop();
        _settingsSaveTimer.Tick -= OnSaveTimerTick;
        _settings.PropertyChanged -= OnSettingsPropertyChanged;
        _settings.TitleBlockItems.CollectionChanged -= OnTitleBlockItemsChanged;
        foreach (TitleBlockItem item in _settings.TitleBlockItems)
            item.PropertyChanged -= OnTitleBlockItemChanged;
        if (hadPendingSave) _settings.Save();
    }
}
