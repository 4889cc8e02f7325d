/*
 * Checks the base model that BaseModelPlugin embeds, along with the validator and several field
 * types. Every test that needs a database opens one through OpenEnvironment in a temporary folder
 * owned by the test class instance. xUnit builds a new instance for each test, so no two tests
 * share data, and Dispose removes the folder afterwards. The reflection test matches the entity
 * classes, by their TypId and nested Fields constants, against the loaded model. The validation
 * tests change the model or the environment's validators and then read what
 * Validator.ValidateChangesInSession returns and stores. The rest check JSON round trips and the
 * byte order of index keys.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Text.Json;
using IXDATOR.BaseModel;
using IXDATOR.BaseModel.Entities;
using IXDATOR.BaseModel.FieldTypes;
using IXDATOR.BaseModel.Values;
using IXDATOR.Data;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;
using IXDATOR.Data.PluginInterfaces;
using Xunit;
using File = IXDATOR.BaseModel.Entities.File;

namespace IXDATOR.Tests;

public sealed class BaseModelTests : IDisposable
{
    /// <summary>
    /// One folder per instance, so each test gets a fresh, empty database path.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("ixdator-basemodel-").FullName;

    /// <summary>
    /// The delete is recursive; every test disposes its environment through using before this runs.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>The base model, read through BaseModelPlugin as the client reads it, over a new database.</summary>
    internal static DbEnvironment OpenEnvironment(string folder, Func<ModelCollection, ModelCollection>? edit = null)
    {
        // Field type classes are resolved from the plugin's own assembly. The optional edit is
        // applied to the collection before the environment opens, so a test can run on a changed
        // model, such as one with a mandatory field.
        var models = ModelCollection.Create(ImmutableArray.Create(BaseModelPlugin.ReadModelDocument()), new AssemblyFieldTypeResolver(BaseModelPlugin.Assembly));
        return new DbEnvironment(new DbSetup { Path = folder }, edit == null ? models : edit(models));
    }

    /// <summary>
    /// The first test checks only the classes listed here.
    /// </summary>
    static readonly Type[] EntityTypes =
    [
        typeof(RootEntity), typeof(User), typeof(Setting), typeof(ObjectLayout), typeof(Plugin), typeof(Validation),
        typeof(FileSystemEntry), typeof(Folder), typeof(File), typeof(Bookmark),
    ];

    [Fact]
    public void EmbeddedBaseModelHoldsEveryEntityClassWithItsFieldsAndOptions()
    {
        using var environment = OpenEnvironment(_folder);
        var models = environment.ModelCollection;

        foreach (var type in EntityTypes)
        {
            // TypId is read as a static property by reflection; the null-forgiving operators make
            // a missing property throw, which fails the test.
            var typId = (Guid)type.GetProperty("TypId")!.GetValue(null)!;
            Assert.True(models.TryGetById(typId, out EntityDefinition entity), type.Name);
            Assert.Equal(type.Name, entity.Key);
            // Each public field of the nested Fields class is taken as a field id. IsSubtypeOf
            // lets a field be owned by a base entity of the class.
            foreach (var member in type.GetNestedType("Fields")!.GetFields())
            {
                var fieldId = (Guid)member.GetValue(null)!;
                Assert.True(models.TryGetById(fieldId, out IField field), $"{type.Name}.{member.Name}");
                Assert.Equal(member.Name, field.Key);
                Assert.True(entity.IsSubtypeOf(field.OwningEntity), $"{type.Name}.{member.Name} is on {field.OwningEntity.Key}");
            }
        }

        var kind = (EnumField)models.GetById<FieldDefinition>(ObjectLayout.Fields.Kind).FieldTypeInstance;
        // Option indexes follow the order in the model: Detail sits at 0 and Sidecar at 2.
        Assert.Equal(0, kind.GetOptionIdxFromId(ObjectLayout.KindEnum.Detail.Id));
        Assert.Equal(2, kind.GetOptionIdxFromId(ObjectLayout.KindEnum.Sidecar.Id));
        var severity = (EnumField)models.GetById<FieldDefinition>(Validation.Fields.Severity).FieldTypeInstance;
        // An enum value is stored as the bytes of its option's Guid; ConvertToString maps those
        // bytes back to the option's name.
        Assert.Equal("Warning", severity.ConvertToString(FieldJson.Bytes(Validation.SeverityEnum.Warning.Id)));
    }

    [Fact]
    public void MandatoryFieldLeftEmptyFailsValidationWithItsMessage()
    {
        // Only this test's model marks User.Name as mandatory, through a with-copy of the field
        // definition.
        using var environment = OpenEnvironment(_folder,
            models => models.WithUpdatedField(models.GetById<FieldDefinition>(User.Fields.Name), f => f with { IsMandatory = true }));
        using var session = new DbSession(environment);
        var user = new User(session);

        // Gives one entry per failing object (here only the new user), holding one error.
        var (objId, errors) = Assert.Single(Validator.ValidateChangesInSession(session));
        var error = Assert.Single(errors);
        Assert.Equal((user.ObjId, user.ObjId, User.Fields.Name), (objId, error.ObjId, error.ValidationMessage.FieldGuid));
        Assert.Equal(("Name is mandatory", "BaseModel.Mandatory", Severity.Error),
            (error.ValidationMessage.Message, error.ValidationMessage.RuleCode, error.ValidationMessage.Severity));

        // With a name set, the change validates with no entries.
        user.Name = "Ann";
        Assert.Empty(Validator.ValidateChangesInSession(session));
    }

    /// <summary>An object validator that finds the same messages on every object.</summary>
    private sealed class Findings(params ValidationMessage[] messages) : IObjectValidator
    {
        /// <summary>
        /// Ignores the session and object and appends the same messages for every object it is
        /// asked about.
        /// </summary>
        public void Validate(DbSession session, Guid objId, List<ValidationMessage> into) => into.AddRange(messages);
    }

    [Fact]
    public void WarningsAreStoredOnTheObjectUnlessAnObjectFails()
    {
        using var environment = OpenEnvironment(_folder);
        using var session = new DbSession(environment);
        var user = new User(session) { Name = "Ann" };
        ValidationMessage Warning(string message) => new() { RuleCode = "Short", Message = message, Severity = Severity.Warning };

        // A warning alone fails no object, so nothing is returned, but it is stored on the user as
        // a Validation with Warning severity.
        environment.Validators = new Findings(Warning("Name is short"));
        Assert.Empty(Validator.ValidateChangesInSession(session));
        Assert.Equal(("Name is short", Validation.SeverityEnum.Warning), user.Validations.Select(x => (x.Message, x.Severity)).Single());

        // An error keeps the stored findings as they were.
        environment.Validators = new Findings(Warning("Name is very short"), new ValidationMessage { RuleCode = "Bad", Message = "bad", Severity = Severity.Error });
        // With an error present, only the error comes back. The new warning is not stored and the
        // earlier one stays.
        Assert.Equal("bad", Assert.Single(Assert.Single(Validator.ValidateChangesInSession(session)).Value).ValidationMessage.Message);
        Assert.Equal("Name is short", user.Validations.Single().Message);

        environment.Validators = new Findings();
        // No findings clear the stored warnings.
        Assert.Empty(Validator.ValidateChangesInSession(session));
        Assert.Empty(user.Validations);
    }

    /// <summary>
    /// The writer is disposed before parsing because disposal flushes its output into the buffer.
    /// </summary>
    static byte[] JsonRoundTrip(IFieldType type, byte[] value)
    {
        var buffer = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            type.WriteJson(writer, value);
        }
        using var json = JsonDocument.Parse(buffer.WrittenMemory);
        return type.ReadJson(json.RootElement);
    }

    [Fact]
    public void MoneyTagsAndDateTimeRoundTripThroughTheirFieldTypes()
    {
        // Money is read back by reinterpreting the bytes as the struct; empty input round trips to
        // empty.
        var money = MemoryMarshal.Read<Money>(JsonRoundTrip(new MoneyField(),
            FieldJson.Bytes(new Money { Amount = -12.50m, Currency = new CurrencyCode("EUR") })));
        Assert.Equal(-12.50m, money.Amount);
        Assert.Equal("EUR", money.Currency.ToString());
        Assert.Empty(JsonRoundTrip(new MoneyField(), []));

        // The tags include a non-ASCII one and an empty one. ConvertToString joins them with ", ",
        // so the empty tag leaves a trailing ", ".
        var tags = TagsEncoding.Write(["red", "grün", ""]);
        Assert.Equal(tags, JsonRoundTrip(new TagsField(), tags));
        Assert.Equal("red, grün, ", new TagsField().ConvertToString(tags));

        // AddTicks(1234) checks that sub-second ticks survive the JSON form.
        var date = FieldJson.Bytes(new DateTime(2024, 2, 29, 13, 5, 7, DateTimeKind.Utc).AddTicks(1234));
        Assert.Equal(date, JsonRoundTrip(new DateTimeField(), date));
    }

    /// <summary>
    /// Writes each value into a buffer of IndexKeyLength bytes and requires every key to compare
    /// strictly greater, byte by byte, than the one before. Callers must pass distinct values in
    /// ascending order.
    /// </summary>
    static void AssertKeysAscending<T>(IRangeIndexedFieldType<T> type, params T[] ascending)
        where T : unmanaged, IComparable<T>
    {
        byte[]? previous = null;
        foreach (var value in ascending)
        {
            var key = new byte[type.IndexKeyLength];
            type.WriteIndexKey(value, key);
            Assert.True(previous == null || previous.AsSpan().SequenceCompareTo(key) < 0, $"key of {value}");
            previous = key;
        }
    }

    [Fact]
    public void IndexKeysSortInValueOrder()
    {
        // Covers both extremes and the sign boundary: the bytes for -1 must still sort below those
        // for 0.
        AssertKeysAscending(new IntegerField(), long.MinValue, -300, -1, 0, 1, 256, long.MaxValue);
        // Also covers values that differ only in scale, such as 0.001 and 0.01.
        AssertKeysAscending(new DecimalField(), decimal.MinValue, -2.5m, -0.01m, 0m, 0.001m, 0.01m, 1.5m, 10m, decimal.MaxValue);
        AssertKeysAscending(new DateTimeField(), DateTime.MinValue, new DateTime(1999, 12, 31, 23, 59, 59), new DateTime(2000, 1, 1), DateTime.MaxValue);
    }
}
