namespace Welnovio.Security
{
    /// <summary>
    /// Specifies the persistence of the credential.
    /// </summary>
    public enum CredentialPersistence
    {
        /// <summary>
        /// The credential persists on the logon session of the calling process,
        /// for this user on any number of Remote Desktop Services sessions.
        /// </summary>
        Enterprise = 3,
        /// <summary>
        /// The credential persists on the logon session of the calling process,
        /// for this user on this computer only.
        /// </summary>
        LocalComputer = 2,
        /// <summary>
        /// Data is persistent until the user ends their Windows login session.
        /// </summary>
        Session = 1,
        /// <summary>
        /// None
        /// </summary>
        None = 0,
    }

    /// <summary>
    /// Specifies the type of the credential
    /// </summary>
    public enum CredentialType
    {
        /// <summary>
        /// Like domain password credentials, but visible to other applications.
        /// </summary>
        DomainVisiblePassword = 4,
        /// <summary>
        /// Certificate.
        /// </summary>
        DomainCertificate = 3,
        /// <summary>
        /// Domain password
        /// </summary>
        DomainPassword = 2,
        /// <summary>
        /// None
        /// </summary>
        None = 0,
        /// <summary>
        /// Generic credential.
        /// </summary>
        Generic = 1,
    }
}
