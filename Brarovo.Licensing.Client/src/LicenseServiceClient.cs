/*
 * Keeps a client's license, its restriction state and the connection slots handed out per module,
 * and persists them through an ILicenseInformationAccessor. A factory builds the client,
 * optionally loading the cached state, and SetMainLicenseService supplies the remote service used
 * for requests. Connection requests first check connections already held, then ask the main
 * service, and fall back to local limits only when the remote call throws. Expiry answers are
 * cached in the restrictions state once a module expires. All mutable state is guarded by one
 * recursive reader-writer lock, while the volatile license and regional feature fields are also
 * read without it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using Microsoft.Extensions.Logging;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.Log;
using Brarovo.Framework.Common.XmlSerialization;
using Brarovo.Framework.Data;
using Brarovo.Licensing.Core;
using Brarovo.Licensing.Core.Restrictions;

#pragma warning disable 618

namespace Brarovo.Licensing.Client {
public sealed class LicenseServiceClient : ILicenseServiceClient {

	//////////////////////////////////////////////////////////////////////////////////
	// Methods
	//

	private LicenseServiceClient(ILicenseInformationAccessor informationAccessor,
		Action<ILicenseServiceClient> dumpRegionalFeatures, ILogger<LicenseServiceClient>? logger = null) {
		if (informationAccessor == null)
			throw new ArgumentNullException(nameof(informationAccessor));

		// The logger is optional here and falls back to a Log4Net-backed logger, while
		// dumpRegionalFeatures may stay null, which DumpRegionalFeatures treats as no callback.
		Log = logger ?? (ILogger) new Log4NetLogger(nameof(LicenseServiceClient));
		this.informationAccessor = informationAccessor;
		this.dumpRegionalFeatures = dumpRegionalFeatures;
	}

	/// <summary>
	/// Requires all three arguments to be non-null, then reads the cached state from the folder
	/// before returning, so the first query already sees the stored license.
	/// </summary>
	public static ILicenseServiceClient CreateFileCached(string licenseFolder,
		Action<ILicenseServiceClient> dumpRegionalFeatures, ILogger<LicenseServiceClient>? logger = null) {
		if (licenseFolder == null)
			throw new ArgumentNullException(nameof(licenseFolder));
		if (dumpRegionalFeatures == null)
			throw new ArgumentNullException(nameof(dumpRegionalFeatures));
		if (logger == null)
			throw new ArgumentNullException(nameof(logger));

		var result = new LicenseServiceClient(new LicenseInformationAccessor(licenseFolder), dumpRegionalFeatures, logger);
		result.LoadCachedInfo();
		return result;
	}

	/// <summary>
	/// Unlike CreateFileCached, this does not call LoadCachedInfo and passes no regional feature
	/// callback, so the client starts with an empty License and default state until
	/// SetLicenseAndRestrictionsState is called.
	/// </summary>
	public static ILicenseServiceClient CreateCustomCached(ILicenseInformationAccessor informationAccessor,
		ILogger<LicenseServiceClient>? logger = null) {
		if (informationAccessor == null)
			throw new ArgumentNullException(nameof(informationAccessor));

		return new LicenseServiceClient(informationAccessor, null, logger);
	}

	public int LicenseHash => serviceState.LicenseHash;

	public int RestrictionsStateHash => serviceState.RestrictionsStateHash;

	/// <summary>
	/// Until this is called, mainService is null and every remote call fails inside its try block
	/// and is logged; connection requests then fall back to local handling.
	/// </summary>
	public void SetMainLicenseService(IMainLicenseService svc) {
		mainService = svc;
	}

	public License GetLicense() => license;

	/// <summary>
	/// Loads the state of license, restrictions and connections from cache.
	/// </summary>
	private void LoadCachedInfo() {
		// Runs under the write lock. The early returns still pass through finally, so a license
		// that was loaded is applied even if a later step fails or throws.
		Log.LogDebug("Cached state loading started..");

		LicenseServiceClientState? serviceState_ = null;
		License? license_ = null;

		using (licenseLock.WriteLock()) {
			try {
				// Load writes straight into the fields; a missing or unreadable entry is replaced
				// by an empty collection, so these fields are never left null.
				if (!informationAccessor.Load<RequestedConnections>(out requestedConnections))
					requestedConnections = new RequestedConnections();
				Log.LogDebug($"Requested connections: {requestedConnections}");

				if (!informationAccessor.Load<ObtainedConnections>(out obtainedConnectionsFromMainService))
					obtainedConnectionsFromMainService = new ObtainedConnections();
				Log.LogDebug($"Obtained connections: {obtainedConnectionsFromMainService}");
				obtainedConnectionsFromMainService.InitialaizeIdAndRevisionIfDefault();

				if (!informationAccessor.Load<License>(out license_)) {
					Log.LogDebug("Cached license loaded failed.");
					return;
				}

				Log.LogDebug($"License loaded: {license_}");

				// The service state is kept even when it turns out to be expired, because finally
				// assigns whatever was loaded; only the restrictions state below depends on
				// validity.
				if (!informationAccessor.Load<LicenseServiceClientState>(out serviceState_)) {
					Log.LogDebug("Service state loading failed.");
					return;
				}

				Log.LogDebug($"ServiceState loaded: {serviceState_}");

				bool isServiceStateValid = IsLicenseServiceStateValid(serviceState_);
				Log.LogDebug("ServiceState: " + (isServiceStateValid ? "valid" : "expired or locked"));

				// With an expired service state, restrictionsState keeps its current value (a
				// fresh RestrictionsState on a new client) instead of the cached one.
				if (!isServiceStateValid)
					return;

				if (!informationAccessor.Load(out restrictionsState))
					restrictionsState = new RestrictionsState();

				Log.LogDebug($"RestrictionsState: {restrictionsState}");
			}
			catch (Exception e) {
				Log.LogError(e, "Unable to load cached license info.");
			}
			finally {
				if (license_ != null)
					UpdateLicense(license_);
				// If the service state could not be loaded, the default instance created with the
				// field is kept, with zero hashes.
				this.serviceState = serviceState_ ?? this.serviceState;

				Log.LogDebug("Cached state loaded.");
			}
		}
	}

	/// <summary>
	/// Empty or null data leaves the current license or restrictions state untouched, but both
	/// hashes are still compared and stored, and the service state is saved only if a hash or the
	/// ValidTill day changed.
	/// </summary>
	public void SetLicenseAndRestrictionsState(string licenseData, int licenseHash,
		string? stateData, int stateHash, DateTime? validTill) {
		using(licenseLock.WriteLock()) {
			if (!string.IsNullOrEmpty(licenseData)) {
				License newLic = Serializer.Deserialize<License>(licenseData, true);
				UpdateLicense(newLic);
				informationAccessor.Save(newLic);
				Log.LogDebug($"New license obtained. Hash={licenseHash} License={newLic}");
			}
			if (!string.IsNullOrEmpty(stateData)) {
				var dict = Serializer.Deserialize<Dictionary<Pair, object>>(stateData, true);
				restrictionsState = new RestrictionsState(dict);
				informationAccessor.Save(restrictionsState);
				Log.LogDebug($"New restrictions state obtained. Hash={stateHash} Restrictions={restrictionsState}");
			}

			bool changed = false;
			if (licenseHash != serviceState.LicenseHash) {
				serviceState.LicenseHash = licenseHash;
				changed = true;
			}
			if (stateHash != serviceState.RestrictionsStateHash) {
				serviceState.RestrictionsStateHash = stateHash;
				changed = true;
			}

			if (validTill != null) {
				// Only the calendar date is compared: a stored ValidTill of day D 09:00 and a new
				// value of day D 18:00 count as equal, so the time is not updated or saved.
				if (validTill.Value.Date != serviceState.ValidTill.Date) {
					serviceState.ValidTill = validTill.Value;
					changed = true;
				}
			}

			if (changed) {
				informationAccessor.Save(serviceState);
			}
		}
	}

	/// <summary>
	/// Swaps in the new license first and then recomputes the regional feature list from it; the
	/// callback fires only when that list differs from the previous one.
	/// </summary>
	private void UpdateLicense(License newLicense) {
		if (newLicense == null)
			throw new ArgumentNullException(nameof(newLicense));

		var oldRegionalFeatures = regionalFeatures;
		license = newLicense;
		var newRegionalFeatures = CalculateRegionalFeatures(license);
		regionalFeatures = newRegionalFeatures;
		DumpRegionalFeatures(oldRegionalFeatures, newRegionalFeatures);
	}

	/// <summary>
	/// Uses local time and a strict comparison, so a state whose ValidTill equals the current
	/// moment is already treated as expired.
	/// </summary>
	private static bool IsLicenseServiceStateValid(LicenseServiceClientState state) {
		return state.ValidTill > DateTime.Now;
	}

	/// <summary>
	/// Returns the threshold date while checkOnDate has not passed it, inclusive, and null once it
	/// has.
	/// </summary>
	private static DateTime? GetExpireDateByExpiredDateRestriction(Restriction expireDateRestriction,
		DateTime checkOnDate) {
		var date = (DateTime) expireDateRestriction.Threshold;
		return checkOnDate <= date
			? date
			: (DateTime?) null;
	}

	private static DateTime? GetExpireDateByConnectionsAndExpirationsRestriction(Restriction restriction,
		DateTime checkOnDate) {
		// An entry counts while its end plus one day is still reached: with To at midnight of day
		// D and a check at noon of day D, To plus one day is midnight of D plus one, so D is
		// returned. An entry without an end yields DateTime.MaxValue; no matching entry yields
		// null.
		var cae = ((ConnectionsAndExpirations) restriction.Threshold).List
			.FirstOrDefault(x => x.To == null || x.To.Value.AddDays(1) >= checkOnDate);
		return cae != null
			? cae.To ?? DateTime.MaxValue
			: (DateTime?) null;
	}

	/// <summary>
	/// Reads the license once into lic so both restriction lookups use the same instance even if
	/// UpdateLicense replaces it concurrently. Returns null for absent or expired modules and
	/// MaxValue for modules without a time limit, and saveExpiredState reports an expiry that has
	/// not been recorded yet.
	/// </summary>
	private DateTime? GetModuleExpireDateLockFree(int moduleId, DateTime checkOnDate, out bool saveExpiredState) {
		var lic = license;
		saveExpiredState = false;
		if (!lic.IsModulePresent(moduleId)) {
			return null;
		}

		var exp = lic.TryGetRestriction(moduleId, RestrictionId.ExpirationDate);
		var sol = lic.TryGetRestriction(moduleId, RestrictionId.SingularConnectionsAndExpirations);
		if (exp == null && sol == null) {
			return DateTime.MaxValue;
		}

		// Кэшированное состояние для time-limit ресторана - не менялось, так как дата была более ранняя.
		// Кэшированное состояние для Singular... текущее назначение - для lock-free реплики.
		if (restrictionsState.IsStatePresent(moduleId, RestrictionId.ExpirationDate)) {
			Log.LogDebug($"Already expired: {moduleId}");
			return null;
		}

		// The ExpirationDate restriction takes precedence; the connections-and-expirations
		// restriction is consulted only when the module has no plain expiry date.
		var expire = exp != null
			? GetExpireDateByExpiredDateRestriction(exp, checkOnDate)
			: GetExpireDateByConnectionsAndExpirationsRestriction(sol!, checkOnDate);

		// оставить кэшированное состояние для данного time-limit ресторана, возможно изменилась дата
		// назначение кэшированного состояния для Singular... -кэширование expired-состояния для более быстрой проверки
		saveExpiredState = expire == null;

		return expire;
	}

	/// <summary>
	/// Records a first expiry exactly once. A caller already holding the upgradeable or write lock
	/// cannot have raced another writer, so the lock-free result stands; otherwise the check is
	/// repeated under the write lock, because another thread may have recorded the expiry in the
	/// meantime.
	/// </summary>
	private DateTime? GetModuleExpireDateInternal(int moduleId, DateTime checkOnDate) {
		var result = GetModuleExpireDateLockFree(moduleId, checkOnDate, out var saveExpiredState);
		if (!saveExpiredState) {
			return result;
		}

		var isLockHeld = licenseLock.IsUpgradeableReadLockHeld || licenseLock.IsWriteLockHeld;
		using (licenseLock.WriteLock()) {
			if (!isLockHeld) {
				result = GetModuleExpireDateLockFree(moduleId, checkOnDate, out saveExpiredState);
				if (!saveExpiredState) {
					return result;
				}
			}

			Log.LogDebug($"First time expired {moduleId}={checkOnDate}");
			Log.LogDebug($"Set local restriction and reset hash. [{moduleId}, {RestrictionId.ExpirationDate}]={checkOnDate}");

			// PutState returns a new state object that replaces the field; from now on the early
			// check in GetModuleExpireDateLockFree reports this module as expired without
			// evaluating dates.
			restrictionsState = restrictionsState.PutState(moduleId, RestrictionId.ExpirationDate, checkOnDate);
			informationAccessor.Save(restrictionsState);

			// Состояние лицензии устарело. Сбросим хеш, чтобы при проверке в главном сервисе
			// по нему не определилось, что состояние свежее.
			serviceState.RestrictionsStateHash = 0;
			// Both the updated restrictions and the zeroed hash are saved, so the expiry survives
			// a restart through LoadCachedInfo.
			informationAccessor.Save(serviceState);
			return null;
		}
	}

	/// <summary>
	/// May take the write lock and write to storage when a module is seen expired for the first
	/// time, so it is not a pure read.
	/// </summary>
	public DateTime? GetModuleExpireDate(int moduleId) {
		return GetModuleExpireDateInternal(moduleId, DateTime.Now);
	}

	/// <summary>
	/// Falls back to defaultValue when no state is stored for the pair; the read lock keeps the
	/// field from being swapped mid-read.
	/// </summary>
	public T GetRestrictionStateSafe<T>(int moduleId, RestrictionId restrictionId, T defaultValue) {
		using(licenseLock.ReadLock())
			return restrictionsState.GetStateSafe(moduleId, restrictionId, defaultValue);
	}

	/// <summary>
	/// Reads the volatile license without the lock, so a concurrent UpdateLicense yields either the
	/// old or the new license, never a partly built one.
	/// </summary>
	public bool IsModulePresent(int moduleId) {
		return license.IsModulePresent(moduleId);
	}

	public bool IsDeveloperSandboxMode() => false;

	/// <summary>
	/// Takes the upgradeable read lock to check held connections and upgrades to the write lock
	/// only when some module still needs one; the lock allows recursion, so nested calls that lock
	/// again do not deadlock.
	/// </summary>
	public GetConnectionsResponse GetSingularConnections(params int[] moduleIds) {
		if(moduleIds == null)
			throw new ArgumentNullException(nameof(moduleIds));
		if(moduleIds.Length == 0)
			throw new ArgumentException("Module ids sequence is empty.", nameof(moduleIds));

		// Local helper used only to build log messages.
		string ModuleIdsToString(IEnumerable<int> ids) => ids.Select(id => id.ToString()).Join(", "); // For debug only!

		using(licenseLock.UpgradeableReadLock())
		{
			// Проверяем, есть ли сохраненные соединения для этих модулей

			var moduleIdsWithConnections = moduleIds
				.Join(GetObtainedConnections(),
					id => id,
					info => info.ModuleId,
					(id, info) => id,
					EqualityComparer<int>.Default)
				.Distinct().ToList();

			// Both sides are compared after Distinct, so repeated ids are counted once: for [5, 5,
			// 7] with a connection only for 5, one module of two is covered and a new connection
			// is requested for 7 alone.
			if (moduleIdsWithConnections.Count == moduleIds.Distinct().Count()) {
				Log.LogDebug("Using existing connections for modules " + ModuleIdsToString(moduleIds));
				return new GetConnectionsResponse(GetConnectionsResponse.ResponseStatus.Success);
			}

			// Для каких модулей нужно получить новые соединения?

			var moduleIdsToLock = moduleIds.Except(moduleIdsWithConnections).ToList();
			if(moduleIdsWithConnections.Count == 0)
				Log.LogDebug("Acquiring new connections for modules " + ModuleIdsToString(moduleIdsToLock));
			else
				Log.LogDebug("Acquiring new connections for modules " +
					ModuleIdsToString(moduleIdsToLock) + ", using existing connections for module " + ModuleIdsToString(moduleIdsWithConnections));

			using(licenseLock.WriteLock())
			{
				// Each missing module gets a request id from requestedConnections; the set is
				// saved before the remote call, and the ids are cleared and saved again only after
				// the main service reports Success.
				var requests = moduleIdsToLock
					.Select(id => Tuples.Pair(requestedConnections.GetRequestedOrRequestNew(id), id))
					.ToArray();

				SaveRequestedConnections();

				// Пытаемся получить новые соединения удаленно.

				var remoteResult = TryCreateRemoteConnections(requests, LicenseRequestTimeout);
				// A non-success response from the main service is returned as is; local
				// connections are created only when TryCreateRemoteConnections returns null
				// because the call threw. Remote calls here are bounded by LicenseRequestTimeout.
				if(remoteResult != null && remoteResult.Status == GetConnectionsResponse.ResponseStatus.Success)
				{
					foreach(var moduleId in moduleIdsToLock)
						requestedConnections.ResetRequested(moduleId);

					SaveRequestedConnections();
				}
				// Если удаленно не получилось, пытаемся получить новые соединения локально.

				return remoteResult ?? CreateLocalConnections(requests);
			}
		}
	}

	// IsOffline - флаг для реплик. Запрашивать ли новые соединения локально, если с главного сервиса не удалось закогда-то получить соединения по moduleId
	public GetConnectionsResponse GetPluralConnection(int moduleId, Guid clientId, bool isOffline = false) {
		// The clientId doubles as the connection id. A connection already held locally or from the
		// main service for this module and client is reused; otherwise a new one is requested
		// under the write lock.
		using(licenseLock.UpgradeableReadLock())
		{
			// Проверяем, есть ли сохраненное соединение для этого модуля.

			if(localObtainedConnections.TryGetValue(clientId, out var obtainedModuleId) && obtainedModuleId == moduleId) {
				Log.LogDebug($"Using existing local connection for module {moduleId} and client {clientId}");
				return new GetConnectionsResponse(GetConnectionsResponse.ResponseStatus.Success);
			}
			if(obtainedConnectionsFromMainService.TryGet(moduleId, clientId) != null) {
				Log.LogDebug($"Using existing connection for module {moduleId} and client {clientId}");
				return new GetConnectionsResponse(GetConnectionsResponse.ResponseStatus.Success);
			}

			// Не нашли сохранненный - получем новый

			Log.LogDebug($"Acquiring new connection for module {moduleId} and client {clientId}");

			using(licenseLock.WriteLock())
			{
				var requests = new[] { Tuples.Pair(clientId, moduleId) };

				// In offline mode the main service is not contacted and only the local limits
				// decide.
				if (isOffline)
					return CreateLocalConnections(requests);

				// Пытаемся получить новые соединения удаленно.

				var remoteResult = TryCreateRemoteConnections(requests);
				// Unlike GetSingularConnections, no timeout is passed, so the main service's own
				// default applies.
				return remoteResult ?? CreateLocalConnections(requests);
			}
		}
	}

	// При ошибке возвращает null. При ошибке НЕ нужно выставлять ненадежность главному сервису
	private GetConnectionsResponse? TryCreateRemoteConnections(
		IReadOnlyCollection<Pair<Guid, int>> requests,
		TimeSpan? timeout = null)
	{
		try {
			// Each request pair is a connection id and a module id; on Success every pair is
			// recorded as an obtained connection and the revision-incremented set is saved.
			var result = mainService.GetConnections(requests, timeout);
			Log.LogDebug($"Connection obtained from remote service: {result}");

			if (result.Status == GetConnectionsResponse.ResponseStatus.Success) {
				obtainedConnectionsFromMainService.AddRange(requests.Select(x => new ObtainedConnection(x.Second, x.First)));
				SaveObtainedConnection();
				Log.LogDebug("Saved to local cache. New state: " + DumpConnections(GetObtainedConnections()));
			}

			return result;
		}
		catch (BrarovoException e) {
			Log.LogWarning("Remote call failed (" + e.Message + "). Try get from local.");
		}
		catch (Exception e) {
			// Network failures wrapped in another exception are logged as warnings without the
			// stack trace; all other failures are logged as errors, and in both cases null is
			// returned.
			if (e.InnerException is WebException)
				Log.LogWarning("Remote call failed (" + e.Message + "). Try get from local.");
			else
				Log.LogError(e, "Remote call failed. Try get from local.");
		}

		return null;
	}

	/// <Summary>
	///     Returns the maximum number of connections for module.
	///     Returns <b>0</b> if module was not licensed.
	/// </Summary> 
	public (int, GetConnectionsResponse.ResponseStatus) GetMaxAllowedConnections(int moduleId, DateTime checkOnDate)
	{
		var restriction = license.TryGetRestriction(moduleId, RestrictionId.SingularConnectionsAndExpirations);
		if(restriction == null) {
			return (0, GetConnectionsResponse.ResponseStatus.Unlicensed);
		}

		// A threshold of another type makes this cast throw.
		var connectionsAndExpirations = ((ConnectionsAndExpirations) restriction.Threshold).List;

		// Sums the counts of every entry whose From and To window contains checkOnDate, both ends
		// inclusive and without the extra day used by the expiry check; a missing end is open.
		var maxAllowedConnections = connectionsAndExpirations
			.Where(cae => (cae.From == null || cae.From <= checkOnDate) && (cae.To == null || cae.To >= checkOnDate))
			.Sum(cae => cae.ConnectionsCount);

		// A zero sum means expiry only when some entry grants connections at another time: entries
		// of 3 for a past window and 2 for a future one give Expired, while entries that all grant
		// 0 give Success with 0.
		if (maxAllowedConnections == 0)
		{
			if (connectionsAndExpirations.Any(cae => cae.ConnectionsCount > 0))
			{
				return (0, GetConnectionsResponse.ResponseStatus.Expired);
			}
		}
		return (maxAllowedConnections, GetConnectionsResponse.ResponseStatus.Success);
	}

	public bool IsRegionalFeatureEnabled(int featureIndex, bool defaultValue) {
		// Reads the volatile field once so the null check, the length check and the indexing all
		// use the same list.
		var list = regionalFeatures;
		if (list == null) {
			// Если фич нет вообще (нет лицензии или за старый период) - отдаем дефолт.
			return defaultValue;
		}

		if (featureIndex >= list.Count) {
			// Фичи с запрошенным индексом нет - считаем выключенной.
			// Для сборок старее - не возвращаем нигде последние фичи без поддержки.
			return false;
		}

		return list[featureIndex];
	}

	/// <summary>
	/// Returns null when the regional features module has no threshold, and otherwise the parsed
	/// flags; a threshold containing a non-hex character makes byte.Parse throw.
	/// </summary>
	private static IReadOnlyList<bool>? CalculateRegionalFeatures(License license) {
		if (license == null)
			throw new ArgumentNullException(nameof(license));

		var restriction = license.TryGetRestriction(RegionalFeaturesModuleId, ThresholdRestrictionId);
		if (restriction?.Threshold == null) {
			return null;
		}

		var thresholdStr = restriction.Threshold.ToString();
		if (thresholdStr.StartsWith("0x")) {
			thresholdStr = thresholdStr.Substring(2);
		}

		// Bits come out most significant first per hex digit, leading false bits are dropped, and
		// the rest is reversed: 0x1A gives 0001 1010, trimmed to 1 1010, reversed to [false, true,
		// false, true, true], so index 0 is the lowest bit of the last digit. A threshold of all
		// zeros gives an empty list, so every feature reads as false.
		return GetReversedRegionalFeatureBits(thresholdStr)
			.SkipWhile(bit => !bit)
			.Reverse()
			.ToList();
	}

	private static IEnumerable<bool> GetReversedRegionalFeatureBits(string hexOfReversedBits) {
		foreach (var c in hexOfReversedBits) {
			// Парсинг из полубайты дает эндиановость отличную от нужной.
			var halfByte = byte.Parse(c.ToString(), NumberStyles.HexNumber);

			// Emits the four bits of each hex digit from the highest to the lowest.
			for (var j = BitsInHalfByte - 1; j >= 0; j--) {
				yield return (halfByte & (1 << j)) != 0;
			}
		}
	}

	/// <summary>
	/// Returns false when the plan module, its threshold or an integer threshold is missing,
	/// logging only the parse failure.
	/// </summary>
	public bool IsCurrentLicensePlan(LicensePlan licensePlan) {
		var license = GetLicense();
		if (!license.IsModulePresent(LicensePlanModuleId)) {
			return false;
		}

		var planRest = license.TryGetRestriction(LicensePlanModuleId, ThresholdRestrictionId);
		if (planRest == null) {
			return false;
		}

		int restValue;
		if (!int.TryParse(planRest.Threshold.ToString(), out restValue)) {
			Log.LogError("LogError converting value {0} to int. Module id {1}. RestrictionId {2}.",
				planRest.Threshold, LicensePlanModuleId, ThresholdRestrictionId);
			return false;
		}

		// Only the remainder modulo 2048 is compared, so thresholds of 2051 and 3 both match plan
		// value 3.
		var currentPlan = restValue % 2048;

		return currentPlan == (int) licensePlan;
	}

	/// <summary>
	/// Checks run in a fixed order and stop at the first failure: any unlicensed module, then any
	/// expired module, then each distinct module's limit. Only when every request passes are all of
	/// them recorded, in memory only, keyed by connection id.
	/// </summary>
	private GetConnectionsResponse CreateLocalConnections(IReadOnlyCollection<Pair<Guid, int>> requests)
	{
		var now = DateTime.Now;

		// The cast to int? lets FirstOrDefault return null when every module is licensed, so
		// module id 0 is not mistaken for "none found".
		var unlicensedModuleId = requests
			.Select(p => p.Second)
			.Where(moduleId => !license.IsModulePresent(moduleId))
			.Cast<int?>()
			.FirstOrDefault();
		if(unlicensedModuleId != null) {
			Log.LogWarning("Can't get connection. Module not licensed: " + unlicensedModuleId);
			return new GetConnectionsResponse(GetConnectionsResponse.ResponseStatus.Unlicensed, unlicensedModuleId);
		}

		// GetModuleExpireDate may record a first expiry and save it, which is allowed because the
		// write lock held by the callers is recursive.
		var expiredModuleId = requests
			.Select(p => p.Second)
			.Where(moduleId => GetModuleExpireDate(moduleId) == null)
			.Cast<int?>()
			.FirstOrDefault();
		if (expiredModuleId != null) {
			Log.LogWarning("Can't get connection. Module expired: " + expiredModuleId);
			return new GetConnectionsResponse(GetConnectionsResponse.ResponseStatus.Expired, expiredModuleId);
		}

		foreach(var moduleId in requests.Select(p => p.Second).Distinct()) {
			var (maxAllowedToObtain, errorStatus) = GetMaxAllowedConnections(moduleId, now);
			if(errorStatus != GetConnectionsResponse.ResponseStatus.Success) {
				Log.LogWarning($"Can't get connection for module '{moduleId}': {errorStatus}");
				return new GetConnectionsResponse(errorStatus, moduleId);
			}

			// The number already obtained is read from the restrictions state; a module at or
			// above its limit is refused with Exceeded.
			var obtained = restrictionsState.GetStateSafe(moduleId, RestrictionId.SingularConnectionsCount, 0);
			if(obtained >= maxAllowedToObtain) {
				Log.LogWarning($"Can't get connection for module '{moduleId}'. Connection limit ({maxAllowedToObtain}) is exceeded.");
				return new GetConnectionsResponse(GetConnectionsResponse.ResponseStatus.Exceeded, moduleId);
			}
		}

		foreach(var request in requests)
			localObtainedConnections[request.First] = request.Second;

		return new GetConnectionsResponse(GetConnectionsResponse.ResponseStatus.Success);
	}

	/// <summary>
	/// Unknown ids are ignored and nothing is sent when none are known. The main service is called
	/// before the local cache is changed, so if the release throws, the cached connections stay
	/// recorded for a later attempt.
	/// </summary>
	private void ReleaseRemoteConnections(params Guid[] connectionIds) {
		if (connectionIds == null)
			throw new ArgumentNullException(nameof(connectionIds));
		if (connectionIds.Length == 0)
			throw new ArgumentException("Connection ids is empty.", nameof(connectionIds));
		Log.LogDebug("Try release connections " + connectionIds.Select(c => c.ToString()).Join(", "));

		var obtainedConnections = connectionIds
			.Select(obtainedConnectionsFromMainService.TryGet)
			.Where(obtainedConnection => obtainedConnection != null)
			.ToList();
		if(obtainedConnections.Count == 0)
			return;

		Log.LogDebug("Existing connections: " + DumpConnections(obtainedConnections));
		Log.LogDebug("Release remote..");
		// Callers catch any exception thrown here.
		mainService.ReleaseConnections(LicenseRequestTimeout, obtainedConnections.Select(c => c.ConnectionId).ToArray());

		Log.LogDebug("Remove from local cache..");
		obtainedConnectionsFromMainService.RemoveRange(obtainedConnections);
		SaveObtainedConnection();
		Log.LogDebug("New obtained connections state: " + DumpConnections(GetObtainedConnections()));
	}

	/// <summary>
	/// A local connection is dropped without contacting the main service. Otherwise the remote
	/// release is tried, and true is also returned when the id is not known at all.
	/// </summary>
	public bool TryReleaseConnection(Guid connectionId) {
		using(licenseLock.WriteLock()) {
			if (localObtainedConnections.ContainsKey(connectionId)) {
				localObtainedConnections.Remove(connectionId);
				Log.LogDebug($"Released local connection {connectionId}");
				return true;
			}

			try {
				ReleaseRemoteConnections(connectionId);
				return true;
			}
			catch (BrarovoException e) {
				Log.LogWarning("Can not release connections. " + e.Message);
				return false;
			}
			catch (Exception e) {
				if (e.InnerException is WebException)
					Log.LogWarning("Can not release connections. " + e.InnerException.Message);
				else if (e.InnerException is ObjectDisposedException)
					Log.LogWarning("Can not release connections. " + e.InnerException.Message);
				else
					Log.LogError(e, "Can not release connections.");

				return false;
			}
		}
	}

	public bool TryReleaseConnections(params int[] moduleIds) {
		if(moduleIds == null)
			throw new ArgumentNullException("moduleIds");
		if(moduleIds.Length == 0)
			throw new ArgumentException("Module ids sequence is empty.", "moduleIds");

		using(licenseLock.WriteLock()) {
			{
				// Удаление локальных.

				var moduleLocalConnections = moduleIds
					.Join(localObtainedConnections,
						id => id,
						pair => pair.Value,
						(id, pair) => pair)
					.ToList();
				// Every local connection of the listed modules is removed, and those modules are
				// left out of the remote release; if none remain, the method returns true without
				// a remote call.
				if (moduleLocalConnections.Count > 0) {
					foreach (var pair in moduleLocalConnections) {
						localObtainedConnections.Remove(pair.Key);
					}

					moduleIds = moduleIds.Except(moduleLocalConnections.Select(pair => pair.Value)).ToArray();
					Log.LogDebug("Release local connections " + moduleLocalConnections.Select(x => x.ToString()).Join(", "));

					if (moduleIds.Length == 0) {
						return true;
					}
				}
			}

			// Удаление удаленных.
			try {
				// Looks up one main-service connection per remaining module id and releases them
				// in a single remote call.
				var connections = moduleIds
					.Select(obtainedConnectionsFromMainService.TryGet)
					.Where(obtainedConnection => obtainedConnection != null)
					.Select(obtainedConnection => obtainedConnection.ConnectionId)
					.ToArray();

				if(connections.Length == 0)
					return true;

				ReleaseRemoteConnections(connections);
				return true;
			}
			catch (BrarovoException e) {
				Log.LogWarning("Can not release connections. {0}", e.Message);
				return false;
			}
			catch (Exception e) {
				if (e.InnerException is WebException)
					Log.LogWarning("Can not release connections. {0}", e.InnerException.Message);
				else if (e.InnerException is ObjectDisposedException)
					Log.LogWarning("Can not release connections. " + e.InnerException.Message);
				else
					Log.LogError(e, "Can not release connections.");

				return false;
			}
		}
	}

	public void TryReleaseObtainedConnections()
	{
		using(licenseLock.WriteLock())
		{
			// Local connections are cleared before the remote attempt, so they are gone even when
			// the main service cannot be reached; failures are only logged.
			localObtainedConnections.Clear();
			try {
				var connectionIds = obtainedConnectionsFromMainService.GetConnections().ToArray();
				if (connectionIds.Length == 0) {
					return;
				}

				ReleaseRemoteConnections(connectionIds.Select(info => info.ConnectionId).ToArray());
			}
			catch (BrarovoException e) {
				Log.LogWarning("Can not release connections. {0}", e.Message);
			}
			catch (Exception e) {
				if (e.InnerException is WebException)
					Log.LogWarning("Can not release connections. {0}", e.InnerException.Message);
				else if (e.InnerException is ObjectDisposedException)
					Log.LogWarning("Can not release connections. " + e.InnerException.Message);
				else
					Log.LogError(e, "Can not release connections.");
			}
		}
	}

	/// <summary>
	/// Removes the given connections from the local caches only, without calling the main service;
	/// remote entries that are not cached are skipped, and storage is written only if something was
	/// removed.
	/// </summary>
	public void DeleteObtainedConnections(ConnectionInfo[] connections)
	{
		if (connections == null)
			throw new ArgumentNullException(nameof(connections));
		if (connections.Length == 0)
			throw new ArgumentException("Connection ids is empty.", nameof(connections));

		using(licenseLock.WriteLock()) {
			foreach (var connection in connections.Where(connection => connection.IsLocal)) {
				localObtainedConnections.Remove(connection.ConnectionId);
			}

			var obtainedConnections = connections
				.Where(connection => !connection.IsLocal)
				.Select(pair => obtainedConnectionsFromMainService.TryGet(pair.ModuleId, pair.ConnectionId))
				.Where(existingConnection => existingConnection != null)
				.ToList();
			if(obtainedConnections.Count == 0)
				return;

			Log.LogDebug("Remove from local cache..");
			obtainedConnectionsFromMainService.RemoveRange(obtainedConnections);
			SaveObtainedConnection();
		}
	}

	/// <summary>
	/// Records connections without calling the main service: local ones overwrite any entry with
	/// the same id, and remote ones already cached are skipped so they are not added twice.
	/// </summary>
	public void AddObtainedConnections(ConnectionInfo[] connections)
	{
		if(connections == null)
			throw new ArgumentNullException(nameof(connections));
		if(connections.Length == 0)
			throw new ArgumentException("Connection ids is empty.", nameof(connections));

		using(licenseLock.WriteLock()) {
			foreach (var connection in connections.Where(connection => connection.IsLocal)) {
				localObtainedConnections[connection.ConnectionId] = connection.ModuleId;
			}

			var obtainedConnections = connections
				.Where(connection => !connection.IsLocal)
				.Where(connection => obtainedConnectionsFromMainService.TryGet(connection.ModuleId, connection.ConnectionId) == null)
				.Select(connection => new ObtainedConnection(connection.ModuleId, connection.ConnectionId))
				.ToList();

			if (obtainedConnections.Count == 0)
				return;

			obtainedConnectionsFromMainService.AddRange(obtainedConnections);
			SaveObtainedConnection();
		}
	}

	/// <summary>
	/// Any failure, including a missing main service, makes the result false rather than throwing;
	/// no lock is taken.
	/// </summary>
	public bool IsValidConnectionIdForModule(int moduleId, Guid connectionId)
	{
		var checkResult = false;
		try
		{
			Log.LogDebug($"Trying to check connection on main service. ConnectionId={connectionId} ModuleId={moduleId}");
			checkResult = mainService.IsValidConnectionIdForModule(moduleId, connectionId);
		}
		catch(Exception e)
		{
			Log.LogError(e, "Check failed.");
		}
		Log.LogDebug("Connection is " + (checkResult ? "VALID" : "INVALID"));

		return checkResult;
	}

	/// <summary>
	/// Returns a snapshot in which main-service connections come first with IsLocal false, followed
	/// by local ones.
	/// </summary>
	public ConnectionInfo[] GetObtainedConnections()
	{
		using(licenseLock.ReadLock())
			return obtainedConnectionsFromMainService.GetConnections().Select(obtainedConnection => new ConnectionInfo(obtainedConnection.ModuleId, obtainedConnection.ConnectionId, false)).Concat(
					localObtainedConnections.Select(x => new ConnectionInfo(x.Value, x.Key, true)))
				.ToArray();
	}

	/// <summary>
	/// The revision is increased on every save of obtained connections, before the set is written.
	/// </summary>
	private void SaveObtainedConnection() {
		obtainedConnectionsFromMainService.IncrementRevision();
		informationAccessor.Save(obtainedConnectionsFromMainService);
		Log.LogDebug($"Saved obtained connections: {obtainedConnectionsFromMainService}");
	}

	private void SaveRequestedConnections() {
		informationAccessor.Save(requestedConnections);
	}

	private static string DumpConnections(IReadOnlyList<ObtainedConnection> connections) =>
		connections.Join("; ", c => $"({c.ModuleId}, {c.ConnectionId})");

	/// <summary>
	/// The callback fires when features appear, disappear or change, and is skipped when both lists
	/// are null or equal element by element.
	/// </summary>
	private void DumpRegionalFeatures(IReadOnlyList<bool>? oldRegionalFeatures, IReadOnlyList<bool>? newRegionalFeatures) {
		if (dumpRegionalFeatures == null) {
			return;
		}

		if (oldRegionalFeatures == null && newRegionalFeatures == null)
			return;

		if (oldRegionalFeatures != null &&
			newRegionalFeatures != null &&
			oldRegionalFeatures.SequenceEqual(newRegionalFeatures))
			return;

		dumpRegionalFeatures(this);
	}

	private static string DumpConnections(IReadOnlyList<ConnectionInfo> connections) =>
		connections.Join("; ", c => $"({c.ModuleId}, {c.ConnectionId}{(c.IsLocal ? " local" : string.Empty)})");

	//////////////////////////////////////////////////////////////////////////////////
	// Constants
	//

	private readonly ILogger Log;
	/// <summary>
	/// Used for singular connection requests and for remote releases.
	/// </summary>
	private static readonly TimeSpan LicenseRequestTimeout = TimeSpan.FromSeconds(15);

	private const int BitsInHalfByte = 4;
	private const int RegionalFeaturesModuleId = 21009110;
	private const int LicensePlanModuleId = 21009109;
	private const RestrictionId ThresholdRestrictionId = (RestrictionId) 1000;

	//////////////////////////////////////////////////////////////////////////////////
	// Static initializer
	//

	static LicenseServiceClient() {
		// A static constructor runs once before the first use of the class, so this registration
		// is in place before any license data is loaded.
		EntitiesRegistryBase.AddType(typeof(ConnectionsAndExpirations), "ConnectionsAndExpirations");
	}

	//////////////////////////////////////////////////////////////////////////////////
	// Fields
	//

	private readonly ILicenseInformationAccessor informationAccessor;
	/// <summary>
	/// Null when the client was built by CreateCustomCached.
	/// </summary>
	private readonly Action<ILicenseServiceClient> dumpRegionalFeatures;

	///////////////////////////////////////////////////////////////////////////////
	// State

	private readonly ReaderWriterLockSlim licenseLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
	/// <summary>
	/// Replaced whole rather than edited in place (PutState returns a new object); read and written
	/// under licenseLock.
	/// </summary>
	private RestrictionsState restrictionsState = new RestrictionsState();
	/// <summary>
	/// Holds the hashes last reported by SetLicenseAndRestrictionsState and the ValidTill used to
	/// decide whether the cached restrictions may be loaded.
	/// </summary>
	private LicenseServiceClientState serviceState = new LicenseServiceClientState();

	/// <summary>
	/// Replaced only by UpdateLicense; volatile so lock-free readers see the latest instance.
	/// </summary>
	private volatile License license = new License();
	/// <summary>
	/// Derived from license by CalculateRegionalFeatures and updated right after it; null when the
	/// license has no regional feature threshold.
	/// </summary>
	private volatile IReadOnlyList<bool>? regionalFeatures;

	/// <summary>
	/// Connections granted by the main service, persisted with a revision that
	/// SaveObtainedConnection increments.
	/// </summary>
	private ObtainedConnections obtainedConnectionsFromMainService = new ObtainedConnections();
	/// <summary>
	/// Maps a locally granted connection id to its module id; it is kept in memory only and never
	/// saved.
	/// </summary>
	private readonly Dictionary<Guid, int> localObtainedConnections = new Dictionary<Guid, int>();

	/// <summary>
	/// Pending request ids per module, saved before each remote request and cleared for a module
	/// after a successful one.
	/// </summary>
	private RequestedConnections requestedConnections = new RequestedConnections();
	///////////////////////////////////////////////////////////////////////////////

	private IMainLicenseService? mainService;
}
}
