/*
 * Holds the signed-in state and fronts the app API calls that need a login. The constructor
 * restores a saved session if it is younger than the age limit. LoginAsync replaces that session,
 * fetches the linked devices and saves everything through StoreCharacterInfos. The API wrappers
 * forward to IAppApiClient, and when a call fails because a login is missing or required, they
 * clear the session before rethrowing. Work that needs a login goes through RequireAuthentication,
 * which either runs it at once or parks it until ResumePendingAction. StateChanged and SignedOut
 * report changes in state to listeners.
 */
using System.Collections.Concurrent;
using ZenDesktop.Core.Characters;
using ZenDesktop.Core.Conversation;
using ZenDesktop.Core.Meditation;
using ZenDesktop.Core.Membership;
using ZenDesktop.Core.Music;
using ZenDesktop.Core.Networking;

namespace ZenDesktop.Core.Authentication;

public sealed class AuthenticationManager : ITextChatIdentityProvider, IConversationHistoryProvider, ITaoistConversationImageProvider, IMusicPlayerService, IMeditationGuidanceService, IMembershipService
{
    /// <summary>
    /// A saved session this many days old or older is discarded at startup. Exactly 30 days already
    /// counts as expired, because the check uses &gt;=.
    /// </summary>
    public const int MaximumLocalSessionAgeDays = 30;

    private readonly EncryptedSessionStore _sessionStore;
    private readonly IAppApiClient _apiClient;
    /// <summary>
    /// Guards the token, login date, email and device list wherever they are written or read
    /// together, so that a save reads them as one consistent set.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Holds only one deferred action, and a newer RequireAuthentication call replaces it.
    /// </summary>
    private Action? _pendingAction;
    private string? _currentToken;
    /// <summary>
    /// Set only at login or restore, never on refresh, so a saved session keeps counting its age
    /// from the original login.
    /// </summary>
    private DateTimeOffset? _sessionLoginDate;
    private IReadOnlyList<VirtualCharacterInfo> _virtualCharacterInfos = [];

    public AuthenticationManager(EncryptedSessionStore sessionStore, IAppApiClient apiClient)
    {
        _sessionStore = sessionStore;
        _apiClient = apiClient;
        var session = sessionStore.Load();
        // A missing or stale session leaves the manager signed out. Deleting the file is best
        // effort, and a storage failure is ignored. Example: a login saved 31 days ago fails the
        // age test, is deleted, and the constructor returns with IsAuthenticated false.
        if (session is null || DateTimeOffset.UtcNow - session.LoginDate >= TimeSpan.FromDays(MaximumLocalSessionAgeDays))
        {
            try
            {
                sessionStore.Delete();
            }
            catch (AuthenticationStorageException)
            {
            }

            return;
        }

        IsAuthenticated = true;
        Email = session.Email;
        _currentToken = session.Token;
        _sessionLoginDate = session.LoginDate;
        // Devices are rebuilt from their snapshots. The current companion is not stored, so it is
        // looked up again by serial number.
        _virtualCharacterInfos = session.VirtualCharacterInfos.Select(ToInfo).ToArray();
        CurrentCharacterInfo = CharacterInfo(PetCharacter.EasternSage);
    }

    public event EventHandler? AuthenticationRequired;
    public event EventHandler? StateChanged;
    public event EventHandler? SignedOut;

    public bool IsAuthenticated { get; private set; }
    public string Email { get; private set; } = "";
    public VirtualCharacterInfo? CurrentCharacterInfo { get; private set; }
    public IReadOnlyList<VirtualCharacterInfo> VirtualCharacterInfos => _virtualCharacterInfos;

    /// <summary>
    /// Read under the same lock that login and ClearSession use when they write the token.
    /// </summary>
    public string? CurrentToken
    {
        get
        {
            lock (_gate)
                return _currentToken;
        }
    }

    /// <summary>
    /// Runs the action at once when signed in. Otherwise it parks the action and raises
    /// AuthenticationRequired, and the action runs only if ResumePendingAction is called once
    /// IsAuthenticated is true.
    /// </summary>
    public void RequireAuthentication(Action action)
    {
        if (IsAuthenticated)
        {
            action();
            return;
        }

        _pendingAction = action;
        AuthenticationRequired?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// If the user is signed in but no linked device matches this character, the session is cleared
    /// first. That raises SignedOut and StateChanged, and the action is then parked behind
    /// AuthenticationRequired instead of running.
    /// </summary>
    public void RequireAuthentication(PetCharacter character, Action action)
    {
        if (IsAuthenticated && CharacterInfo(character) is null)
        {
            ClearSession();
        }

        RequireAuthentication(action);
    }

    public void CancelPendingAction()
    {
        _pendingAction = null;
    }

    public void ResumePendingAction()
    {
        if (!IsAuthenticated)
            return;

        // The action is taken and cleared before it is invoked, so it runs at most once, even if
        // it calls back into this manager.
        var action = _pendingAction;
        _pendingAction = null;
        action?.Invoke();
    }

    public async Task<EmailOtpChallenge> SendOtpAsync(string email, CancellationToken cancellationToken = default)
    {
        try
        {
            return await _apiClient.SendEmailOtpAsync(email, cancellationToken).ConfigureAwait(false);
        }
        catch (AppApiException exception)
        {
            // Every wrapper in this class rethrows the original exception after
            // HandleAuthenticationError has had a chance to clear the session.
            HandleAuthenticationError(exception);
            throw;
        }
    }

    public async Task<AuthenticationLoginResult> LoginAsync(string email, string code, CancellationToken cancellationToken = default)
    {
        try
        {
            var login = await _apiClient.LoginAsync(email, code, cancellationToken).ConfigureAwait(false);
            // The token and login time are set first, because StoreCharacterInfos throws
            // AuthenticationStorageException while either one is null.
            lock (_gate)
            {
                _currentToken = login.Token;
                _sessionLoginDate = DateTimeOffset.UtcNow;
                Email = email;
            }
            var infos = await _apiClient.FetchVirtualCharacterInfosAsync(cancellationToken).ConfigureAwait(false);
            StoreCharacterInfos(infos);
            CurrentCharacterInfo = CharacterInfo(PetCharacter.EasternSage);
            // IsAuthenticated is set only after the device list has been fetched and saved, so a
            // failure in either step skips it.
            IsAuthenticated = true;
            NotifyStateChanged();
            // A device list without this character's companion signs in with a warning.
            return new AuthenticationLoginResult(CurrentCharacterInfo is null ? Localization.L10nKey.AuthCharacterSyncWarning : null);
        }
        catch (AppApiException exception)
        {
            HandleAuthenticationError(exception);
            throw;
        }
    }

    /// <summary>
    /// Does nothing when signed out. Otherwise it replaces and saves the device list, then picks
    /// the current companion again.
    /// </summary>
    public async Task RefreshCharacterInfosAsync(CancellationToken cancellationToken = default)
    {
        if (!IsAuthenticated)
            return;
        try
        {
            var infos = await _apiClient.FetchVirtualCharacterInfosAsync(cancellationToken).ConfigureAwait(false);
            StoreCharacterInfos(infos);
            CurrentCharacterInfo = CharacterInfo(PetCharacter.EasternSage);
            NotifyStateChanged();
        }
        catch (AppApiException exception)
        {
            HandleAuthenticationError(exception);
            throw;
        }
    }

    /// <summary>
    /// Matches on the serial number that the character's plugin uses for conversations. It returns
    /// the first linked device with that number, or null when none has it.
    /// </summary>
    public VirtualCharacterInfo? CharacterInfo(PetCharacter character)
    {
        var serialNumber = PetCharacterPluginRegistry.Get(character).ConversationSerialNumber;
        return _virtualCharacterInfos.FirstOrDefault(info => info.SerialNumber == serialNumber);
    }

    /// <summary>
    /// Returns the cached IMEI when one exists; otherwise it refreshes the device list once and
    /// reads the IMEI again. Only AppApiException is caught. After a login error has cleared the
    /// session, the fallback read yields null.
    /// </summary>
    public async Task<string?> CurrentTextChatDeviceImeiAsync(CancellationToken cancellationToken = default)
    {
        if (NormalizedCurrentCharacterImei is { } cached)
            return cached;
        try
        {
            await RefreshCharacterInfosAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (AppApiException)
        {
            return NormalizedCurrentCharacterImei;
        }

        return NormalizedCurrentCharacterImei;
    }

    public async Task<ChatHistoryPage> FetchConversationHistoryAsync(
        string deviceImei,
        DateTimeOffset before,
        int page,
        int pageSize,
        CancellationToken cancellationToken = default)
    {
        try
        {
            return await _apiClient.FetchChatHistoryAsync(deviceImei, before, page, pageSize, cancellationToken).ConfigureAwait(false);
        }
        catch (AppApiException exception)
        {
            HandleAuthenticationError(exception);
            throw;
        }
    }

    public async Task<TaoistConversationImageInfo> FetchTaoistConversationImageAsync(
        TaoistConversationImageKind kind,
        string deviceImei,
        CancellationToken cancellationToken = default)
    {
        try
        {
            return await _apiClient.FetchTaoistConversationImageAsync(kind, deviceImei, cancellationToken).ConfigureAwait(false);
        }
        catch (AppApiException exception)
        {
            HandleAuthenticationError(exception);
            throw;
        }
    }

    public bool IsMusicPlayerAuthenticated => IsAuthenticated;

    public async Task<SkipToNextMusicResponse> SkipToNextMusicAndPlayAsync(
        PetCharacter character,
        int audioQueryType,
        CancellationToken cancellationToken = default)
    {
        // These checks sit outside the try block, so this throw never reaches
        // HandleAuthenticationError and clears nothing.
        if (!IsAuthenticated || CurrentToken is null)
            throw new AppApiException(AppApiErrorKind.AuthenticationRequired);

        var plugin = PetCharacterPluginRegistry.Get(character);
        // The IMEI comes from the requested character's device, not from the current companion,
        // and is trimmed. A null, empty or all-space value stops the call with
        // MissingDeviceIdentifier before any request is sent.
        var normalizedImei = CharacterInfo(character)?.Imei?.Trim();
        if (string.IsNullOrEmpty(normalizedImei))
            throw new AppApiException(AppApiErrorKind.MissingDeviceIdentifier);

        try
        {
            return await _apiClient.SkipToNextMusicAndPlayAsync(
                new SkipToNextMusicRequest(
                    normalizedImei,
                    plugin.VoiceChatRequestType,
                    plugin.VoiceChatRoleName,
                    audioQueryType),
                cancellationToken).ConfigureAwait(false);
        }
        catch (AppApiException exception)
        {
            HandleAuthenticationError(exception);
            throw;
        }
    }

    public async Task<IReadOnlyList<BuddhaSutraAudio>> FetchAllBuddhaSutraRecitationAudiosAsync(
        CancellationToken cancellationToken = default)
    {
        // Checked before the try block, so a signed-out caller gets AuthenticationRequired without
        // the session being cleared.
        EnsureAuthenticated();
        try
        {
            var all = new List<BuddhaSutraAudio>();
            var page = 1;
            while (true)
            {
                var result = await _apiClient.FetchBuddhaSutraRecitationAudiosAsync(page, BuddhaSutraAudioPage.DefaultPageSize, cancellationToken).ConfigureAwait(false);
                all.AddRange(result.Audios);
                // The loop ends on an empty page even when TotalCount has not been reached, so
                // pages that fall short of the total do not trigger more requests.
                if (result.Audios.Count == 0 || all.Count >= result.TotalCount)
                    break;
                page++;
            }

            return all;
        }
        catch (AppApiException exception)
        {
            HandleAuthenticationError(exception);
            throw;
        }
    }

    public bool IsMeditationGuidanceAuthenticated => IsAuthenticated;

    public async Task<IReadOnlyList<MeditationGuidance>> FetchMeditationGuidancesAsync(
        Localization.AppLanguage language,
        CancellationToken cancellationToken = default)
    {
        EnsureAuthenticated();
        try
        {
            // The app language decides which meditation type is requested.
            var meditationType = MeditationGuidanceApi.MeditationType(language);
            var all = new List<MeditationGuidance>();
            var page = 1;
            while (true)
            {
                var result = await _apiClient.FetchMeditationGuidancesAsync(meditationType, page, 200, cancellationToken).ConfigureAwait(false);
                all.AddRange(result.Guidances);
                // Example: with TotalCount 450 and pages of 200, pages 1 to 3 return 200, 200 and
                // 50 items, and the loop stops once all.Count reaches 450.
                if (result.Guidances.Count == 0 || all.Count >= result.TotalCount)
                    break;
                page++;
            }

            return all;
        }
        catch (AppApiException exception)
        {
            HandleAuthenticationError(exception);
            throw;
        }
    }

    /// <summary>
    /// The membership calls below share one shape: a login check before the try block, a direct
    /// forward to the API client, and on failure a session clear for login errors followed by a
    /// rethrow.
    /// </summary>
    public async Task<UserAiSubscriptionBalance> FetchUserAiSubscriptionBalanceAsync(
        string deviceImei,
        CancellationToken cancellationToken = default)
    {
        EnsureAuthenticated();
        try
        {
            return await _apiClient.FetchUserAiSubscriptionBalanceAsync(deviceImei, cancellationToken).ConfigureAwait(false);
        }
        catch (AppApiException exception)
        {
            HandleAuthenticationError(exception);
            throw;
        }
    }

    public async Task<IReadOnlyList<ShopAiSubscriptionPackageConfigVo>> FetchShopAiSubscriptionPackageConfigsAsync(
        string deviceImei,
        CancellationToken cancellationToken = default)
    {
        EnsureAuthenticated();
        try
        {
            return await _apiClient.FetchShopAiSubscriptionPackageConfigsAsync(deviceImei, cancellationToken).ConfigureAwait(false);
        }
        catch (AppApiException exception)
        {
            HandleAuthenticationError(exception);
            throw;
        }
    }

    public async Task<UserAiSubscriptionBalance> RedeemAiSubscriptionMarketCodeAsync(
        string deviceImei,
        string code,
        CancellationToken cancellationToken = default)
    {
        EnsureAuthenticated();
        try
        {
            return await _apiClient.RedeemAiSubscriptionMarketCodeAsync(deviceImei, code, cancellationToken).ConfigureAwait(false);
        }
        catch (AppApiException exception)
        {
            HandleAuthenticationError(exception);
            throw;
        }
    }

    public async Task<UserAiSubscriptionRechargeInfo> FetchUserAiSubscriptionRechargeInfoAsync(
        string deviceImei,
        CancellationToken cancellationToken = default)
    {
        EnsureAuthenticated();
        try
        {
            return await _apiClient.FetchUserAiSubscriptionRechargeInfoAsync(deviceImei, cancellationToken).ConfigureAwait(false);
        }
        catch (AppApiException exception)
        {
            HandleAuthenticationError(exception);
            throw;
        }
    }

    public async Task<MembershipCheckout> PrepareAnnualMembershipCheckoutAsync(
        string deviceImei,
        ShopAiSubscriptionPackageConfigVo package,
        CancellationToken cancellationToken = default)
    {
        EnsureAuthenticated();
        try
        {
            return await _apiClient.PrepareAnnualMembershipCheckoutAsync(deviceImei, package, cancellationToken).ConfigureAwait(false);
        }
        catch (AppApiException exception)
        {
            HandleAuthenticationError(exception);
            throw;
        }
    }

    public async Task<int> QueryMembershipPaymentStatusAsync(
        string orderToken,
        string orderId,
        CancellationToken cancellationToken = default)
    {
        EnsureAuthenticated();
        try
        {
            // The status integer is returned exactly as the API client reports it.
            return await _apiClient.QueryMembershipPaymentStatusAsync(orderToken, orderId, cancellationToken).ConfigureAwait(false);
        }
        catch (AppApiException exception)
        {
            HandleAuthenticationError(exception);
            throw;
        }
    }

    public void SignOut()
    {
        ClearSession();
    }

    public void ClearSession()
    {
        // Removing the stored session is best effort, and the in-memory state below is reset even
        // when storage fails.
        try
        {
            _sessionStore.Delete();
        }
        catch (AuthenticationStorageException)
        {
        }

        lock (_gate)
        {
            IsAuthenticated = false;
            Email = "";
            _virtualCharacterInfos = [];
            CurrentCharacterInfo = null;
            _currentToken = null;
            _sessionLoginDate = null;
            // Dropping the parked action means nothing queued before sign-out runs after the next
            // login.
            _pendingAction = null;
        }
        // The events fire after the lock is released, with SignedOut raised before StateChanged.
        SignedOut?.Invoke(this, EventArgs.Empty);
        NotifyStateChanged();
    }

    /// <summary>
    /// Swaps in the new device list and persists it along with the token, email and login time, all
    /// copied under the lock. The save itself runs outside the lock.
    /// </summary>
    private void StoreCharacterInfos(IReadOnlyList<VirtualCharacterInfo> infos)
    {
        string token;
        DateTimeOffset loginDate;
        string email;
        lock (_gate)
        {
            // With no token or login date there is nothing to save against, so this throws before
            // the device list is replaced.
            if (_currentToken is null || _sessionLoginDate is null)
                throw new AuthenticationStorageException();
            token = _currentToken;
            loginDate = _sessionLoginDate.Value;
            email = Email;
            _virtualCharacterInfos = infos;
        }
        _sessionStore.Save(new PersistedAuthenticationSession(
            token,
            email,
            loginDate,
            infos.Select(ToSnapshot).ToArray()));
    }

    private void HandleAuthenticationError(AppApiException exception)
    {
        // Only missing-token and authentication-required errors end the session; any other API
        // error leaves it intact.
        if (exception.Kind is AppApiErrorKind.MissingToken or AppApiErrorKind.AuthenticationRequired)
            ClearSession();
    }

    private void NotifyStateChanged()
    {
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Snapshot and live info carry the same five fields, copied one to one in both directions.
    /// </summary>
    private static VirtualCharacterInfo ToInfo(VirtualCharacterInfoSnapshot snapshot) =>
        new(snapshot.InstanceId, snapshot.DeviceCode, snapshot.MachineInstanceName, snapshot.Imei, snapshot.SerialNumber);

    private static VirtualCharacterInfoSnapshot ToSnapshot(VirtualCharacterInfo info) =>
        new(info.InstanceId, info.DeviceCode, info.MachineInstanceName, info.Imei, info.SerialNumber);

    private void EnsureAuthenticated()
    {
        // Both the flag and a token are required, and either one missing throws
        // AuthenticationRequired.
        if (!IsAuthenticated || CurrentToken is null)
            throw new AppApiException(AppApiErrorKind.AuthenticationRequired);
    }

    /// <summary>
    /// Gives the trimmed IMEI of the current companion, or null when it is absent, empty or only
    /// spaces. Example: " 12345 " gives "12345", and "   " gives null.
    /// </summary>
    private string? NormalizedCurrentCharacterImei =>
        CurrentCharacterInfo?.Imei?.Trim() is { Length: > 0 } imei ? imei : null;
}
