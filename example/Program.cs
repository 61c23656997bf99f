// Loads a settings file (args[0]), creates, updates and hands on the settings, and saves them to args[1].
using AgentModel;
using AgentModel.Implementations;
using FunctionalProgramming;
using SvgVisualization.Application;
using SvgVisualization.Application.Domain.VisualizationSettings;
using SvgVisualization.Application.Messages;
using SvgVisualization.DAL;

// Exceptions sent to this agent are printed by message only; the repository and the serializer
// both report to it.
var errors = new Agent<Exception>(ex => Print("error", ex.Message));
var eventStore = new InMemoryEventStore();
var repository = new VisualizationSettingsRepository(errors, eventStore);
var serializer = new VisualizationSettingsSerializer(new FileSystemService(), eventStore, errors,
    new Agent<LogMessage>(log => Print("log", log.Text)));
// A fresh component id: Deserialize puts it on the loaded snapshot, and the update and serialize
// steps below look the settings up by it.
var componentUId = Guid.NewGuid();

// Ask yields a Result; Match unwraps the snapshot or rethrows the stored exception, so a file that
// cannot be read ends the program.
var loaded = (await serializer.Ask<Result<VisualizationSettingsSnapshot>>(
        new Deserialize(args[0], componentUId, VisualizationCapabilities.Web | VisualizationCapabilities.Embedded)))
    .Match(snapshot => snapshot, ex => throw ex);
await Print("Deserialize", $"web start screen {loaded.WebStartScreen.ScreenName}, version {loaded.Version}");

Task Failed() => Print("OnFailure", "");
await repository.Send(new CreateVisualizationSettings(new VisualizationSettings(loaded),
    snapshot => Print("CreateVisualizationSettings", $"version {snapshot.Version}"), Failed));
// The update only changes the start screen; the repository tests expect the stored version to rise
// by one with it, for example from 3 to 4.
await repository.Send(new UpdateVisualizationSettingsByComponentUId(componentUId,
    settings => settings.WebStartScreen = new WebStartScreen("Alarms"),
    _ => Print("UpdateVisualizationSettingsByComponentUId", "updated"), Failed));
// The found snapshot is copied with args[1] as its file name, so the write goes to the output
// path, not to the file that was read; an empty option prints "no settings" instead.
await repository.Send(new SerializeSettings(componentUId, found => found
    .Map(snapshot => serializer.Send(new SerializeVisualizationSettings(
        new VisualizationSettingsSnapshot(snapshot.UniqueId, snapshot.ComponentUId, snapshot.VisualizationCapabilities,
            snapshot.WebStartScreen, snapshot.EmbeddedStartScreen, args[1], snapshot.Version),
        _ => Print("SerializeVisualizationSettings", $"saved version {snapshot.Version} to {args[1]}"), Failed)))
    .GetOrElse(() => Print("SerializeSettings", "no settings")), Failed));

Console.WriteLine(File.ReadAllText(args[1]));

// Returns a completed task so it can serve directly as the asynchronous callbacks the messages
// take.
static Task Print(string step, string text)
{
    Console.WriteLine($"{step}: {text}");
    return Task.CompletedTask;
}
