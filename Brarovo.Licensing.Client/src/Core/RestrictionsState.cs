using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Brarovo.Framework.Common;

namespace Brarovo.Licensing.Core.Restrictions {
public enum RestrictionId {
	ExpirationDate = 1,
	SingularConnectionsAndExpirations = 2,
	SingularConnectionsCount = 3,
}

/// <summary>
/// Connection limits of a module, each over its own period; an open bound is null.
/// </summary>
[DataContract(Namespace = License.Xmlns)]
public sealed class ConnectionsAndExpirations {
	[DataMember]
	public List<Entry> List { get; private set; } = new List<Entry>();

	public override string ToString() => List.Join(", ", e => $"{e.From:d}..{e.To:d}: {e.ConnectionsCount}");

	[DataContract(Name = "ConnectionsAndExpiration", Namespace = License.Xmlns)]
	public sealed class Entry {
		[DataMember]
		public int ConnectionsCount { get; private set; }

		[DataMember]
		public DateTime? From { get; private set; }

		[DataMember]
		public DateTime? To { get; private set; }
	}
}

/// <summary>
/// The key of a restriction state: a module id and a restriction id.
/// </summary>
[DataContract(Namespace = License.Xmlns)]
public sealed class Pair : IEquatable<Pair> {
	public Pair(int moduleId, RestrictionId restrictionId) {
		ModuleId = moduleId;
		restriction = (int) restrictionId;
	}

	[DataMember]
	public int ModuleId { get; private set; }

	public RestrictionId RestrictionId => (RestrictionId) restriction;

	[DataMember(Name = "RestrictionId")]
	private int restriction;

	public bool Equals(Pair? other) => other != null && other.ModuleId == ModuleId && other.restriction == restriction;

	public override bool Equals(object? obj) => Equals(obj as Pair);

	public override int GetHashCode() => ModuleId * 397 ^ restriction;

	public override string ToString() => $"[{ModuleId}, {RestrictionId}]";
}

/// <summary>
/// The state of restrictions as the main service counts it, such as the connections in use or the date on which a
/// module was first found expired. It is not changed in place: PutState returns a new state.
/// </summary>
[DataContract(Namespace = License.Xmlns)]
public sealed class RestrictionsState {
	public RestrictionsState() : this(new Dictionary<Pair, object>()) {
	}

	public RestrictionsState(Dictionary<Pair, object> states) {
		if (states == null)
			throw new ArgumentNullException(nameof(states));

		this.states = states;
	}

	[DataMember(Name = "States")]
	private Dictionary<Pair, object> states;

	public bool IsStatePresent(int moduleId, RestrictionId restrictionId) =>
		states.ContainsKey(new Pair(moduleId, restrictionId));

	public T GetStateSafe<T>(int moduleId, RestrictionId restrictionId, T defaultValue) =>
		states.TryGetValue(new Pair(moduleId, restrictionId), out var value) && value is T state ? state : defaultValue;

	public RestrictionsState PutState(int moduleId, RestrictionId restrictionId, object value) =>
		new RestrictionsState(new Dictionary<Pair, object>(states) { [new Pair(moduleId, restrictionId)] = value });

	public override string ToString() => states.Join(", ", s => $"{s.Key}={s.Value}");
}
}
