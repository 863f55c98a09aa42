namespace SSISTransferLoginsTask
{
    /// <summary>
    /// Type of Login Transfer
    /// </summary>
    public enum LoginsTransferred
    {
        /// <summary>
        /// Implicitly value 0, so an unset field of this type means AllLogins.
        /// </summary>
        AllLogins,
        SelectedLogins,
        SelectedDatabases
    }

}
