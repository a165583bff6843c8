/*
 * Holds the music player's observable state and drives one audio player through loading, playing,
 * pausing, stopping and advancing between tracks. Streaming types get each track URL from the
 * music service, while sutra recitation picks tracks from a catalogue that is fetched, kept in
 * memory and cached per device. Every load or stop writes a new _activeLoadId, and each async step
 * compares its captured ID afterwards, so results from a superseded load are dropped. State
 * changes are reported through Changed.
 */
using ZenDesktop.Core.Characters;
using ZenDesktop.Core.Localization;
using ZenDesktop.Core.Networking;
using ZenDesktop.Core.Persistence;

namespace ZenDesktop.Core.Music;

/// <summary>
/// <para xml:lang="en">Shared music-player state and playback policy.</para>
/// </summary>
public sealed class MusicPlayerStore
{
    private readonly IMusicPlayerService _service;
    private readonly IMusicAudioPlayer _player;
    private readonly PreferenceStore _preferences;
    private readonly Action<Action> _marshalToUi;
    private PetCharacter? _playbackCharacter;
    /// <summary>
    /// Token of the latest load; Stop, LoadTrackAsync and SelectSutraCategoryAsync replace it,
    /// which invalidates any load still awaiting.
    /// </summary>
    private Guid _activeLoadId = Guid.NewGuid();
    private string? _deviceImei;
    /// <summary>
    /// Set while an automatic advance after track end is running, so repeated PlaybackEnded events
    /// start at most one.
    /// </summary>
    private bool _isAdvancingAfterCompletion;
    private IReadOnlyList<BuddhaSutraAudio> _sutraCatalog = [];
    /// <summary>
    /// The catalogue fetch in progress, shared by overlapping LoadSutraCatalogAsync calls and
    /// cleared in each caller's finally.
    /// </summary>
    private Task<IReadOnlyList<BuddhaSutraAudio>>? _sutraCatalogTask;
    private AppLanguage _sutraCategoryLanguage = AppLanguage.SimplifiedChinese;

    public event EventHandler? Changed;
    public event EventHandler<L10nKey>? SubscriptionExpired;

    public MusicPlayerStore(
        IMusicPlayerService service,
        PreferenceStore preferences,
        IMusicAudioPlayer? player = null,
        Action<Action>? marshalToUi = null)
    {
        _service = service;
        _preferences = preferences;
        _player = player ?? new NullMusicAudioPlayer();
        _marshalToUi = marshalToUi ?? (action => action());
        SelectedType = MusicPlaybackType.Healing;
        // Track end is handed to the UI side through the marshalling delegate, while the player's
        // Changed events are only re-raised.
        _player.PlaybackEnded += (_, _) => _marshalToUi(AdvanceAfterPlaybackEnd);
        _player.Changed += (_, _) => Notify();
    }

    public MusicPlaybackPhase Phase { get; private set; }
    public MusicPlaybackType SelectedType { get; private set; }
    public MusicPlaybackType? PlaybackType { get; private set; }
    public string? CurrentTrackTitle { get; private set; }
    public string? CurrentTrackCategory { get; private set; }
    public BuddhaSutraAudio? CurrentSutraAudio { get; private set; }
    public int? SutraTrackNumber { get; private set; }
    public int SutraTrackCount { get; private set; }
    public IReadOnlyList<string> SutraCategories { get; private set; } = [];
    public string? SelectedSutraCategory { get; private set; }
    public bool IsLoadingSutraCatalog { get; private set; }
    /// <summary>
    /// These Selected members describe the selected type only when it is the type loaded or
    /// playing; otherwise it reads as idle.
    /// </summary>
    public bool IsSelectedTypeLoading => PlaybackType == SelectedType && Phase == MusicPlaybackPhase.Loading;
    public bool IsSelectedTypePlaying => PlaybackType == SelectedType && Phase == MusicPlaybackPhase.Playing;
    public bool CanNavigateSelectedType => PlaybackType == SelectedType && Phase != MusicPlaybackPhase.Loading;

    public MusicPlaybackPhase SelectedTypePhase =>
        PlaybackType == SelectedType ? Phase : MusicPlaybackPhase.Ready;

    public double SelectedTypePlaybackProgress =>
        PlaybackType == SelectedType ? MusicPlaybackProgressPolicy.Normalized(_player.Progress, _player.Duration) : 0;

    public void SelectType(MusicPlaybackType type)
    {
        // Unavailable types and reselecting the current type are ignored; sutra recitation, which
        // has no tab in Available, is chosen from its catalogue. The choice is persisted only when
        // a device key exists.
        if (type == SelectedType || type != MusicPlaybackType.SutraRecitation && !MusicPlaybackTypes.Available.Contains(type))
        {
            return;
        }

        SelectedType = type;
        var key = ImeiScopedStorage.PreferenceKey(BuddhaSutraAudioCache.SelectedTypeKeyPrefix, _deviceImei);
        if (key is not null)
        {
            _preferences.SetString(key, MusicPlaybackTypes.RawValue(type));
        }

        Notify();
    }

    public void SelectDeviceImei(string? imei)
    {
        var normalized = ImeiScopedStorage.NormalizedImei(imei);
        if (normalized == _deviceImei)
        {
            return;
        }

        // Playback is stopped and the load token replaced before switching, so an in-flight load
        // for the previous device is discarded.
        Stop();
        _deviceImei = normalized;
        var key = ImeiScopedStorage.PreferenceKey(BuddhaSutraAudioCache.SelectedTypeKeyPrefix, normalized);
        var stored = key is not null ? MusicPlaybackTypes.TryParse(_preferences.GetString(key)) : null;
        // A missing, unparseable or unavailable stored type falls back to Healing.
        SelectedType = stored is { } type && MusicPlaybackTypes.Available.Contains(type)
            ? type
            : MusicPlaybackType.Healing;
        // The in-memory catalogue and category selection belong to the previous device and are
        // cleared; the next sutra load then reads this device's cache or fetches again.
        _sutraCatalog = [];
        SutraCategories = [];
        SelectedSutraCategory = null;
        CurrentSutraAudio = null;
        Notify();
    }

    public async Task PrepareSutraCatalogAsync(AppLanguage language)
    {
        // The language is applied even when the fetch below is skipped, so category names follow
        // the current language.
        UpdateSutraCategoryLanguage(language);
        if (!_service.IsMusicPlayerAuthenticated || IsLoadingSutraCatalog)
        {
            return;
        }

        IsLoadingSutraCatalog = true;
        Notify();
        try
        {
            // Forces a remote fetch even when a catalogue is in memory; failures are swallowed
            // here, leaving whatever catalogue LoadSutraCatalogAsync fell back to.
            await LoadSutraCatalogAsync(forceRemoteRefresh: true).ConfigureAwait(true);
        }
        catch
        {
        }
        finally
        {
            IsLoadingSutraCatalog = false;
            Notify();
        }
    }

    public async Task SelectSutraCategoryAsync(string? category, PetCharacter character)
    {
        // A category not in SutraCategories is treated as null, the same as no selection.
        var requestedCategory = category is not null && SutraCategories.Contains(category) ? category : null;
        if (requestedCategory == SelectedSutraCategory)
        {
            return;
        }

        SelectedSutraCategory = requestedCategory;
        Notify();
        // While sutras are not the loaded type, only the selection changes; it takes effect on the
        // next sutra load.
        if (PlaybackType is not MusicPlaybackType.SutraRecitation)
        {
            return;
        }

        var playlist = BuddhaSutraPlaylist.Audios(
            _sutraCatalog,
            requestedCategory,
            _sutraCategoryLanguage);
        var current = CurrentSutraAudio;
        // If the current track is still in the filtered playlist, it keeps playing and only its
        // position and count are updated.
        if (current is not null && playlist.Any(audio => audio.Id == current.Id))
        {
            UpdateSutraTrackPosition(current, playlist);
            Notify();
            return;
        }

        // A load still in progress is abandoned with a new token and the state reset to Ready
        // before the new load starts.
        if (Phase == MusicPlaybackPhase.Loading)
        {
            _activeLoadId = Guid.NewGuid();
            _player.Stop();
            PlaybackType = null;
            Phase = MusicPlaybackPhase.Ready;
            Notify();
        }

        await LoadTrackAsync(character, MusicPlaybackType.SutraRecitation, SutraNavigation.Current)
            .ConfigureAwait(true);
    }

    public async Task TogglePlaybackAsync(PetCharacter character)
    {
        // Taps during loading are ignored so a second load does not replace the first.
        if (IsSelectedTypeLoading)
        {
            return;
        }

        // When the selected type is the loaded one, the tap pauses, loads the next track after an
        // ended one, or resumes; Resume returning false marks the phase Failed.
        if (PlaybackType == SelectedType)
        {
            if (_player.IsPlaying)
            {
                _player.Pause();
                Phase = MusicPlaybackPhase.Paused;
                Notify();
            }
            else if (_player.HasReachedEnd)
            {
                await LoadNextTrackAsync(character).ConfigureAwait(true);
            }
            else
            {
                Phase = _player.Resume() ? MusicPlaybackPhase.Playing : MusicPlaybackPhase.Failed;
                Notify();
            }
        }
        else
        {
            await LoadTrackAsync(character, SelectedType, SutraNavigation.Current).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Next is allowed only for the type already loaded and not while it is loading; for streaming
    /// types it asks the service for another track.
    /// </summary>
    public Task LoadNextTrackAsync(PetCharacter character) =>
        CanNavigateSelectedType
            ? LoadTrackAsync(character, SelectedType, SutraNavigation.Next)
            : Task.CompletedTask;

    public Task LoadPreviousSutraTrackAsync(PetCharacter character) =>
        SelectedType == MusicPlaybackType.SutraRecitation && CanNavigateSelectedType
            ? LoadTrackAsync(character, SelectedType, SutraNavigation.Previous)
            : Task.CompletedTask;

    public void Stop()
    {
        _activeLoadId = Guid.NewGuid();
        _player.Stop();
        _playbackCharacter = null;
        PlaybackType = null;
        ClearTrackMetadata();
        Phase = MusicPlaybackPhase.Ready;
        Notify();
    }

    private async Task LoadTrackAsync(PetCharacter character, MusicPlaybackType type, SutraNavigation sutraNavigation)
    {
        // The new token and Loading phase are set before any await, so stale completions and UI
        // reads both see this load as the active one.
        var loadId = Guid.NewGuid();
        _activeLoadId = loadId;
        _playbackCharacter = character;
        PlaybackType = type;
        _player.Stop();
        Phase = MusicPlaybackPhase.Loading;
        Notify();

        try
        {
            if (type == MusicPlaybackType.SutraRecitation)
            {
                await LoadSutraTrackAsync(loadId, sutraNavigation).ConfigureAwait(true);
            }
            else
            {
                await LoadStreamingTrackAsync(character, type, loadId).ConfigureAwait(true);
            }
        }
        catch (AppApiException ex) when (ex.Kind == AppApiErrorKind.SubscriptionExpired && ex.SubscriptionKind is not null)
        {
            // Only subscription-expired errors that carry a subscription kind reach this branch;
            // as in the generic branch, a failure from an already superseded load leaves the newer
            // state alone.
            if (_activeLoadId != loadId)
            {
                return;
            }

            _playbackCharacter = null;
            PlaybackType = null;
            _player.Stop();
            ClearTrackMetadata();
            Phase = MusicPlaybackPhase.Failed;
            Notify();
            // This is raised after Notify so listeners already see Failed.
            SubscriptionExpired?.Invoke(this, ex.MessageKey);
        }
        catch
        {
            if (_activeLoadId != loadId)
            {
                return;
            }

            _playbackCharacter = null;
            PlaybackType = null;
            _player.Stop();
            ClearTrackMetadata();
            Phase = MusicPlaybackPhase.Failed;
            Notify();
        }
    }

    private async Task LoadStreamingTrackAsync(PetCharacter character, MusicPlaybackType type, Guid loadId)
    {
        // A type with no audio query number cannot be streamed and fails the load.
        var typeNumber = MusicPlaybackTypes.AudioQueryType(type)
            ?? throw new InvalidOperationException("Unsupported music type.");
        var response = await _service.SkipToNextMusicAndPlayAsync(character, typeNumber).ConfigureAwait(true);
        // Checked after each await: the load must still be the active one and the type unchanged.
        if (_activeLoadId != loadId || PlaybackType != type)
        {
            return;
        }

        if (response.Result == false)
        {
            throw new InvalidOperationException("No track.");
        }

        if (response.NextUrl is null || !Uri.TryCreate(response.NextUrl, UriKind.Absolute, out var source))
        {
            throw new InvalidOperationException("Missing track URL.");
        }

        await _player.StartAsync(source, MusicStreamFormat.Mp3).ConfigureAwait(true);
        if (_activeLoadId != loadId || PlaybackType != type)
        {
            return;
        }

        Phase = MusicPlaybackPhase.Playing;
        Notify();
    }

    private async Task LoadSutraTrackAsync(Guid loadId, SutraNavigation navigation)
    {
        var catalog = await LoadSutraCatalogAsync().ConfigureAwait(true);
        if (_activeLoadId != loadId || PlaybackType != MusicPlaybackType.SutraRecitation)
        {
            return;
        }

        var playlist = BuddhaSutraPlaylist.Audios(
            catalog,
            SelectedSutraCategory,
            _sutraCategoryLanguage);
        // The last sutra ID saved for this device is the anchor for Current, Next and Previous.
        var currentId = BuddhaSutraAudioCache.CurrentAudioId(_preferences, _deviceImei);
        var selected = navigation switch
        {
            SutraNavigation.Next => BuddhaSutraPlaylist.Next(playlist, currentId),
            SutraNavigation.Previous => BuddhaSutraPlaylist.Previous(playlist, currentId),
            _ => BuddhaSutraPlaylist.Current(playlist, currentId),
        };
        // No selected audio or a non-absolute URL fails the load.
        if (selected is null || !Uri.TryCreate(selected.Url, UriKind.Absolute, out var source))
        {
            throw new InvalidOperationException("No track.");
        }

        // Title, category and position are set before StartAsync, while the phase is still
        // Loading.
        CurrentTrackTitle = selected.FileDisplayName();
        CurrentTrackCategory = selected.CategoryName(_sutraCategoryLanguage);
        CurrentSutraAudio = selected;
        UpdateSutraTrackPosition(selected, playlist);
        await _player.StartAsync(source, MusicStreamFormat.Pcm24KMono).ConfigureAwait(true);
        if (_activeLoadId != loadId || PlaybackType != MusicPlaybackType.SutraRecitation)
        {
            return;
        }

        Phase = MusicPlaybackPhase.Playing;
        // The ID is saved only after playback starts for a still-active load, so a failed or
        // superseded load does not move the stored position.
        BuddhaSutraAudioCache.SaveCurrentAudioId(_preferences, _deviceImei, selected.Id);
        Notify();
    }

    /// <summary>
    /// Returns the loaded catalogue, sharing one fetch at a time and falling back to the
    /// catalogue already in memory or the cached copy when the fetch fails.
    /// </summary>
    private async Task<IReadOnlyList<BuddhaSutraAudio>> LoadSutraCatalogAsync(
        bool forceRemoteRefresh = false)
    {
        if (!forceRemoteRefresh && _sutraCatalog.Count > 0)
        {
            return _sutraCatalog;
        }

        // The cache is read before the await so it is available as a fallback. A device switch
        // during the await leaves the new device's catalogue and cache untouched.
        var deviceImei = _deviceImei;
        var cached = BuddhaSutraAudioCache.LoadCatalog(_preferences, deviceImei);
        _sutraCatalogTask ??= _service.FetchAllBuddhaSutraRecitationAudiosAsync();
        try
        {
            var catalog = await _sutraCatalogTask.ConfigureAwait(true);
            // An empty remote catalogue is treated as a failure so the fallbacks below apply.
            if (catalog.Count == 0)
            {
                throw new InvalidOperationException("No track.");
            }

            if (deviceImei != _deviceImei)
            {
                return catalog;
            }

            SetSutraCatalog(catalog);
            BuddhaSutraAudioCache.SaveCatalog(_preferences, _deviceImei, catalog);
            return catalog;
        }
        catch (Exception) when (_sutraCatalog.Count > 0)
        {
            // Fallbacks are tried in order: the in-memory catalogue, then this device's cached
            // copy if the device has not changed; with neither, the exception reaches the caller.
            return _sutraCatalog;
        }
        catch (Exception) when (cached.Count > 0 && deviceImei == _deviceImei)
        {
            SetSutraCatalog(cached);
            return cached;
        }
        finally
        {
            _sutraCatalogTask = null;
        }
    }

    private void SetSutraCatalog(IReadOnlyList<BuddhaSutraAudio> catalog)
    {
        _sutraCatalog = catalog;
        SutraCategories = BuddhaSutraPlaylist.Categories(catalog, _sutraCategoryLanguage);
        // A selection missing from the new categories drops back to null.
        if (SelectedSutraCategory is not null && !SutraCategories.Contains(SelectedSutraCategory))
        {
            SelectedSutraCategory = null;
        }
    }

    private void UpdateSutraCategoryLanguage(AppLanguage language)
    {
        if (language == _sutraCategoryLanguage)
        {
            return;
        }

        // The selected name is matched against the old language before the switch, then rewritten
        // as that audio's category name in the new language; with no match the selection becomes
        // null.
        var selectedCategory = SelectedSutraCategory;
        var selectedAudio = selectedCategory is null
            ? null
            : _sutraCatalog.FirstOrDefault(audio =>
                audio.CategoryName(_sutraCategoryLanguage) == selectedCategory);
        _sutraCategoryLanguage = language;
        SutraCategories = BuddhaSutraPlaylist.Categories(_sutraCatalog, language);
        SelectedSutraCategory = selectedAudio?.CategoryName(language);

        var currentAudio = CurrentSutraAudio;
        if (currentAudio is not null)
        {
            CurrentTrackCategory = currentAudio.CategoryName(language);
        }
    }

    private void UpdateSutraTrackPosition(
        BuddhaSutraAudio audio,
        IReadOnlyList<BuddhaSutraAudio> catalog)
    {
        // Example: for a playlist of 5 where the audio is third, count is 5 and number is 3; an
        // audio not in the playlist gives null.
        SutraTrackCount = catalog.Count;
        var index = catalog.ToList().FindIndex(item => item.Id == audio.Id);
        SutraTrackNumber = index < 0 ? null : index + 1;
    }

    /// <summary>
    /// Moves on to the next track once the current one has finished playing.
    /// </summary>
    private void AdvanceAfterPlaybackEnd()
    {
        // Runs only for a session that is actually playing, not while paused, stopped or loading,
        // and not while an advance is already under way.
        if (_isAdvancingAfterCompletion ||
            Phase != MusicPlaybackPhase.Playing ||
            _playbackCharacter is not { } character ||
            PlaybackType is not { } type)
        {
            return;
        }

        _isAdvancingAfterCompletion = true;
        // The token is captured now so the advance is skipped if a newer load or a stop happens
        // before it runs.
        var loadId = _activeLoadId;
        // Not awaited; LoadTrackAsync handles its own load failures.
        _ = AdvanceAsync(character, type, loadId);
    }

    private async Task AdvanceAsync(PetCharacter character, MusicPlaybackType type, Guid loadId)
    {
        try
        {
            if (_activeLoadId != loadId)
            {
                return;
            }

            await LoadTrackAsync(character, type, SutraNavigation.Next).ConfigureAwait(true);
        }
        finally
        {
            // Cleared even if the load throws, so later track ends can advance again.
            _isAdvancingAfterCompletion = false;
        }
    }

    private void ClearTrackMetadata()
    {
        CurrentTrackTitle = null;
        CurrentTrackCategory = null;
        CurrentSutraAudio = null;
        SutraTrackNumber = null;
        SutraTrackCount = 0;
    }

    private void Notify() => Changed?.Invoke(this, EventArgs.Empty);

    private enum SutraNavigation
    {
        Current,
        Next,
        Previous,
    }
}
