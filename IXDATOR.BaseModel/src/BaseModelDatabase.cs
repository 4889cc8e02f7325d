/*
 * The client's local copy of a project: an empty LightningDB environment in a folder of its own
 * under the temp folder, run with the given model. Objects come into it from the server.
 */
using IXDATOR.Data;
using IXDATOR.Data.Model;

namespace IXDATOR.BaseModel;

internal static class BaseModelDatabase
{
  public static DbEnvironment CreateEmptyClientDb(ModelCollection modelCollection)
  {
    return new DbEnvironment(new DbSetup
    {
      Path = Path.Combine(Path.GetTempPath(), "ixdator-client", Guid.NewGuid().ToString()),
      FieldTypeAssembly = BaseModelPlugin.Assembly,
    }, modelCollection);
  }
}
