namespace LorlaVex.Interfaces.Developer
{
    /// <summary>
    /// The vendor keys a licence file can be signed with.
    /// </summary>
    public enum LicenseKey
    {
        /// <summary>
        /// The key of the first vendor certificate.
        /// </summary>
        Moto,

        /// <summary>
        /// The key of the second vendor certificate.
        /// </summary>
        Mercury,

        /// <summary>
        /// Licences for products: another name for <see cref="Moto"/>.
        /// </summary>
        ProductKey = Moto,

        /// <summary>
        /// Licences for features: another name for <see cref="Mercury"/>.
        /// </summary>
        FeatureKey = Mercury
    }
}
