/*
 * Immutable record of a database version together with an application name and version, all set
 * once by the constructor and exposed through read-only properties.
 */
namespace Shared.Storage.DatabaseVersioning
{
  public class DatabaseLastUseDetails
  {
    #region Constructors

    public DatabaseLastUseDetails(string databaseVersion, string applicationName, string applicationVersion)
    {
      DatabaseVersion = databaseVersion;
      ApplicationName = applicationName;
      ApplicationVersion = applicationVersion;
    }

    #endregion

    #region Properties

    public string DatabaseVersion { get; }
    public string ApplicationName { get; }
    public string ApplicationVersion { get; }

    #endregion
  }
}
