/*
 * Persists visualization settings snapshots as indented JSON files and reads them back, working as
 * an agent. A SerializeVisualizationSettings message creates the target directory when needed,
 * writes the stored fields through the file system service, then appends the snapshot to the event
 * store before calling the command's success callback. A Deserialize ask opens the named file,
 * reads the stored fields and builds a new snapshot, replying with a Result. The private store
 * model is the only shape written to or read from disk.
 */
using AgentModel;
using AgentModel.Contract;
using AgentModel.Implementations;
using AgentModel.Messages.EventStore;
using FunctionalProgramming;
using SvgVisualization.Application;
using SvgVisualization.Application.Domain.VisualizationSettings;
using SvgVisualization.Application.Messages;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

namespace SvgVisualization.DAL;

internal sealed class VisualizationSettingsSerializer
    : BaseReplyAgent<ISerializerMessage>
{
    private readonly IFileSystemService _fileSystemService;
    private readonly IAgent<Exception> _errorHandler;
    private readonly IEventStore _eventStore;

    private readonly JsonSerializerOptions _options = new()
    {
        AllowTrailingCommas = true,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All)
    };

    public VisualizationSettingsSerializer(
        IFileSystemService fileSystemService,
        IEventStore eventStore,
        IAgent<Exception> errorHandler,
        IAgent<LogMessage> logAgent)
        : base(errorHandler, logAgent)
    {
        _fileSystemService = fileSystemService;
        _eventStore = eventStore;
        _errorHandler = errorHandler;
        // Serialization is fire-and-forget and reports through the command's callbacks, while
        // deserialization is an ask whose reply is a Result.
        RegisterHandler<SerializeVisualizationSettings>(Handle);
        RegisterAskHandler<Deserialize, Result<VisualizationSettingsSnapshot>>(HandleAsk);
    }

    /// <summary>
    /// Anything thrown while running Serialize that escapes its inner TryCatch goes to OnFailure
    /// only, without reaching the error handler.
    /// </summary>
    private Task Handle(SerializeVisualizationSettings command) =>
        Prelude.TryCatch(() => Serialize(command))
            .MatchError(_ => command.OnFailure());

    /// <summary>
    /// The event store append runs only after the file write succeeds, using the snapshot's
    /// UniqueId string as the stream name. OnSuccess runs only after that append. A failed write
    /// goes to the error handler and then to OnFailure.
    /// </summary>
    private Task Serialize(SerializeVisualizationSettings command)
        => Prelude.TryCatch(() =>
               {
                   // For a bare name such as "settings.json", GetDirectoryName returns an empty
                   // string, and for a root path it returns null, so no directory is created in
                   // either case.
                   var directory = Path.GetDirectoryName(command.Snapshot.FileName);
                   if (!string.IsNullOrEmpty(directory))
                   {
                       _fileSystemService.CreateDirectoryIfNotExist(directory);
                   }

                   // FileMode.Create truncates an existing file, so a shorter JSON body leaves no
                   // bytes of the old content behind. Only the two screen names and the rotation
                   // angle are written.
                   return _fileSystemService.Execute(stream =>
                                                         JsonSerializer.SerializeAsync(
                                                             stream,
                                                             VisualizationSettingsStoreModel.From(command.Snapshot),
                                                             _options),
                                                     command.Snapshot.FileName,
                                                     new FileStreamOptions
                                                     {
                                                         Mode = FileMode.Create,
                                                         Access = FileAccess.Write,
                                                         Options = FileOptions.Asynchronous
                                                     });
               })
           .Match(_ => _eventStore
                      .Send(new AppendSnapshotToStream(command.Snapshot.UniqueId.ToString(),
                                                       command.Snapshot))
                      .Then(() => command.OnSuccess(Unit.Default)),
                  ex => _errorHandler
                      .Send(ex)
                      .Then(command.OnFailure));

    /// <summary>
    /// FileMode.Open fails instead of creating the file when the path does not exist. A JSON
    /// literal null deserializes to a null model, which DeserializeSettings turns into an
    /// InvalidOperationException.
    /// </summary>
    private Task<Result<VisualizationSettingsSnapshot>> HandleAsk(Deserialize command) =>
        Prelude.TryCatch(() => _fileSystemService
                               .Execute(stream => DeserializeSettings(stream, command),
                                        command.FileName,
                                        new FileStreamOptions
                                        {
                                            Mode = FileMode.Open,
                                            Access = FileAccess.Read,
                                            Options = FileOptions.Asynchronous
                                        }));

    /// <summary>
    /// Deserialization produces a snapshot with a fresh UniqueId and a Version of 0, so loading the
    /// same file twice yields two distinct identities. Only the start-screen names and rotation
    /// angle come from the file, while the component id, capabilities and file name come from the
    /// request.
    /// </summary>
    private Task<VisualizationSettingsSnapshot> DeserializeSettings(Stream stream, Deserialize command) =>
        JsonSerializer.DeserializeAsync<VisualizationSettingsStoreModel>(stream, _options)
                      .AsTask()
                      .Then(storeModel => storeModel
                                          .AsOption()
                                          .GetOrElse(() => throw new InvalidOperationException()))
                      .Then(storeModel => new VisualizationSettingsSnapshot(
                                uniqueId: Guid.NewGuid(),
                                componentUId: command.ComponentUId,
                                visualizationCapabilities: command.VisualizationCapabilities,
                                webStartScreen: new WebStartScreen(storeModel.WebStartScreenName),
                                embeddedStartScreen: new EmbeddedStartScreen(storeModel.EmbeddedStartScreenRotateAngle,
                                    storeModel.EmbeddedStartScreenName),
                                fileName: command.FileName,
                                version: 0));

    private sealed class VisualizationSettingsStoreModel
    {
        public string WebStartScreenName { get; init; }
        public string EmbeddedStartScreenName { get; init; }
        public int EmbeddedStartScreenRotateAngle { get; init; }

        /// <summary>
        /// JsonSerializer uses this public parameterless constructor with the init setters. The
        /// names start as empty strings, so a document missing those properties still yields
        /// non-null names, and the angle stays 0.
        /// </summary>
        public VisualizationSettingsStoreModel()
        {
            WebStartScreenName = string.Empty;
            EmbeddedStartScreenName = string.Empty;
        }

        /// <summary>
        /// Only From calls this constructor. Deserialization does not use it.
        /// </summary>
        private VisualizationSettingsStoreModel(
            string webStartScreenName,
            string embeddedStartScreenName,
            int embeddedStartScreenRotateAngle)
        {
            WebStartScreenName = webStartScreenName;
            EmbeddedStartScreenName = embeddedStartScreenName;
            EmbeddedStartScreenRotateAngle = embeddedStartScreenRotateAngle;
        }

        public static VisualizationSettingsStoreModel From(VisualizationSettingsSnapshot snapshot)
            => new(snapshot.WebStartScreen.ScreenName,
                snapshot.EmbeddedStartScreen.ScreenName,
                snapshot.EmbeddedStartScreen.RotationAngle);
    }
}
