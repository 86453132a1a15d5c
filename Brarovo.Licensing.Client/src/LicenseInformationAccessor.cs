using System;
using System.IO;
using Brarovo.Framework.Common.XmlSerialization;

namespace Brarovo.Licensing.Client {
/// <summary>
/// The cache of what the client knows about its license: one value a type.
/// </summary>
public interface ILicenseInformationAccessor {
	/// <returns>false when nothing is cached for <typeparamref name="T"/>.</returns>
	bool Load<T>(out T value);

	void Save<T>(T value);
}

/// <summary>
/// Keeps each cached type in a file of its own in the license folder.
/// </summary>
public sealed class LicenseInformationAccessor : ILicenseInformationAccessor {
	public LicenseInformationAccessor(string licenseFolder) {
		if (licenseFolder == null)
			throw new ArgumentNullException(nameof(licenseFolder));

		this.licenseFolder = licenseFolder;
	}

	public bool Load<T>(out T value) {
		var path = GetPath<T>();
		if (!File.Exists(path)) {
			value = default!;
			return false;
		}

		value = Serializer.Deserialize<T>(File.ReadAllText(path), true);
		return true;
	}

	public void Save<T>(T value) {
		Directory.CreateDirectory(licenseFolder);
		File.WriteAllText(GetPath<T>(), Serializer.Serialize(value, true));
	}

	private string GetPath<T>() => Path.Combine(licenseFolder, typeof(T).Name + ".xml");

	private readonly string licenseFolder;
}
}
