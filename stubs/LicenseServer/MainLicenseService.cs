// Stand-in for the main license service. It is a license server that this project does not have, so it
// refuses every call: no connection is granted, none is valid and none can be released.
using System;
using System.Collections.Generic;
using Brarovo.Framework.Common;
using Brarovo.Licensing.Client;

namespace LicenseServer
{
    public sealed class MainLicenseService : IMainLicenseService
    {
        public GetConnectionsResponse GetConnections(IReadOnlyCollection<Pair<Guid, int>> requests, TimeSpan? timeout) =>
            new GetConnectionsResponse(GetConnectionsResponse.ResponseStatus.Unlicensed);

        public void ReleaseConnections(TimeSpan timeout, Guid[] connectionIds) =>
            throw new BrarovoException("The main license service refuses to release connections.");

        public bool IsValidConnectionIdForModule(int moduleId, Guid connectionId) => false;
    }
}
