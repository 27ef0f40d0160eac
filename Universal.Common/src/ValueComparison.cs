namespace Universal.Common
{
    /// <summary>
    /// Specifies how values are compared.
    /// </summary>
    public enum ValueComparison
    {
        /// <summary>
        /// With no explicit values, CompareType is 0 and IgnoreType is 1.
        /// </summary>
        CompareType,

        IgnoreType
    }
}
