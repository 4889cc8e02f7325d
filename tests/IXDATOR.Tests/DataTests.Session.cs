/*
 * Tests the database layer on a small model of its own. Folders have a Name, docs have a Title,
 * and one reference lets a folder hold many docs and a doc at most one folder. TextFieldType
 * stores all text as UTF-16. OpenEnvironment writes the model JSON into the test's folder and
 * opens a DbEnvironment on it. Each test then works through DbSession objects, checking commit and
 * drop on dispose, both sides of the reference, model edits kept across a reopen, and JSON dump
 * export and import.
 */
using System.Text;
using System.Text.Json;
using IXDATOR.Data;
using IXDATOR.Data.CoreModel;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;
using IXDATOR.Data.PluginInterfaces;
using Xunit;

namespace IXDATOR.Tests;

/// <summary>A field type storing text as UTF-16, for the test model.</summary>
public sealed class TextFieldType : IFieldType
{
    /// <summary>
    /// Empty, so this type adds no generated property code.
    /// </summary>
    public void GenerateProperty(SourceBuilder builder, string propertyName, bool readOnly) { }
    /// <summary>
    /// Encoding.Unicode is UTF-16 little-endian, so "Inbox" takes 10 bytes.
    /// </summary>
    public string ConvertToString(ReadOnlySpan<byte> value) => Encoding.Unicode.GetString(value);
    public void WriteJson(Utf8JsonWriter writer, ReadOnlySpan<byte> value) => writer.WriteStringValue(ConvertToString(value));
    public byte[] ReadJson(JsonElement value) => Encoding.Unicode.GetBytes(value.GetString()!);
    public int Compare(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b) => a.SequenceCompareTo(b);
}

public sealed partial class DataTests
{
    /// <summary>
    /// Fixed ids shared by the model JSON below and the assertions.
    /// </summary>
    private static readonly Guid Folder = new("00000000-0000-0000-0000-0000000000f0");
    private static readonly Guid Doc = new("00000000-0000-0000-0000-0000000000d0");
    private static readonly Guid FolderName = new("00000000-0000-0000-0000-0000000000f1");
    private static readonly Guid DocTitle = new("00000000-0000-0000-0000-0000000000d1");
    private static readonly Guid Docs = new("00000000-0000-0000-0000-0000000000f2");
    private static readonly Guid DocFolder = new("00000000-0000-0000-0000-0000000000d2");

    /// <summary>
    /// The $$ raw string keeps single braces as JSON and interpolates only {{...}}. The field type
    /// class is named by TextFieldType's full name, which is resolved from FieldTypeAssembly in
    /// OpenEnvironment. Docs sits on Test.Folder as Multiple, and its opposite, Folder, sits on
    /// Test.Doc as SingleOptional.
    /// </summary>
    private static readonly string ModelJsonText = $$"""
        {
          "Name": "Test", "Key": "Test", "Version": 1,
          "TypeDefinitions": [
            { "Id": "{{Folder}}", "Name": "Folder", "Key": "Folder",
              "FieldDefinitions": [ { "Id": "{{FolderName}}", "Name": "Name", "Key": "Name", "FieldTypeInfo": { "Ref": "Test.Text" } } ] },
            { "Id": "{{Doc}}", "Name": "Doc", "Key": "Doc",
              "FieldDefinitions": [ { "Id": "{{DocTitle}}", "Name": "Title", "Key": "Title", "FieldTypeInfo": { "Ref": "Test.Text" } } ] }
          ],
          "CustomFieldTypes": [ { "Key": "Text", "Name": "Text", "FieldSize": "Dynamic",
            "FieldTypeClass": { "FullyQualifiedName": "{{typeof(TextFieldType).FullName}}" }, "DefaultControl": "Test.TextControl" } ],
          "CustomControls": [ { "Key": "TextControl", "Id": "00000000-0000-0000-0000-0000000000c0",
            "ControlClass": { "FullyQualifiedName": "TextControl" }, "SupportedFieldTypes": [ "Test.Text" ] } ],
          "References": [ { "Id": "00000000-0000-0000-0000-0000000000e0",
            "Source": { "Id": "{{Docs}}", "Name": "Docs", "Key": "Docs", "EntityRef": "Test.Folder", "RefType": "Multiple" },
            "Target": { "Id": "{{DocFolder}}", "Name": "Folder", "Key": "Folder", "EntityRef": "Test.Doc", "RefType": "SingleOptional" } } ]
        }
        """;

    private DbEnvironment OpenEnvironment()
    {
        var modelFile = Path.Combine(_folder, "test.json");
        // Written only when missing, so a second open in the same test reads the same file, while
        // the database itself lives in the db subfolder.
        if (!File.Exists(modelFile))
            File.WriteAllText(modelFile, ModelJsonText);
        return new DbEnvironment(new DbSetup
        {
            Path = Path.Combine(_folder, "db"),
            ModelFilePaths = [modelFile],
            FieldTypeAssembly = typeof(TextFieldType).Assembly,
        });
    }

    /// <summary>
    /// Gives "" for an object without a value, as the rollback test shows.
    /// </summary>
    private static string Text(DbSession session, Guid objId, Guid fldId) => session.GetFldValueAsString(objId, fldId);

    [Fact]
    public void CommittedObjectIsReadBackInANewSession()
    {
        using var environment = OpenEnvironment();
        Guid folder;
        using (var session = new DbSession(environment))
        {
            folder = session.CreateObj(Folder);
            session.SetFldValue(folder, FolderName, Encoding.Unicode.GetBytes("Inbox"));
            // The object counts as new until Commit, after which the session holds no changes.
            Assert.True(session.IsNew(folder));
            session.Commit();
            Assert.False(session.HasChanges());
        }

        using var reader = new DbSession(environment);
        Assert.Equal(Folder, reader.GetTypId(folder));
        Assert.Equal("Inbox", Text(reader, folder, FolderName));
        // EnumerateObjs yields (object id, type id) pairs; the committed folder is the only
        // object.
        Assert.Equal([(folder, Folder)], reader.EnumerateObjs().ToArray());
    }

    [Fact]
    public void UncommittedChangeIsNotSeenElsewhereAndIsDroppedOnDispose()
    {
        using var environment = OpenEnvironment();
        Guid folder;
        using (var session = new DbSession(environment))
        {
            folder = session.CreateObj(Folder);
            session.SetFldValue(folder, FolderName, Encoding.Unicode.GetBytes("Draft"));
            // The uncommitted folder already counts as a changed object in its own session.
            Assert.Equal([folder], session.EnumerateChangedObjs().ToArray());

            using var other = new DbSession(environment);
            // Another session sees Guid.Empty as the type of an object it cannot see.
            Assert.Equal(Guid.Empty, other.GetTypId(folder));
        }

        using var later = new DbSession(environment);
        Assert.Equal(Guid.Empty, later.GetTypId(folder));
        Assert.Equal("", Text(later, folder, FolderName));
    }

    [Fact]
    public void ReferenceIsSeenFromBothSidesAndASingleSideIsReplaced()
    {
        using var environment = OpenEnvironment();
        using var session = new DbSession(environment);
        var inbox = session.CreateObj(Folder);
        var archive = session.CreateObj(Folder);
        var doc = session.CreateObj(Doc);

        // A link names both sides: the folder's Docs field and the doc's Folder field.
        Assert.True(session.LinkAso(inbox, Docs, doc, DocFolder));
        Assert.Equal([doc], session.EnumerateAso(inbox, Docs).Select(x => x.ObjId).ToArray());
        Assert.Equal(inbox, session.GetSingleAsoValue(doc, DocFolder));

        // The doc's side holds one folder: linking it elsewhere unlinks the first.
        session.SetSingleAso(doc, DocFolder, archive, Docs);
        Assert.Equal(0, session.GetAsoCount(inbox, Docs));
        Assert.Equal([doc], session.EnumerateAso(archive, Docs).Select(x => x.ObjId).ToArray());

        // After the commit, deleting the doc also empties the archive's Docs side.
        session.Commit();
        session.DeleteObj(doc);
        Assert.Equal(0, session.GetAsoCount(archive, Docs));
    }

    [Fact]
    public void ModelLoadsFromJsonAndAnEditIsStoredAndReadBack()
    {
        using (var environment = OpenEnvironment())
        {
            var folder = environment.ModelCollection.GetById<EntityDefinition>(Folder);
            // FullKey joins the model key and the entity key.
            Assert.Equal("Test.Folder", folder.FullKey);
            Assert.Equal([Docs], folder.GetAllReferenceFields().Select(x => x.Id).ToArray());
            // OtherRefType gives the opposite side's kind: Docs faces the doc's single optional
            // Folder.
            Assert.Equal(RefType.SingleOptional, environment.ModelCollection.GetById<ReferenceField>(Docs).OtherRefType);

            var model = environment.ModelCollection.Sources.Single(x => x.Key == "Test");
            var edited = environment.ModelCollection.WithModel(model.WithField(FolderName, f => f with { Name = "Label" }));
            // WithField and WithModel return edited copies. The first open reports version 1, so
            // this saves version 2, which the reopened environment reports. It reads the stored
            // model, not the unchanged JSON file.
            ModelStore.Save(environment, edited, environment.ModelVersion + 1);
        }

        using var reopened = OpenEnvironment();
        Assert.Equal("Label", reopened.ModelCollection.GetById<FieldDefinition>(FolderName).Name);
        Assert.Equal(2, reopened.ModelVersion);
    }

    [Fact]
    public void JsonDumpExportsAndImportsTheSameObjectsAndReportsABadField()
    {
        using var environment = OpenEnvironment();
        string dump;
        Guid folder, doc;
        using (var session = new DbSession(environment))
        {
            folder = session.CreateObj(Folder);
            doc = session.CreateObj(Doc);
            session.SetFldValue(folder, FolderName, Encoding.Unicode.GetBytes("Inbox"));
            session.SetFldValue(doc, DocTitle, Encoding.Unicode.GetBytes("Notes"));
            session.LinkAso(folder, Docs, doc, DocFolder);
            // The export comes from an uncommitted session that is then disposed, so the import
            // below creates both objects anew, keeping their ids.
            dump = JsonDump.ExportAll(session);
        }

        using (var session = new DbSession(environment))
        {
            var result = JsonDump.Import(session, dump);
            Assert.Empty(result.Issues);
            Assert.Equal(new[] { folder, doc }.Order(), result.Created.Order());
            Assert.Equal("Notes", Text(session, doc, DocTitle));
            Assert.Equal(folder, session.GetSingleAsoValue(doc, DocFolder));
        }

        using (var session = new DbSession(environment))
        {
            // Replacing the Title's JSON string with the number 42 leaves one Error issue, keyed
            // by the doc's entity and field full keys.
            var bad = dump.Replace("\"Notes\"", "42");
            var issue = Assert.Single(JsonDump.Import(session, bad).Issues);
            Assert.Equal((JsonDumpIssueSeverity.Error, doc, "Test.Doc:Test.Title"), (issue.Severity, issue.ObjId, issue.Key));
        }
    }
}
