/*
 * Registers validators found by scanning plugin assemblies and runs them against stored objects.
 * For each concrete type and each IValidator<T> it implements, Scan records an instance, the
 * interface's Validate method, T, and T's static TypId. Validate reads the object's TypId from the
 * session and selects every registration whose TypId equals it or names a base entity of it. For
 * each match it builds a T wrapping the object and collects the returned messages.
 */
using System.Reflection;
using IXDATOR.Data;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;
using IXDATOR.Data.PluginInterfaces;

namespace IXDATOR.Core.Plugins;

/// <summary>
/// The custom validators a loaded plugin declared, bound to the generated
/// entity type each one targets. The validate method is looked up by
/// reflection and invoked at the call site.
/// </summary>
public sealed class ValidatorRegistry
{
    /// <summary>
    /// There is one registration per validator interface, so a class implementing IValidator for
    /// two entity types yields two registrations, each with its own instance.
    /// </summary>
    private sealed class Registration
    {
        public required object Validator { get; init; }
        public required MethodInfo Validate { get; init; }
        public required Type EntityType { get; init; }
        public required Guid TypId { get; init; }
    }

    private readonly List<Registration> _registrations = [];

    public int Count => _registrations.Count;

    /// <summary>
    /// Finds every non-abstract class in the (shared) plugin assembly that
    /// implements <c>IValidator&lt;T&gt;</c> for some generated entity type
    /// and registers it. A validator whose target type has no <c>TypId</c> at
    /// all is a load failure.
    /// </summary>
    public void Scan(Assembly assembly, List<PluginDiagnostic> diagnostics, string pluginKey)
    {
        foreach (var type in SafeGetTypes(assembly, diagnostics, pluginKey))
        {
            if (type.IsAbstract || type.IsInterface)
                continue;

            // Each IValidator<T> the type implements is handled separately, and a type with none
            // falls through this loop.
            foreach (var iface in type.GetInterfaces())
            {
                if (!iface.IsGenericType || iface.GetGenericTypeDefinition() != typeof(IValidator<>))
                    continue;

                var entityType = iface.GetGenericArguments()[0];

                // A target without a public static Guid TypId property, for example a plain class,
                // is reported and that interface is skipped.
                if (!TryReadTypId(entityType, out var typId))
                {
                    diagnostics.Add(Diagnostic(
                        pluginKey,
                        $"'{type.FullName}' validates '{entityType.Name}', which has no TypId - it is not a generated entity."));

                    continue;
                }

                object instance;

                try
                {
                    instance = Activator.CreateInstance(type)!;
                }
                catch (Exception ex)
                {
                    diagnostics.Add(Diagnostic(pluginKey, $"Could not construct validator '{type.FullName}': {ex.Message}"));
                    continue;
                }

                if (instance is null)
                    continue;

                // Validate is taken from the closed interface type, so invoking it dispatches to
                // the class's implementation even when that implementation is explicit.
                _registrations.Add(new Registration
                {
                    Validator = instance,
                    Validate = iface.GetMethod("Validate")!,
                    EntityType = entityType,
                    TypId = typId
                });
            }
        }
    }

    /// <summary>
    /// Runs every registered validator that targets <paramref name="objId"/>'s
    /// type or one of its bases - <i>not</i> only exact-type matches, which is
    /// the entire reason this isn't a direct <c>Dictionary&lt;Type, List&gt;</c>
    /// lookup: the type to look up isn't known until the object is read.
    /// </summary>
    public void Validate(DbSession session, Guid objId, List<ValidationMessage> into)
    {
        var objTypId = session.GetTypId(objId);

        if (objTypId == Guid.Empty)
            return;

        // Registrations run in scan order. Each match gets a new entity object bound to the
        // session and objId, while the validator instance itself is shared across calls.
        foreach (var registration in _registrations)
        {
            if (!IsAssignable(session.ModelCollection, registration.TypId, objTypId))
                continue;

            var obj = (ITransactionObject)Activator.CreateInstance(registration.EntityType)!;
            obj.DbSession = session;
            obj.ObjId = objId;

            // A validator that returns null or a non-message sequence adds nothing. An exception
            // thrown by the validator surfaces wrapped in TargetInvocationException.
            if (registration.Validate.Invoke(registration.Validator, [obj]) is IEnumerable<ValidationMessage> messages)
                into.AddRange(messages);
        }
    }

    /// <summary>
    /// Exact match, or <paramref name="derivedTypId"/> names an entity that is
    /// a subtype of <paramref name="baseTypId"/>.
    /// </summary>
    private static bool IsAssignable(ModelCollection model, Guid baseTypId, Guid derivedTypId)
    {
        // Example: a validator for base entity B runs for an object of derived entity D, because
        // D's definition is a subtype of B. A validator for D never runs for a plain B object.
        if (baseTypId == derivedTypId)
            return true;

        return model.GetById<EntityDefinition>(derivedTypId).IsSubtypeOf(model.GetById<EntityDefinition>(baseTypId));
    }

    private static bool TryReadTypId(Type entityType, out Guid typId)
    {
        // Only a public static property named TypId whose value is a Guid qualifies; a field, or a
        // property of another type, does not.
        if (entityType.GetProperty("TypId", BindingFlags.Public | BindingFlags.Static)
            ?.GetValue(null) is Guid typIdValue)
        {
            typId = typIdValue;
            return true;
        }

        typId = Guid.Empty;
        return false;
    }

    private static IEnumerable<Type> SafeGetTypes(Assembly assembly, List<PluginDiagnostic> diagnostics, string pluginKey)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            diagnostics.Add(Diagnostic(pluginKey, $"Some types in '{assembly.GetName().Name}' could not be loaded: {ex.Message}"));
            // Null entries mark types that failed to load and are dropped, and the error is
            // recorded once per assembly.
            return ex.Types.Where(x => x is not null)!;
        }
    }

    /// <summary>
    /// Every diagnostic from this registry is an Error with no code and no source location.
    /// </summary>
    private static PluginDiagnostic Diagnostic(string pluginKey, string message) => new()
    {
        PluginKey = pluginKey,
        Severity = PluginDiagnosticSeverity.Error,
        Code = "",
        Message = message,
        FilePath = "",
        Line = 0,
        Character = 0
    };
}
