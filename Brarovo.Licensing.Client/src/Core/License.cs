using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Brarovo.Framework.Common;
using Brarovo.Licensing.Core.Restrictions;

namespace Brarovo.Licensing.Core {
/// <summary>
/// The license as the main service sends it: the licensed modules, each with its restrictions.
/// </summary>
[DataContract(Namespace = Xmlns)]
public sealed class License {
	public const string Xmlns = "urn:brarovo:licensing";

	[DataMember(Name = "Modules")]
	private List<LicenseModule> modules = new List<LicenseModule>();

	public bool IsModulePresent(int moduleId) => modules.Any(m => m.Id == moduleId);

	public Restriction? TryGetRestriction(int moduleId, RestrictionId restrictionId) =>
		modules.Where(m => m.Id == moduleId)
			.SelectMany(m => m.Restrictions)
			.FirstOrDefault(r => r.Id == (int) restrictionId);

	public override string ToString() =>
		modules.Join("; ", m => $"{m.Id}: [{m.Restrictions.Join(", ", r => $"{r.Id}={r.Threshold}")}]");
}

[DataContract(Name = "Module", Namespace = License.Xmlns)]
internal sealed class LicenseModule {
	[DataMember]
	public int Id { get; private set; }

	[DataMember]
	public List<Restriction> Restrictions { get; private set; } = new List<Restriction>();
}

[DataContract(Namespace = License.Xmlns)]
public sealed class Restriction {
	/// <summary>A restriction id; ids outside <see cref="RestrictionId"/>'s names occur too.</summary>
	[DataMember]
	internal int Id { get; private set; }

	[DataMember]
	public object? Threshold { get; private set; }
}

/// <summary>
/// A license plan, compared as an int with the plan that the license holds.
/// </summary>
public enum LicensePlan {
}
}
