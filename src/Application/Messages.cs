/*
 * Defines the messages the repository and serializer agents handle. The settings commands carry
 * OnSuccess and OnFailure delegates, so their outcome comes back through those callbacks; the load
 * and Deserialize requests carry none and are answered through Ask.
 */
using FunctionalProgramming;
using SvgVisualization.Application.Domain.Screen;
using SvgVisualization.Application.Domain.VisualizationSettings;
using SvgVisualization.Application.Domain.WidgetTemplate;

namespace SvgVisualization.Application.Messages;

public sealed record AddNewScreen(Screen Screen);

public sealed record AddWidgetTemplate(WidgetTemplate Widget);

public sealed record LoadAllWidgets;

public sealed record LoadVisualizationSettingsByComponentUid(Guid ComponentUId);

public sealed record CreateVisualizationSettings(
    VisualizationSettings Settings, Func<VisualizationSettingsSnapshot, Task> OnSuccess, Func<Task> OnFailure);

/// <summary>
/// Update mutates the settings in place; the repository tests expect a throwing update to leave the
/// stored values unchanged.
/// </summary>
public sealed record UpdateVisualizationSettingsByComponentUId(
    Guid ComponentUId, Action<VisualizationSettings> Update, Func<Unit, Task> OnSuccess, Func<Task> OnFailure);

public sealed record VerifyComponentVersion(
    Guid ComponentUId, int Version, Func<Unit, Task> OnSuccess, Func<Task> OnFailure);

public sealed record RemoveVisualizationSettingsByComponentUId(
    Guid ComponentUId, Func<Option<VisualizationSettingsSnapshot>, Task> OnSuccess, Func<Task> OnFailure);

public sealed record ResetRepository(Func<Task> OnReset);

public sealed record SerializeSettings(
    Guid ComponentUId, Func<Option<VisualizationSettingsSnapshot>, Task> OnSuccess, Func<Task> OnFailure);

public interface ISerializerMessage;

public sealed record SerializeVisualizationSettings(
    VisualizationSettingsSnapshot Snapshot, Func<Unit, Task> OnSuccess, Func<Task> OnFailure) : ISerializerMessage;

/// <summary>
/// Per the serializer tests, the result's file name, component id and capabilities come from this
/// request, not from the file.
/// </summary>
public sealed record Deserialize(
    string FileName, Guid ComponentUId, VisualizationCapabilities VisualizationCapabilities) : ISerializerMessage;
