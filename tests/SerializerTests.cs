/*
 * Tests the settings serializer on the real file system inside a temp folder named by a fresh Guid
 * for each instance. The class stands in as event store, so snapshots the serializer appends land
 * in Commands. Writes are checked by their exact JSON text, reads by the snapshot fields built
 * from the file and from the Deserialize request.
 */
using AgentModel.Messages.EventStore;
using FunctionalProgramming;
using SvgVisualization.Application;
using SvgVisualization.Application.Domain.VisualizationSettings;
using SvgVisualization.Application.Messages;

namespace SvgVisualization.DAL.Tests;

public class SerializerTests : AgentTest
{
    private readonly VisualizationSettingsSerializer _serializer;
    /// <summary>
    /// The folder is not created here; the tests that need it create it, while the write test
    /// leaves it out to expect the serializer to create missing directories.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

    public SerializerTests() => _serializer = new(new FileSystemService(), this, ErrorHandler, Log);

    private Task<Result<VisualizationSettingsSnapshot>> Deserialize(string fileName, Guid componentUId) =>
        _serializer.Ask<Result<VisualizationSettingsSnapshot>>(
            new Deserialize(fileName, componentUId, VisualizationCapabilities.Embedded));

    [Fact]
    public async Task SerializeVisualizationSettings_writes_the_file_then_appends_the_snapshot()
    {
        var snapshot = Snapshot(Guid.NewGuid(), Path.Combine(_folder, "sub", "settings.json"));
        // The callback stores a copy of Commands taken at success time, so exactly one append in
        // it shows the append came before OnSuccess.
        await _serializer.Send(new SerializeVisualizationSettings(snapshot, u => Hear(Commands.ToList()), Failed));

        // Expected output: indented, three properties only, with no ids, version or capabilities.
        Assert.Equal("""
            {
              "WebStartScreenName": "Overview",
              "EmbeddedStartScreenName": "Panel",
              "EmbeddedStartScreenRotateAngle": 90
            }
            """, File.ReadAllText(snapshot.FileName));
        Assert.Equal(new AppendSnapshotToStream(snapshot.UniqueId.ToString(), snapshot),
            Assert.Single(Assert.IsType<List<EventStoreCommand>>(Assert.Single(Heard))));
    }

    [Fact]
    public async Task SerializeVisualizationSettings_reports_a_failed_write()
    {
        Directory.CreateDirectory(_folder);
        // The file name is the folder itself, so the write cannot open it; expected are one error,
        // only "failure" and no append.
        await _serializer.Send(new SerializeVisualizationSettings(Snapshot(Guid.NewGuid(), _folder), u => Hear(u), Failed));
        Assert.Single(Errors);
        Assert.Equal(["failure"], Heard);
        Assert.Empty(Commands);
    }

    [Fact]
    public async Task Deserialize_builds_a_fresh_snapshot_from_the_file_and_the_request()
    {
        Directory.CreateDirectory(_folder);
        var fileName = Path.Combine(_folder, "settings.json");
        // The JSON has a trailing comma and no embedded screen name; it must still load, with that
        // name as "" and version 0.
        File.WriteAllText(fileName, """{ "WebStartScreenName": "Alarms", "EmbeddedStartScreenRotateAngle": 180, }""");
        var componentUId = Guid.NewGuid();

        var snapshot = (await Deserialize(fileName, componentUId)).Match(s => s, ex => throw ex);
        Assert.Equal((componentUId, VisualizationCapabilities.Embedded, fileName, 0, "Alarms", "", 180),
            (snapshot.ComponentUId, snapshot.VisualizationCapabilities, snapshot.FileName, snapshot.Version,
                snapshot.WebStartScreen.ScreenName, snapshot.EmbeddedStartScreen.ScreenName,
                snapshot.EmbeddedStartScreen.RotationAngle));
        // Two reads of the same file must give different UniqueIds.
        Assert.NotEqual(snapshot.UniqueId, (await Deserialize(fileName, componentUId)).Match(s => s.UniqueId, ex => throw ex));
    }

    [Fact]
    public async Task Deserialize_fails_for_a_missing_file_or_a_json_null()
    {
        Directory.CreateDirectory(_folder);
        var nullFile = Path.Combine(_folder, "null.json");
        // The JSON text null parses to no object; like a missing file it must give a failed Result
        // rather than throw.
        File.WriteAllText(nullFile, "null");
        foreach (var fileName in new[] { Path.Combine(_folder, "missing.json"), nullFile })
        {
            Assert.True((await Deserialize(fileName, Guid.NewGuid())).Match(_ => false, _ => true));
        }
    }
}
