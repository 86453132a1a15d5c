using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Brarovo.Framework.Common;
using Brarovo.Licensing.Core;

namespace Brarovo.Licensing.Client {
/// <summary>
/// What the client keeps of the main service's answers: the hashes of the license and of the restrictions state,
/// and the time until which the cached restrictions state may be used.
/// </summary>
[DataContract(Namespace = License.Xmlns)]
public sealed class LicenseServiceClientState {
	[DataMember]
	public int LicenseHash { get; set; }

	[DataMember]
	public int RestrictionsStateHash { get; set; }

	[DataMember]
	public DateTime ValidTill { get; set; }

	public override string ToString() =>
		$"LicenseHash={LicenseHash} RestrictionsStateHash={RestrictionsStateHash} ValidTill={ValidTill:O}";
}

/// <summary>
/// The request id of each module whose connection request has not succeeded yet.
/// </summary>
[DataContract(Namespace = License.Xmlns)]
public sealed class RequestedConnections {
	[DataMember(Name = "Requests")]
	private Dictionary<int, Guid> requests = new Dictionary<int, Guid>();

	public Guid GetRequestedOrRequestNew(int moduleId) {
		if (!requests.TryGetValue(moduleId, out var requestId))
			requests[moduleId] = requestId = Guid.NewGuid();
		return requestId;
	}

	public void ResetRequested(int moduleId) => requests.Remove(moduleId);

	public override string ToString() => requests.Join(", ", r => $"{r.Key}={r.Value}");
}

[DataContract(Namespace = License.Xmlns)]
public sealed class ObtainedConnection {
	public ObtainedConnection(int moduleId, Guid connectionId) {
		ModuleId = moduleId;
		ConnectionId = connectionId;
	}

	[DataMember]
	public Guid ConnectionId { get; private set; }

	[DataMember]
	public int ModuleId { get; private set; }
}

/// <summary>
/// The connections granted by the main service, with an id and a revision that tell their versions apart.
/// </summary>
[DataContract(Namespace = License.Xmlns)]
public sealed class ObtainedConnections {
	[DataMember]
	public Guid Id { get; private set; }

	[DataMember]
	public long Revision { get; private set; }

	[DataMember(Name = "Connections")]
	private List<ObtainedConnection> connections = new List<ObtainedConnection>();

	public void InitialaizeIdAndRevisionIfDefault() {
		if (Id == Guid.Empty)
			Id = Guid.NewGuid();
		if (Revision == 0)
			Revision = 1;
	}

	public void IncrementRevision() => Revision++;

	public ObtainedConnection? TryGet(Guid connectionId) => connections.FirstOrDefault(c => c.ConnectionId == connectionId);

	public ObtainedConnection? TryGet(int moduleId) => connections.FirstOrDefault(c => c.ModuleId == moduleId);

	public ObtainedConnection? TryGet(int moduleId, Guid connectionId) =>
		connections.FirstOrDefault(c => c.ModuleId == moduleId && c.ConnectionId == connectionId);

	public void AddRange(IEnumerable<ObtainedConnection> added) => connections.AddRange(added);

	public void RemoveRange(IEnumerable<ObtainedConnection?> removed) {
		var ids = removed.Select(c => c!.ConnectionId).ToList();
		connections.RemoveAll(c => ids.Contains(c.ConnectionId));
	}

	public IEnumerable<ObtainedConnection> GetConnections() => connections;

	public override string ToString() =>
		$"Id={Id} Revision={Revision} [{connections.Join("; ", c => $"({c.ModuleId}, {c.ConnectionId})")}]";
}

public sealed class ConnectionInfo {
	public ConnectionInfo(int moduleId, Guid connectionId, bool isLocal) {
		ModuleId = moduleId;
		ConnectionId = connectionId;
		IsLocal = isLocal;
	}

	public int ModuleId { get; }

	public Guid ConnectionId { get; }

	/// <summary>Granted by the client itself from the license's limits, not by the main service.</summary>
	public bool IsLocal { get; }
}

public sealed class GetConnectionsResponse {
	public enum ResponseStatus {
		Success,
		Unlicensed,
		Expired,
		Exceeded,
	}

	public GetConnectionsResponse(ResponseStatus status, int? moduleId = null) {
		Status = status;
		ModuleId = moduleId;
	}

	public ResponseStatus Status { get; }

	/// <summary>The module that the status is about, when it is not a success.</summary>
	public int? ModuleId { get; }

	public override string ToString() => ModuleId == null ? Status.ToString() : $"{Status} (module {ModuleId})";
}

/// <summary>
/// The main license service, which grants and releases connections for all clients.
/// </summary>
public interface IMainLicenseService {
	/// <param name="requests">Pairs of a request id, kept as the connection id on success, and a module id.</param>
	GetConnectionsResponse GetConnections(IReadOnlyCollection<Pair<Guid, int>> requests, TimeSpan? timeout);

	void ReleaseConnections(TimeSpan timeout, Guid[] connectionIds);

	bool IsValidConnectionIdForModule(int moduleId, Guid connectionId);
}
}
