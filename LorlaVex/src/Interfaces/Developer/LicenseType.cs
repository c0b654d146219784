namespace LorlaVex.Interfaces.Developer
{
    /// <summary>
    /// The kind of a licence, as the license_type element of a licence file names it.
    /// </summary>
    public enum LicenseType
    {
        /// <summary>
        /// No licence.
        /// </summary>
        None = 0,

        /// <summary>
        /// A licence that runs until its expiration date.
        /// </summary>
        Evaluation,

        /// <summary>
        /// A licence bound to one machine's identity.
        /// </summary>
        NodeLocked,

        /// <summary>
        /// A licence held on a hardware token.
        /// </summary>
        Token
    }
}
