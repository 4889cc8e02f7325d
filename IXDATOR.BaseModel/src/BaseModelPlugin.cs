/*
 * Loads the built-in model definition once from the embedded resource named baseModel.json in this
 * assembly and gives every caller the same deserialized ModelData.
 */
using System.Reflection;
using IXDATOR.Data;
using IXDATOR.Data.Model;
using PerfTrace = IXDATOR.Data.PerfTrace;

namespace IXDATOR.BaseModel;

internal static class BaseModelPlugin
{
  public static readonly Assembly Assembly = typeof(FieldTypes.StringField).Assembly;

  /// <summary>
  /// Lazy delays the resource read until the first call, and its default thread-safe mode makes
  /// concurrent first callers share one result.
  /// </summary>
  private static readonly Lazy<ModelData> Document = new(() =>
  {
    using PerfTrace.BeginEventScope readFileTrace = PerfTrace.Systrace.BeginEvent("Read BaseModel json");
    using StreamReader reader = new(Assembly.GetManifestResourceStream("baseModel.json")!);

    return ModelJson.DeserializeModel(reader.ReadToEnd());
  });

  public static ModelData ReadModelDocument()
  {
    return Document.Value;
  }
}
