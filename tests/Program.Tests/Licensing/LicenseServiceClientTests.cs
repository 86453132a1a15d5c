/*
 * Tests a file-cached license client by building license XML in memory, pushing it with
 * SetLicenseAndRestrictionsState and checking what the client reports about modules, plans,
 * regional features and connection counts. Each test gets its own temporary folder. Calling Start
 * again on that folder makes a second client that reads what the first one saved, which is how
 * restarts and corrupt caches are exercised. Connection tests either set a main license service or
 * leave it unset so the client decides from the license alone. SavedRevision reads the saved
 * connections straight from disk to check when they are written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.XmlSerialization;
using Brarovo.Licensing.Client;
using Brarovo.Licensing.Core;
using Brarovo.Licensing.Core.Restrictions;
using LicenseServer;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using static Brarovo.Licensing.Client.GetConnectionsResponse.ResponseStatus;

namespace Program.Tests.Licensing;

/// <summary>
/// Every license here is one whose modules have all expired: the checks are tested from behind.
/// </summary>
public sealed class LicenseServiceClientTests : IDisposable
{
    /// <summary>
    /// Module ids shared by the tests; the plan and regional tests put their string thresholds
    /// under the last two.
    /// </summary>
    private const int Module = 1001;
    private const int ListModule = 1002;
    private const int PlanModule = 21009109;
    private const int RegionalModule = 21009110;
    /// <summary>
    /// A restriction whose dateTime threshold already lies in the past, so any module carrying it
    /// counts as expired when the tests run.
    /// </summary>
    private const string ExpiredIn2020 =
        "<Restriction><Id>1</Id><Threshold i:type=\"x:dateTime\">2020-12-31T00:00:00</Threshold></Restriction>";
    /// <summary>
    /// Two connection-count entries that overlap from 2019-06-01 to 2019-12-31: on 2019-07-01 both
    /// apply and add up to 3 + 2 = 5, on 2020-06-01 only the second applies, giving 2, and today
    /// neither applies.
    /// </summary>
    private const string PastConnections =
        "<Restriction><Id>2</Id><Threshold i:type=\"ConnectionsAndExpirations\"><List>" +
        "<ConnectionsAndExpiration><ConnectionsCount>3</ConnectionsCount><From>2019-01-01T00:00:00</From><To>2019-12-31T00:00:00</To></ConnectionsAndExpiration>" +
        "<ConnectionsAndExpiration><ConnectionsCount>2</ConnectionsCount><From>2019-06-01T00:00:00</From><To>2020-06-01T00:00:00</To></ConnectionsAndExpiration>" +
        "</List></Threshold></Restriction>";

    /// <summary>
    /// Unique per class instance; xUnit builds a new instance for each test, so tests never share
    /// cached files.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "licensing-" + Guid.NewGuid());
    /// <summary>
    /// Counts calls of the callback passed to CreateFileCached.
    /// </summary>
    private int dumps;

    public void Dispose()
    {
        // Guarded so Dispose does not fail when no step of the test created the folder.
        if (Directory.Exists(folder))
            Directory.Delete(folder, true);
    }

    /// <summary>
    /// Declares the xsi prefix i and the XML Schema prefix x that the restriction fragments use in
    /// i:type; each tuple becomes one Module element with its restriction XML pasted in unescaped.
    /// </summary>
    private static string LicenseXml(params (int Id, string Restrictions)[] modules) =>
        $"<License xmlns=\"{License.Xmlns}\" xmlns:i=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:x=\"http://www.w3.org/2001/XMLSchema\"><Modules>" +
        string.Concat(modules.Select(m => $"<Module><Id>{m.Id}</Id><Restrictions>{m.Restrictions}</Restrictions></Module>")) +
        "</Modules></License>";

    /// <summary>
    /// Wraps a value as a string-typed threshold under restriction id 1000, the form used for the
    /// plan and regional feature values.
    /// </summary>
    private static string Threshold(string value) =>
        $"<Restriction><Id>1000</Id><Threshold i:type=\"x:string\">{value}</Threshold></Restriction>";

    /// <summary>
    /// Every call makes a fresh client over the same folder, so a second call acts as a restart
    /// that reloads whatever the first client cached. The main service is set only when one is
    /// given; without it the client answers connection requests itself.
    /// </summary>
    private ILicenseServiceClient Start(IMainLicenseService? mainService = null, ILogger<LicenseServiceClient>? logger = null)
    {
        var client = LicenseServiceClient.CreateFileCached(folder, _ => dumps++, logger ?? NullLogger<LicenseServiceClient>.Instance);
        if (mainService != null)
            client.SetMainLicenseService(mainService);
        return client;
    }

    /// <summary>
    /// Loads a license with both modules expired, license hash 1, no restriction state, state hash
    /// 7 and no ValidTill.
    /// </summary>
    private ILicenseServiceClient StartWithLicense(IMainLicenseService? mainService = null)
    {
        var client = Start(mainService);
        client.SetLicenseAndRestrictionsState(LicenseXml((Module, ExpiredIn2020), (ListModule, PastConnections)), 1, null, 7, null);
        return client;
    }

    /// <summary>
    /// Reads the saved connections file rather than the client's memory; gives 0 when nothing has
    /// been saved yet.
    /// </summary>
    private long SavedRevision() =>
        new LicenseInformationAccessor(folder).Load<ObtainedConnections>(out var saved) ? saved.Revision : 0;

    [Fact]
    public void FirstStartOnAnEmptyFolderHasNoLicenseAndNoConnections()
    {
        var client = Start();

        Assert.False(client.IsModulePresent(Module));
        Assert.Empty(client.GetObtainedConnections());
        Assert.Equal(0, client.LicenseHash);
        // With no license the caller's default comes back for a regional feature, no plan matches
        // and the dump callback never runs.
        Assert.True(client.IsRegionalFeatureEnabled(0, true));
        Assert.False(client.IsCurrentLicensePlan(0));
        Assert.Equal(0, dumps);
    }

    [Fact]
    public void ACorruptCachedLicenseIsLoggedAndTheCachedConnectionsStillLoad()
    {
        var connection = new ConnectionInfo(Module, Guid.NewGuid(), false);
        Start().AddObtainedConnections(new[] { connection });
        // Overwrites the cached license with truncated XML after a first client has saved a
        // connection, so only the license file is broken.
        File.WriteAllText(Path.Combine(folder, nameof(License) + ".xml"), "<License>");
        var logger = new ErrorCountingLogger();

        var client = Start(logger: logger);

        // The broken license costs one logged error and leaves no module, but the connections file
        // is still read on its own.
        Assert.Equal(1, logger.Errors);
        Assert.False(client.IsModulePresent(Module));
        Assert.Equal(connection.ConnectionId, Assert.Single(client.GetObtainedConnections()).ConnectionId);
    }

    /// <summary>
    /// With ValidTill two days ahead the pushed count of 5 survives a restart; with ValidTill a day
    /// behind it is dropped and the default 0 comes back.
    /// </summary>
    [Theory]
    [InlineData(2, 5)]
    [InlineData(-1, 0)]
    public void PushedStateSurvivesARestartWhileValidTillIsAhead(int validDays, int expectedCount)
    {
        var client = Start();
        // The state maps a (module, restriction id) pair to its value and is serialized in the
        // form the client reads back.
        var state = Serializer.Serialize(new Dictionary<Pair, object> { [new Pair(Module, RestrictionId.SingularConnectionsCount)] = 5 }, true);
        client.SetLicenseAndRestrictionsState(LicenseXml((Module, ExpiredIn2020)), 42, state, 7, DateTime.Now.AddDays(validDays));
        var remote = new ConnectionInfo(Module, Guid.NewGuid(), false);
        // One remote and one local connection are added; after the restart only the remote one is
        // expected, so local connections are not restored.
        client.AddObtainedConnections(new[] { remote, new ConnectionInfo(Module, Guid.NewGuid(), true) });
        Assert.Equal(5, client.GetRestrictionStateSafe(Module, RestrictionId.SingularConnectionsCount, 0));

        var restarted = Start();

        Assert.True(restarted.IsModulePresent(Module));
        // Hashes come back as pushed, and the module counts as present even though its only
        // restriction has expired.
        Assert.Equal((42, 7), (restarted.LicenseHash, restarted.RestrictionsStateHash));
        Assert.Equal(expectedCount, restarted.GetRestrictionStateSafe(Module, RestrictionId.SingularConnectionsCount, 0));
        var connection = Assert.Single(restarted.GetObtainedConnections());
        Assert.Equal((remote.ConnectionId, false), (connection.ConnectionId, connection.IsLocal));
    }

    [Fact]
    public void HashesAndValidTillAreSavedOnlyWhenTheyChange()
    {
        var client = Start();
        var stateFile = Path.Combine(folder, nameof(LicenseServiceClientState) + ".xml");
        client.SetLicenseAndRestrictionsState("", 1, null, 2, DateTime.Today.AddHours(10));
        Assert.True(File.Exists(stateFile));

        File.Delete(stateFile);
        // The test expects no write when ValidTill moves later within the same day, when the state
        // is an empty string or when ValidTill is null. It does expect a write when the state hash
        // changes or ValidTill moves to the next day.
        client.SetLicenseAndRestrictionsState("", 1, "", 2, DateTime.Today.AddHours(18));
        client.SetLicenseAndRestrictionsState("", 1, null, 2, null);
        Assert.False(File.Exists(stateFile));

        client.SetLicenseAndRestrictionsState("", 1, null, 3, null);
        Assert.True(File.Exists(stateFile));
        File.Delete(stateFile);
        client.SetLicenseAndRestrictionsState("", 1, null, 3, DateTime.Today.AddDays(1));
        Assert.True(File.Exists(stateFile));
    }

    [Fact]
    public void AnExpiredModuleIsRefusedAndItsExpiryStoredOnce()
    {
        var client = StartWithLicense();

        // An expired module has no expire date to report, yet its ExpirationDate restriction state
        // is filled in; the state hash reads 0 here although 7 was pushed.
        Assert.Null(client.GetModuleExpireDate(Module));
        var expiredOn = client.GetRestrictionStateSafe<DateTime?>(Module, RestrictionId.ExpirationDate, null);
        Assert.NotNull(expiredOn);
        Assert.Equal(0, client.RestrictionsStateHash);

        // Pushing a new state hash with an empty license leaves the recorded expiry untouched: the
        // same value comes back and the new hash 9 is kept.
        client.SetLicenseAndRestrictionsState("", 1, null, 9, null);
        Assert.Null(client.GetModuleExpireDate(Module));
        Assert.Equal(expiredOn, client.GetRestrictionStateSafe<DateTime?>(Module, RestrictionId.ExpirationDate, null));
        Assert.Equal(9, client.RestrictionsStateHash);

        // A module whose connection entries are all past counts as expired too, while unknown id
        // 404 yields null from both calls.
        Assert.Null(client.GetModuleExpireDate(ListModule));
        Assert.NotNull(client.GetRestrictionStateSafe<DateTime?>(ListModule, RestrictionId.ExpirationDate, null));
        Assert.Null(client.GetModuleExpireDate(404));
        Assert.Null(client.GetRestrictionStateSafe<DateTime?>(404, RestrictionId.ExpirationDate, null));
    }

    [Fact]
    public void PlanAndRegionalFeaturesAreReadFromTheLicenseThresholds()
    {
        var client = Start();
        var license = LicenseXml((PlanModule, ExpiredIn2020 + Threshold("2051")), (RegionalModule, ExpiredIn2020 + Threshold("0x5")));
        // Pushed twice with the same license and hash; the dump count below shows the callback ran
        // once for the pair.
        client.SetLicenseAndRestrictionsState(license, 1, null, 0, null);
        client.SetLicenseAndRestrictionsState(license, 1, null, 0, null);

        // The plan threshold 2051 is expected to match plan 3 and not 2051 itself.
        Assert.True(client.IsCurrentLicensePlan((LicensePlan)3));
        Assert.False(client.IsCurrentLicensePlan((LicensePlan)2051));
        // The results fit the threshold being read as bits: 0x5 is binary 101, so features 0 and 2
        // are on and 1 and 3 off, whatever default is passed.
        Assert.Equal(new[] { true, false, true, false },
            new[] { client.IsRegionalFeatureEnabled(0, false), client.IsRegionalFeatureEnabled(1, true),
                client.IsRegionalFeatureEnabled(2, false), client.IsRegionalFeatureEnabled(3, true) });
        Assert.Equal(1, dumps);

        // A non-numeric plan threshold matches no plan, and 4 (binary 100) leaves feature 0 off
        // even with a default of true; the new license and hash cause a second dump.
        client.SetLicenseAndRestrictionsState(LicenseXml((PlanModule, ExpiredIn2020 + Threshold("plan")), (RegionalModule, ExpiredIn2020 + Threshold("4"))), 2, null, 0, null);
        Assert.False(client.IsCurrentLicensePlan((LicensePlan)3));
        Assert.False(client.IsRegionalFeatureEnabled(0, true));
        Assert.Equal(2, dumps);
    }

    [Fact]
    public void MaxAllowedConnectionsAddUpTheEntriesActiveOnTheDate()
    {
        var client = Start();
        // Module 3 gets the same dates with both counts zeroed.
        client.SetLicenseAndRestrictionsState(LicenseXml((Module, ExpiredIn2020), (ListModule, PastConnections),
            (3, PastConnections.Replace("Count>3<", "Count>0<").Replace("Count>2<", "Count>0<"))), 1, null, 0, null);

        // The 2020-06-01 case shows that an entry's To date is still counted as active. Today
        // falls after every entry and reports Expired. A module whose entries all have a count of
        // 0 still succeeds, while one with no connection entries is Unlicensed.
        Assert.Equal((5, Success), client.GetMaxAllowedConnections(ListModule, new DateTime(2019, 7, 1)));
        Assert.Equal((2, Success), client.GetMaxAllowedConnections(ListModule, new DateTime(2020, 6, 1)));
        Assert.Equal((0, Expired), client.GetMaxAllowedConnections(ListModule, DateTime.Now));
        Assert.Equal((0, Success), client.GetMaxAllowedConnections(3, new DateTime(2019, 7, 1)));
        Assert.Equal((0, Unlicensed), client.GetMaxAllowedConnections(Module, new DateTime(2019, 7, 1)));
    }

    [Fact]
    public void TheMainServiceRefusesConnectionsAndTheLocalFallbackChecksTheLicense()
    {
        // With the main service set, singular and online plural requests come back Unlicensed with
        // no module id, while the offline plural request names the expired module.
        var client = StartWithLicense(new MainLicenseService());
        var singular = client.GetSingularConnections(ListModule);
        var plural = client.GetPluralConnection(ListModule, Guid.NewGuid());
        var offline = client.GetPluralConnection(ListModule, Guid.NewGuid(), isOffline: true);
        Assert.Equal((Unlicensed, (int?)null), (singular.Status, singular.ModuleId));
        Assert.Equal((Unlicensed, (int?)null), (plural.Status, plural.ModuleId));
        Assert.Equal((Expired, (int?)ListModule), (offline.Status, offline.ModuleId));

        var local = StartWithLicense();
        // Without a main service each listed module is checked against the license; an absent
        // module is reported as Unlicensed ahead of an expired module listed before it.
        var expired = local.GetSingularConnections(Module, ListModule);
        var unlicensed = local.GetSingularConnections(Module, 404);
        Assert.Equal((Expired, (int?)Module), (expired.Status, expired.ModuleId));
        Assert.Equal((Unlicensed, (int?)404), (unlicensed.Status, unlicensed.ModuleId));
        // Refused requests leave nothing in the obtained list, and neither client accepts an
        // unknown connection id.
        Assert.Empty(local.GetObtainedConnections());
        Assert.False(local.IsValidConnectionIdForModule(Module, Guid.NewGuid()));
        Assert.False(client.IsValidConnectionIdForModule(Module, Guid.NewGuid()));
    }

    [Fact]
    public void ConnectionsAlreadyObtainedAreUsedWithoutAskingTheMainService()
    {
        var client = StartWithLicense(new MainLicenseService());
        var remote = new ConnectionInfo(Module, Guid.NewGuid(), false);
        var local = new ConnectionInfo(ListModule, Guid.NewGuid(), true);
        // Two remote Module connections and one local ListModule connection are now cached.
        client.AddObtainedConnections(new[] { remote, new ConnectionInfo(Module, Guid.NewGuid(), false), local });

        Assert.Equal(Success, client.GetSingularConnections(Module).Status);
        Assert.Equal(Success, client.GetSingularConnections(Module, ListModule).Status);
        // Asking for Module twice succeeds because two Module connections are cached; 404 has
        // none.
        Assert.Equal(Success, client.GetSingularConnections(Module, Module).Status);
        Assert.Equal(Unlicensed, client.GetSingularConnections(Module, 404).Status);
        Assert.Equal(Success, client.GetPluralConnection(Module, remote.ConnectionId).Status);
        Assert.Equal(Success, client.GetPluralConnection(ListModule, local.ConnectionId).Status);
        // A plural request needs the cached connection id to belong to the requested module, so
        // the local ListModule id is refused for Module.
        Assert.Equal(Unlicensed, client.GetPluralConnection(Module, local.ConnectionId).Status);
    }

    [Fact]
    public void ReleasesClearLocalConnectionsAndKeepRemoteOnesTheMainServiceRefused()
    {
        var client = StartWithLicense(new MainLicenseService());
        var remote = new ConnectionInfo(Module, Guid.NewGuid(), false);
        var local = new[] { new ConnectionInfo(Module, Guid.NewGuid(), true), new ConnectionInfo(ListModule, Guid.NewGuid(), true) };
        client.AddObtainedConnections(local.Append(remote).ToArray());

        // Releasing an unknown id reports success; releasing the remote connection through this
        // main service reports failure and leaves it cached.
        Assert.True(client.TryReleaseConnection(local[1].ConnectionId));
        Assert.True(client.TryReleaseConnection(Guid.NewGuid()));
        Assert.False(client.TryReleaseConnection(remote.ConnectionId));
        // Releasing by module returns true when the local Module connection goes and false once
        // only the remote one is left. It returns true for ListModule, whose local connection was
        // already released.
        Assert.True(client.TryReleaseConnections(Module));
        Assert.Equal(new[] { remote.ConnectionId }, client.GetObtainedConnections().Select(c => c.ConnectionId));
        Assert.False(client.TryReleaseConnections(Module));
        Assert.True(client.TryReleaseConnections(ListModule));

        client.AddObtainedConnections(local);
        // Re-added local connections are cleared again, and the remote one stays.
        client.TryReleaseObtainedConnections();
        Assert.Equal(new[] { remote.ConnectionId }, client.GetObtainedConnections().Select(c => c.ConnectionId));
    }

    [Fact]
    public void ReleasedRemoteConnectionsLeaveTheCacheOnceTheMainServiceReturns()
    {
        // This service records every id it is asked to release, in call order.
        var mainService = new ReleasingMainService();
        var client = StartWithLicense(mainService);
        var remote = new[] { new ConnectionInfo(Module, Guid.NewGuid(), false), new ConnectionInfo(ListModule, Guid.NewGuid(), false), new ConnectionInfo(ListModule, Guid.NewGuid(), false) };
        client.AddObtainedConnections(remote);

        Assert.True(client.TryReleaseConnection(remote[0].ConnectionId));
        Assert.True(client.TryReleaseConnections(ListModule));
        client.TryReleaseObtainedConnections();

        // Once the main service takes the releases, all three remote connections leave the cache
        // and their ids reach it in the order they were added. The saved revision ends at 5 after
        // the add and the three release calls.
        Assert.Empty(client.GetObtainedConnections());
        Assert.Equal(remote.Select(c => c.ConnectionId), mainService.Released);
        Assert.Equal(5, SavedRevision());
    }

    [Fact]
    public void ObtainedConnectionsAreSyncedWithARevisionThatEachSaveRaises()
    {
        var client = Start();
        var remote = new[] { new ConnectionInfo(Module, Guid.NewGuid(), false), new ConnectionInfo(Module, Guid.NewGuid(), false) };
        var local = new ConnectionInfo(Module, Guid.NewGuid(), true);

        // The first add saves with revision 2; adding connections that are already cached saves
        // nothing and keeps the count at three.
        client.AddObtainedConnections(remote.Append(local).ToArray());
        Assert.Equal(2, SavedRevision());
        client.AddObtainedConnections(new[] { remote[0], local });
        Assert.Equal(2, SavedRevision());
        Assert.Equal(3, client.GetObtainedConnections().Length);

        // Deletion matches on module as well as id: the ListModule entry carrying remote[0]'s id
        // leaves remote[0] in place, while removing remote[1] and the local one raises the
        // revision once. A second delete of an absent connection saves nothing.
        client.DeleteObtainedConnections(new[] { remote[1], local, new ConnectionInfo(ListModule, remote[0].ConnectionId, false) });
        Assert.Equal(3, SavedRevision());
        client.DeleteObtainedConnections(new[] { local });
        Assert.Equal(3, SavedRevision());
        Assert.Equal(new[] { remote[0].ConnectionId }, client.GetObtainedConnections().Select(c => c.ConnectionId));
        // An empty array is rejected outright.
        Assert.Throws<ArgumentException>(() => client.AddObtainedConnections(Array.Empty<ConnectionInfo>()));
    }

    /// <summary>
    /// Counts only Error-level log calls; scopes and other levels are ignored.
    /// </summary>
    private sealed class ErrorCountingLogger : ILogger<LicenseServiceClient>
    {
        public int Errors { get; private set; }

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (logLevel == LogLevel.Error)
                Errors++;
        }
    }

    private sealed class ReleasingMainService : IMainLicenseService
    {
        public List<Guid> Released { get; } = new();

        /// <summary>
        /// Answers every connection request as Unlicensed, so only the release path is exercised.
        /// </summary>
        public GetConnectionsResponse GetConnections(IReadOnlyCollection<Pair<Guid, int>> requests, TimeSpan? timeout) =>
            new(Unlicensed);

        public void ReleaseConnections(TimeSpan timeout, Guid[] connectionIds) => Released.AddRange(connectionIds);

        /// <summary>
        /// Accepts no connection id for any module.
        /// </summary>
        public bool IsValidConnectionIdForModule(int moduleId, Guid connectionId) => false;
    }
}
