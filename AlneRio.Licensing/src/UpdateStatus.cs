namespace AlneRio.Licensing;

/// <summary>
/// What checking belsarel.com for an update found out, and that its word could not be
/// taken at all — no connection, a server that does not answer like one — is
/// not the word that there is no update, and anyone asking is told which one
/// it was.
/// </summary>
public enum UpdateStatus
{
    /// <summary>belsarel.com answered, and the manifest said this build is current</summary>
    UpToDate,

    /// <summary>There is a stable release newer than this one</summary>
    Available,

    /// <summary>No connection to belsarel.com</summary>
    Offline,

    /// <summary>belsarel.com was reached, and its answer could not be taken</summary>
    Failed
}
