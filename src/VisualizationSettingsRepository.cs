/*
 * Holds visualization settings as snapshots in memory and serves them through message handlers
 * registered with the base agent. Each handler finds an entry by ComponentUId by scanning every
 * stored snapshot, and the entries are keyed by UniqueId. Most handlers send any failure to the
 * error handler and then call the message's OnFailure callback. Loads and updates turn a snapshot
 * back into a VisualizationSettings object, and writes store a new snapshot. A reset also removes
 * the matching streams in the event store.
 */
using System.Data;
using System.Text.Json;
using AgentModel;
using AgentModel.Contract;
using AgentModel.Implementations;
using AgentModel.Messages.EventStore;
using SvgVisualization.Application.Messages;

namespace SvgVisualization.DAL
{

    using SvgVisualization.Application.Domain.VisualizationSettings;
    using FunctionalProgramming;
    using static FunctionalProgramming.Prelude;

    internal sealed class VisualizationSettingsRepository
    : RepositoryAgent<VisualizationSettings, Guid>
    {

        private readonly IEventStore _eventStore;
        private readonly IAgent<Exception> _errorHandler;
        /// <summary>
        /// Keyed by UniqueId, but every lookup below matches on ComponentUId instead.
        /// </summary>
        private readonly Dictionary<Guid, VisualizationSettingsSnapshot> _visualizationSettings = new();

        public VisualizationSettingsRepository
            (IAgent<Exception> errorHandler, IEventStore eventStore, IAgent<LogMessage>? logAgent = null)
        : base(errorHandler, logAgent)
        {

            _errorHandler = errorHandler;
            _eventStore = eventStore;

            // The only handler that returns a value to the caller; all other handlers report back
            // through the message's callbacks.
            RegisterAskHandler<LoadVisualizationSettingsByComponentUid, Option<VisualizationSettings>>(Handle);
            RegisterHandler<VerifyComponentVersion>(Handle);
            RegisterHandler<CreateVisualizationSettings>(Handle);
            RegisterHandler<RemoveVisualizationSettingsByComponentUId>(Handle);
            RegisterHandler<UpdateVisualizationSettingsByComponentUId>(Handle);
            RegisterHandler<ResetRepository>(Handle);
            RegisterHandler<SerializeSettings>(Handle);
        }

        private Task Handle(RemoveVisualizationSettingsByComponentUId c)
        {
            return _visualizationSettings.Values
                                .SingleOrNone(settings => settings.ComponentUId == c.ComponentUId)
                                .Tap(found =>
                                {
                                    // The entry is removed inside Tap, before Match picks which
                                    // callback to run.
                                    found.Tap(settings => _visualizationSettings.Remove(settings.UniqueId));
                                })
                                .Match(c.OnSuccess, ex => _errorHandler
                                    .Send(ex)
                                    .Then(c.OnFailure)
                                );
        }

        private Task Handle(CreateVisualizationSettings c)
        {
            return
                Ok(c.Settings.CreateSnapshot())
                .SelectMany(snapshot => TryCatch(() => _visualizationSettings.Add(c.Settings.UniqueId, snapshot)),
                    (snapshot, unit) => snapshot).Map(snapshot => c.OnSuccess(snapshot).Pure(Unit.Default))
                .OnFailure(ex => _errorHandler
                    .Send(ex)
                    .Then(c.OnFailure));
        }

        private Option<VisualizationSettings> Handle(LoadVisualizationSettingsByComponentUid c)
        {
            return
                _visualizationSettings.Values.SingleOrDefault(settings => settings.ComponentUId == c.ComponentUId)
                    .AsOption()
                    .Map(snapshot => new VisualizationSettings(snapshot));
        }

        private Task Handle(VerifyComponentVersion c)
        {
            return _visualizationSettings.Values
                .SingleOrDefault(settings => settings.ComponentUId == c.ComponentUId)
                .AsOption()
                .ToResult()
                .Match(
                    snapshot => snapshot.Version == c.Version ? c.OnSuccess(Unit.Default) : c.OnFailure(),
                    ex => _errorHandler
                        .Send(ex)
                        .Then(c.OnFailure));
        }

        private Task Handle(UpdateVisualizationSettingsByComponentUId c)
        {
            bool SettingsToUpdateSelector(VisualizationSettingsSnapshot settings) => settings.ComponentUId == c.ComponentUId;

            Result<Unit> UpdateSettings((VisualizationSettingsSnapshot snapshot, VisualizationSettings settings) a)
            {
                void Try()
                {
                    c.Update(a.settings);
                }

                // An exception thrown by the caller's Update delegate becomes a failed Result and
                // skips the steps that store the change.
                return TryCatch(Try);
            }

            return _visualizationSettings.Values.SingleOrDefault(SettingsToUpdateSelector)
                .AsOption()
                .ToResult()
                .Select(snapshot => (snapshot, settings: new VisualizationSettings(snapshot)))
                .SelectMany(a => UpdateSettings(a), (a, unit) => (a, unit))
                .Select(data => (data.a.settings, updatedSnapshot: data.a.settings.CreateSnapshot(++data.a.settings.Version)))
                .Tap(tpl => _visualizationSettings[tpl.settings.UniqueId] = tpl.updatedSnapshot)
                .Map(_ => c.OnSuccess(Unit.Default).Pure(Unit.Default))
                .OnFailure(ex => _errorHandler
                    .Send(ex)
                    .Then(() => c.OnFailure()));
        }

        private Task Handle(ResetRepository command)
        {
            // Task.WhenAll enumerates the keys straight away and removes all their event streams
            // concurrently, and the map is cleared only after all of those removals finish.
            return Task.WhenAll(_visualizationSettings.Keys.Select(uniqueId =>
                    _eventStore.Send(new RemoveEventStream(uniqueId.ToString()))))
                .Then(_visualizationSettings.Clear)
                .Then(command.OnReset);
        }

        private Task Handle(SerializeSettings c)
        {
            // TryCatch catches the exception SingleOrDefault throws for duplicate ComponentUIds
            // and sends it to the error handler.
            return TryCatch(() => _visualizationSettings.Values.SingleOrDefault(settings => settings.ComponentUId == c.ComponentUId)
                            .AsOption())
                        .Map(c.OnSuccess)
                        .OnFailure(ex => _errorHandler
                                    .Send(ex)
                                    .Then(c.OnFailure));
        }

    }
}
