namespace SSISTransferLoginsTask
{
    /// <summary>
    /// Type of Loogin Tranfer
    /// </summary>
    public enum LoginsTransferred
    {
        AllLogins,
        SelectedLogins,
        SelectedDatabases
    }

}
