/*
 * Declares the license client, which holds the license and the restrictions state and answers what
 * they allow. It is given the two as serialized data together with their hashes. It also grants
 * and releases connections per module and keeps the connections it has obtained, and an
 * IMainLicenseService can be set on it.
 */
using System;
using Brarovo.Licensing.Core;
using Brarovo.Licensing.Core.Restrictions;

namespace Brarovo.Licensing.Client {
public interface ILicenseServiceClient {
	int LicenseHash { get; }

	int RestrictionsStateHash { get; }

	void SetMainLicenseService(IMainLicenseService svc);

	License GetLicense();

	void SetLicenseAndRestrictionsState(string licenseData, int licenseHash, string? stateData, int stateHash,
		DateTime? validTill);

	DateTime? GetModuleExpireDate(int moduleId);

	T GetRestrictionStateSafe<T>(int moduleId, RestrictionId restrictionId, T defaultValue);

	bool IsModulePresent(int moduleId);

	bool IsDeveloperSandboxMode();

	/// <summary>
	/// The answer covers every module given; when the status is not a success, its ModuleId names
	/// the module it is about.
	/// </summary>
	GetConnectionsResponse GetSingularConnections(params int[] moduleIds);

	GetConnectionsResponse GetPluralConnection(int moduleId, Guid clientId, bool isOffline = false);

	(int, GetConnectionsResponse.ResponseStatus) GetMaxAllowedConnections(int moduleId, DateTime checkOnDate);

	bool IsRegionalFeatureEnabled(int featureIndex, bool defaultValue);

	bool IsCurrentLicensePlan(LicensePlan licensePlan);

	bool TryReleaseConnection(Guid connectionId);

	bool TryReleaseConnections(params int[] moduleIds);

	void TryReleaseObtainedConnections();

	void DeleteObtainedConnections(ConnectionInfo[] connections);

	void AddObtainedConnections(ConnectionInfo[] connections);

	bool IsValidConnectionIdForModule(int moduleId, Guid connectionId);

	ConnectionInfo[] GetObtainedConnections();
}
}
