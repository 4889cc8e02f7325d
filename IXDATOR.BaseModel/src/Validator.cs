/*
 * Checks every changed object in a session and decides which rule findings stay stored on objects.
 * For each object, the built-in mandatory checks and the environment's optional object validator
 * both run. Error findings go into the returned map, keyed by object id, and info and warning
 * findings are queued. The queued findings are written back as Validation objects only when no
 * object has an error, so a failing run leaves stored findings as they were. Validation objects
 * are skipped, so the findings written here are not checked in turn.
 */
using IXDATOR.BaseModel;
using IXDATOR.BaseModel.Entities;
using IXDATOR.BaseModel.Values;
using IXDATOR.Data;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;
using IXDATOR.Data.PluginInterfaces;

namespace IXDATOR.BaseModel;
internal static class Validator
{
  /// <summary>
  /// Returns an empty map when nothing changed or nothing failed; each entry holds all errors for
  /// one object.
  /// </summary>
  public static Dictionary<Guid, ValidationError[]> ValidateChangesInSession(DbSession session)
  {
    if (!session.HasChanges())
      return [];

    IObjectValidator? objectValidator = session.DbEnvironment.Validators;
    Dictionary<Guid, ValidationError[]> result = [];
    List<ValidationError> errorsOfChangedObj = [];
    List<ValidationMessage> findings = [];
    List<(RootEntity Obj, List<ValidationMessage> Findings)> reconcileQueue = [];
    foreach (Guid objId in session.EnumerateChangedObjs())
    {
      if (!session.TryGetObjFromGuid(objId, out RootEntity obj) 
      || session.GetTypId(objId) == Validation.TypId)
        continue;
      ValidateObj(obj, errorsOfChangedObj);
      if (objectValidator is not null)
      {
        // findings is shared by all objects, so it must be cleared before each validator call.
        findings.Clear();
        objectValidator.Validate(session, objId, findings);
        List<ValidationMessage> toPersist = [];
        foreach (ValidationMessage message in findings)
        {
          if (message.Severity == Severity.Error)
          {
            errorsOfChangedObj.Add(
              new()
              {
                ObjId = objId,
                ValidationMessage = message
              });
          }
          else
          {
            toPersist.Add(message);
          }
        }
        // The object is queued even when toPersist is empty, so that Reconcile removes findings it
        // no longer has.
        reconcileQueue.Add((obj, toPersist));
      }
      // errorsOfChangedObj is also reused, so it is copied to an array before it is cleared.
      if (errorsOfChangedObj.Count > 0)
      {
        result.Add(objId, errorsOfChangedObj.ToArray());
        errorsOfChangedObj.Clear();
      }
    }
    if (result.Count == 0)
    {
      foreach ((RootEntity obj, List<ValidationMessage> toPersist) in reconcileQueue)
      {
        Reconcile(session, obj, toPersist);
      }
    }
    return result;
  }
  /// <summary>
  /// Makes the object's stored Validation objects match the findings, keyed by rule code and field
  /// id text. Matching objects are updated in place, new findings are created, and stored objects
  /// with no finding are deleted.
  /// </summary>
  private static void Reconcile(
      DbSession session,
      RootEntity obj,
      List<ValidationMessage> findings)
  {
    Dictionary<(string RuleCode, string FieldGuid), Validation> existed = [];
    foreach (Validation validation in obj.Validations)
    {
      // If several stored findings share a key, the first one found is kept and the others are
      // deleted.
      if (!existed.TryAdd((validation.RuleCode, validation.FieldGuid), validation))
        session.DeleteObj(validation.ObjId);
    }

    HashSet<(string RuleCode, string FieldGuid)> covered = [];
    foreach (ValidationMessage message in findings)
    {
      (string RuleCode, string FieldGuid) key = (message.RuleCode, message.FieldGuid?.ToString() ?? "");
      // Only the first finding for each key counts; later duplicates are dropped.
      if (!covered.Add(key))
        continue;
      Validation.SeverityEnum severity = ToSeverityEnum(message.Severity);
      if (existed.Remove(key, out Validation existing))
      {
        // Each property is assigned only when it differs, so an unchanged finding causes no write.
        if (existing.Message != message.Message)
          existing.Message = message.Message;
        if (existing.Severity != severity)
          existing.Severity = severity;
        continue;
      }
      // The new Validation is created in the session and linked to obj through Obj.
      Validation v = new(session)
      {
        Obj = obj,
        RuleCode = key.RuleCode,
        FieldGuid = key.FieldGuid,
        Message = message.Message,
        Severity = severity
      };
    }

    // Whatever is left in existed had no matching finding in this run.
    foreach (Validation v in existed.Values)
      session.DeleteObj(v.ObjId);
  }

  /// <summary>
  /// Any other severity falls back to Info.
  /// </summary>
  private static Validation.SeverityEnum ToSeverityEnum(Severity severity) => severity switch
  {
    Severity.Info => Validation.SeverityEnum.Info,
    Severity.Warning => Validation.SeverityEnum.Warning,
    Severity.Error => Validation.SeverityEnum.Error,
    _ => Validation.SeverityEnum.Info,
  };

  /// <summary>
  /// Adds a BaseModel.Mandatory error for each mandatory field left empty: a string field that
  /// reads as an empty string, a DateTime field equal to default(DateTime), or a single reference
  /// with no target. Other field types and reference kinds are not checked.
  /// </summary>
  private static void ValidateObj(RootEntity obj, List<ValidationError> errors)
  {
    void ReportError(string ruleCode, string message, Guid objId, Guid fldId)
    {
      errors.Add(
        new()
        {
          ObjId = objId,
          ValidationMessage = new()
          {
            FieldGuid = fldId,
            Message = message,
            Severity = Severity.Error,
            RuleCode = ruleCode,
          },
        }
      );
    }

    DbSession session = obj.DbSession;
    Guid typId = session.GetTypId(obj.ObjId);
    EntityDefinition entity = session.ModelCollection.GetById<EntityDefinition>(typId);
    foreach (FieldDefinition fld in entity.FieldDefinitions)
    {
      if (!fld.IsMandatory)
        continue;
      if (fld.FieldType.Is(BuiltInFieldTypeRefs.String))
      {
        if (session.GetStringFldValue(obj.ObjId, fld.Id) == "")
          ReportError("BaseModel.Mandatory", fld.Name + " is mandatory", obj.ObjId, fld.Id);
      }
      else if (fld.FieldType.Is(BuiltInFieldTypeRefs.DateTime))
      {
        // An unset DateTime field reads back as default(DateTime), so an unset field and a field
        // explicitly set to that value both fail.
        if (session.GetDateTimeFldValue(obj.ObjId, fld.Id) == default)
          ReportError("BaseModel.Mandatory", fld.Name + " is mandatory", obj.ObjId, fld.Id);
      }
    }
    foreach (ReferenceField fld in entity.ReferenceFields)
    {
      // Only RefType.SingleMandatory references must have a target.
      if (fld.RefType == RefType.SingleMandatory)
      {
        if (session.GetSingleAsoValue(obj.ObjId, fld.Id) is null)
          ReportError("BaseModel.Mandatory", fld.Name + " is mandatory", obj.ObjId, fld.Id);
      }
    }
  }
}
