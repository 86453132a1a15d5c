/*
 * Exercises the license client against a folder given as the only argument. It builds a client
 * whose license and obtained connections are cached in that folder and prints what the cache
 * holds. It then pushes an XML license and queries modules, restrictions and connections. The last
 * part syncs two connections obtained elsewhere, checks and releases them, and deletes whatever is
 * left. The program exits with 1 on a wrong argument count and with 0 after the last step.
 */
using System;
using System.Linq;
using Brarovo.Licensing.Client;
using Brarovo.Licensing.Core;
using Brarovo.Licensing.Core.Restrictions;
using LicenseServer;
using Microsoft.Extensions.Logging;

if (args.Length != 1)
{
    Console.WriteLine("Usage: LicensingClientExample LICENSE_FOLDER");
    return 1;
}

const int ModuleId = 1001;
// Disposing the factory at the end of the program flushes and stops the console logger.
using var loggerFactory = LoggerFactory.Create(builder => builder.AddSimpleConsole(o => o.SingleLine = true));

// 1. Start from the license folder: a second run on the same folder shows the cached license and connections.
var client = LicenseServiceClient.CreateFileCached(args[0],
    c => Console.WriteLine($"Regional features changed: feature 0 is {c.IsRegionalFeatureEnabled(0, false)}"),
    loggerFactory.CreateLogger<LicenseServiceClient>());
client.SetMainLicenseService(new MainLicenseService());
Console.WriteLine($"Cached license (hash {client.LicenseHash}): {client.GetLicense()}");
Console.WriteLine($"Cached obtained connections: {client.GetObtainedConnections().Length}");

// 2. What the main service pushes. This license is one whose every module has already expired.
const string expired = "<Restriction><Id>1</Id><Threshold i:type=\"x:dateTime\">2020-12-31T00:00:00</Threshold></Restriction>";
// In this verbatim interpolated string a doubled quote stands for one quote. The i prefix binds
// the XML Schema instance namespace, so i:type gives each Threshold an XML Schema type: a dateTime
// for the restriction in expired and a string for those with Id 1000.
var license = $@"<License xmlns=""{License.Xmlns}"" xmlns:i=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:x=""http://www.w3.org/2001/XMLSchema""><Modules>
<Module><Id>{ModuleId}</Id><Restrictions>{expired}</Restrictions></Module>
<Module><Id>21009109</Id><Restrictions>{expired}<Restriction><Id>1000</Id><Threshold i:type=""x:string"">2051</Threshold></Restriction></Restrictions></Module>
<Module><Id>21009110</Id><Restrictions>{expired}<Restriction><Id>1000</Id><Threshold i:type=""x:string"">0x5</Threshold></Restriction></Restrictions></Module>
</Modules></License>";
client.SetLicenseAndRestrictionsState(license, 42, null, 7, DateTime.Now.AddDays(1));
Console.WriteLine($"License hash {client.LicenseHash}, restrictions state hash {client.RestrictionsStateHash}");

// 3. Module checks.
Console.WriteLine($"Module {ModuleId} present: {client.IsModulePresent(ModuleId)}");
// A null expire date is printed as the word expired.
Console.WriteLine($"Module {ModuleId} expires: {client.GetModuleExpireDate(ModuleId)?.ToString() ?? "expired"}");
Console.WriteLine($"Module {ModuleId} found expired on: {client.GetRestrictionStateSafe<DateTime?>(ModuleId, RestrictionId.ExpirationDate, null)}");
Console.WriteLine($"Restrictions state hash after the expiry: {client.RestrictionsStateHash}");
Console.WriteLine($"Max allowed connections: {client.GetMaxAllowedConnections(ModuleId, DateTime.Now)}");
Console.WriteLine($"License plan 3: {client.IsCurrentLicensePlan((LicensePlan)3)}");
Console.WriteLine($"Regional features 0, 1, 2: {client.IsRegionalFeatureEnabled(0, false)}, {client.IsRegionalFeatureEnabled(1, true)}, {client.IsRegionalFeatureEnabled(2, false)}");
Console.WriteLine($"Developer sandbox: {client.IsDeveloperSandboxMode()}");

// 4. Connections: the main service refuses, and offline the license's own limits refuse.
Console.WriteLine($"Singular connection: {client.GetSingularConnections(ModuleId)}");
Console.WriteLine($"Plural connection offline: {client.GetPluralConnection(ModuleId, Guid.NewGuid(), isOffline: true)}");

// 5. Sync of connections obtained elsewhere, 6. a validity check and 7. their release.
var connectionId = Guid.NewGuid();
// Only the first connection keeps its id, in connectionId, for the check and release below.
client.AddObtainedConnections(new[] { new ConnectionInfo(ModuleId, connectionId, false), new ConnectionInfo(ModuleId, Guid.NewGuid(), true) });
// Each connection prints as module id/connection id, with " local" added when IsLocal is set.
Console.WriteLine($"Obtained connections: {string.Join(", ", client.GetObtainedConnections().Select(c => $"{c.ModuleId}/{c.ConnectionId}{(c.IsLocal ? " local" : "")}"))}");
Console.WriteLine($"Plural connection for a synced one: {client.GetPluralConnection(ModuleId, connectionId)}");
Console.WriteLine($"Valid connection: {client.IsValidConnectionIdForModule(ModuleId, connectionId)}");
Console.WriteLine($"Release connection: {client.TryReleaseConnection(connectionId)}");
Console.WriteLine($"Release module connections: {client.TryReleaseConnections(ModuleId)}");
client.TryReleaseObtainedConnections();
Console.WriteLine($"After releasing all: {client.GetObtainedConnections().Length} obtained connections");
// Whatever obtained connections remain after the release are deleted, so the count printed next
// shows what deletion left.
client.DeleteObtainedConnections(client.GetObtainedConnections());
Console.WriteLine($"After deleting: {client.GetObtainedConnections().Length} obtained connections");
return 0;
