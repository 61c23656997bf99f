/*
 * Tests the repository agents by sending them messages and checking what reaches the recording
 * lists of a shared base class. AgentTest implements IEventStore itself, so a repository given
 * this logs its event-store commands into Commands, while the error handler fills Errors and
 * callbacks such as Hear and Failed append to Heard. Each RepositoryTests instance creates one
 * settings entry in its constructor, so Heard already holds that creation snapshot when a test
 * starts, which is why several tests skip one entry.
 */
using AgentModel;
using AgentModel.Contract;
using AgentModel.Implementations;
using AgentModel.Messages.EventStore;
using FunctionalProgramming;
using SvgVisualization.Application.Domain;
using SvgVisualization.Application.Domain.Screen;
using SvgVisualization.Application.Domain.VisualizationSettings;
using SvgVisualization.Application.Domain.WidgetTemplate;
using SvgVisualization.Application.Messages;

namespace SvgVisualization.DAL.Tests;

/// <summary>Records what reaches the event store, the error handler and the callbacks.</summary>
public abstract class AgentTest : IEventStore
{
    protected readonly List<EventStoreCommand> Commands = new();
    protected readonly List<Exception> Errors = new();
    protected readonly List<object> Heard = new();
    protected readonly Agent<Exception> ErrorHandler;
    /// <summary>
    /// A log that discards every message, for agents that demand one.
    /// </summary>
    protected readonly Agent<LogMessage> Log = new(_ => Task.CompletedTask);

    protected AgentTest() => ErrorHandler = new(ex =>
    {
        Errors.Add(ex);
        return Task.CompletedTask;
    });

    public Task Send(EventStoreCommand command)
    {
        Commands.Add(command);
        return Task.CompletedTask;
    }

    protected Task Hear<T>(T what)
    {
        Heard.Add(what!);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Records the plain string "failure", so a test tells failure from success by the last element
    /// of Heard.
    /// </summary>
    protected Task Failed() => Hear("failure");

    /// <summary>
    /// Reduces an option to its snapshot's UniqueId or to "none" when empty, so found and missing
    /// results compare as plain values.
    /// </summary>
    protected Task HearOption(Option<VisualizationSettingsSnapshot> found)
        => Hear(found.Map(s => (object)s.UniqueId).GetOrElse(() => "none"));

    /// <summary>
    /// Fixed values (version 3, web screen "Overview", embedded screen "Panel" at 90) with a new
    /// UniqueId on each call, which the tests on duplicates and on a second entry rely on.
    /// </summary>
    protected static VisualizationSettingsSnapshot Snapshot(Guid componentUId, string fileName = "settings.json") =>
        new(Guid.NewGuid(), componentUId, VisualizationCapabilities.Web, new WebStartScreen("Overview"),
            new EmbeddedStartScreen(90, "Panel"), fileName, 3);
}

public class RepositoryTests : AgentTest
{
    private readonly VisualizationSettingsRepository _repository;
    private readonly Guid _component = Guid.NewGuid();
    private readonly VisualizationSettingsSnapshot _snapshot;

    public RepositoryTests()
    {
        _repository = new(ErrorHandler, this);
        _snapshot = Snapshot(_component);
        // Wait blocks because a constructor cannot await; the entry must exist before any test
        // runs, and Hear stores its snapshot as Heard[0].
        _repository.Send(new CreateVisualizationSettings(new VisualizationSettings(_snapshot), Hear, Failed)).Wait();
    }

    private Task<Option<VisualizationSettings>> Load(Guid componentUId) =>
        _repository.Ask<Option<VisualizationSettings>>(new LoadVisualizationSettingsByComponentUid(componentUId));

    /// <summary>
    /// Maps a missing entry to null, so Assert.Null can check an emptied repository.
    /// </summary>
    private async Task<VisualizationSettings> Stored() => (await Load(_component)).GetOrElse(() => null!);

    [Fact]
    public async Task AddNewScreen_stores_and_a_duplicate_faults_to_the_error_handler()
    {
        var screens = new ScreenRepository(ErrorHandler, Log);
        var screen = new Screen(Guid.NewGuid());
        await screens.Send(new AddNewScreen(screen));
        // The second add of the same screen is expected both to fault the caller's task and to
        // reach the error handler, as the base agent reports an exception and then rethrows it.
        await Assert.ThrowsAsync<ArgumentException>(() => screens.Send(new AddNewScreen(screen)));
        Assert.IsType<ArgumentException>(Assert.Single(Errors));
    }

    [Fact]
    public async Task LoadAllWidgets_lists_added_templates_newest_first()
    {
        var widgets = new WidgetTemplateRepository(ErrorHandler);
        var first = new WidgetTemplate(new WidgetTemplateIdentifier("gauge"));
        var second = new WidgetTemplate(new WidgetTemplateIdentifier("trend"));
        await widgets.Send(new AddWidgetTemplate(first));
        await widgets.Send(new AddWidgetTemplate(second));
        // Added gauge then trend; the list is expected newest first, trend before gauge.
        Assert.Equal([second, first], await widgets.Ask<FList<WidgetTemplate>>(new LoadAllWidgets()));
    }

    [Fact]
    public async Task CreateVisualizationSettings_stores_the_snapshot_and_refuses_a_duplicate_UniqueId()
    {
        var created = Assert.IsType<VisualizationSettingsSnapshot>(Assert.Single(Heard));
        Assert.Equal((_snapshot.UniqueId, 3, "Overview"), (created.UniqueId, created.Version, created.WebStartScreen.ScreenName));

        var other = new VisualizationSettings(_snapshot);
        // Same UniqueId as the stored entry but version 7; the refused create must leave version 3
        // in place.
        other.Version = 7;
        await _repository.Send(new CreateVisualizationSettings(other, Hear, Failed));
        Assert.Single(Errors);
        Assert.Equal("failure", Heard[^1]);
        Assert.Equal(3, (await Stored()).Version);
    }

    [Fact]
    public async Task LoadVisualizationSettingsByComponentUid_finds_the_components_settings_only()
    {
        Assert.Equal(_snapshot.UniqueId, (await Load(_component)).Map(s => s.UniqueId).GetOrElse(Guid.NewGuid));
        Assert.Null((await Load(Guid.NewGuid())).GetOrElse(() => null!));
    }

    [Fact]
    public async Task UpdateVisualizationSettingsByComponentUId_applies_the_update_with_the_next_version()
    {
        await _repository.Send(new UpdateVisualizationSettingsByComponentUId(_component,
            s => s.WebStartScreen = new WebStartScreen("Alarms"), Hear, Failed));
        Assert.Equal(Unit.Default, Heard[^1]);
        // The stored version 3 is expected to become 4 along with the new start screen.
        Assert.Equal((4, "Alarms"), ((await Stored()).Version, (await Stored()).WebStartScreen.ScreenName));
    }

    [Fact]
    public async Task UpdateVisualizationSettingsByComponentUId_fails_for_an_unknown_component_or_a_throwing_update()
    {
        await _repository.Send(new UpdateVisualizationSettingsByComponentUId(Guid.NewGuid(), _ => { }, Hear, Failed));
        await _repository.Send(new UpdateVisualizationSettingsByComponentUId(_component, s =>
        {
            s.WebStartScreen = new WebStartScreen("Alarms");
            throw new InvalidOperationException("update");
        }, Hear, Failed));
        Assert.Equal(2, Errors.Count);
        // Skip(1) drops the constructor's snapshot; both the unknown component and the throwing
        // update must end in Failed.
        Assert.Equal(["failure", "failure"], Heard.Skip(1));
        var stored = await Stored();
        // The throwing update had already set "Alarms", yet the stored settings must still show
        // "Overview" and version 3.
        Assert.Equal((3, "Overview"), (stored.Version, stored.WebStartScreen.ScreenName));
    }

    [Fact]
    public async Task VerifyComponentVersion_succeeds_only_for_the_stored_version()
    {
        await _repository.Send(new VerifyComponentVersion(_component, 3, Hear, Failed));
        Assert.Equal(Unit.Default, Heard[^1]);
        await _repository.Send(new VerifyComponentVersion(_component, 4, Hear, Failed));
        Assert.Equal("failure", Heard[^1]);
        // A version mismatch fails quietly, without an error; an unknown component fails and is
        // also reported as an error.
        Assert.Empty(Errors);
        await _repository.Send(new VerifyComponentVersion(Guid.NewGuid(), 3, Hear, Failed));
        Assert.Equal("failure", Heard[^1]);
        Assert.Single(Errors);
    }

    [Fact]
    public async Task RemoveVisualizationSettingsByComponentUId_hands_on_the_removed_snapshot_then_an_empty_option()
    {
        await _repository.Send(new RemoveVisualizationSettingsByComponentUId(_component, HearOption, Failed));
        await _repository.Send(new RemoveVisualizationSettingsByComponentUId(_component, HearOption, Failed));
        // The first remove hands on the removed snapshot's UniqueId; the second finds nothing,
        // which is an empty option and not a failure.
        Assert.Equal([_snapshot.UniqueId, "none"], Heard.Skip(1));
        Assert.Empty(Errors);
    }

    [Fact]
    public async Task ResetRepository_removes_every_event_stream_before_clearing()
    {
        var second = Snapshot(Guid.NewGuid());
        await _repository.Send(new CreateVisualizationSettings(new VisualizationSettings(second), Hear, Failed));
        await _repository.Send(new ResetRepository(() => Hear("reset")));
        // Records compare by value, so this expects one RemoveEventStream per entry, keyed by
        // UniqueId text, in creation order.
        Assert.Equal([new RemoveEventStream(_snapshot.UniqueId.ToString()), new RemoveEventStream(second.UniqueId.ToString())],
            Commands);
        Assert.Equal("reset", Heard[^1]);
        // After the reset the constructor's entry is gone too, so Stored gives null.
        Assert.Null(await Stored());
    }

    [Fact]
    public async Task SerializeSettings_hands_on_the_components_snapshot_or_an_empty_option()
    {
        await _repository.Send(new SerializeSettings(_component, HearOption, Failed));
        await _repository.Send(new SerializeSettings(Guid.NewGuid(), HearOption, Failed));
        // A known component yields its snapshot's UniqueId and an unknown one "none", both through
        // OnSuccess.
        Assert.Equal([_snapshot.UniqueId, "none"], Heard.Skip(1));
    }
}
