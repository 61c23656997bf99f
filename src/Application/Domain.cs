/*
 * Models what the visualization stores: small records name widget templates, screens and the web
 * and embedded start screens, and a flags enum lists capabilities. VisualizationSettingsSnapshot
 * is an unchanging capture of one settings state. VisualizationSettings is built from such a
 * snapshot, lets its version and start screens be changed in place, and turns its current state
 * back into a new snapshot.
 */
namespace SvgVisualization.Application.Domain
{
    public sealed record WidgetTemplateIdentifier(string Name);
}

namespace SvgVisualization.Application.Domain.WidgetTemplate
{
    public sealed record WidgetTemplate(WidgetTemplateIdentifier Identifier);
}

namespace SvgVisualization.Application.Domain.Screen
{
    public sealed record Screen(Guid UniqueId);
}

namespace SvgVisualization.Application.Domain.VisualizationSettings
{
    public sealed record WebStartScreen(string ScreenName);

    public sealed record EmbeddedStartScreen(int RotationAngle, string ScreenName);

    /// <summary>
    /// Values combine bitwise: Web | Embedded is 3, and None means no capability at all.
    /// </summary>
    [Flags]
    public enum VisualizationCapabilities
    {
        None = 0,
        Web = 1,
        Embedded = 2
    }

    public sealed class VisualizationSettingsSnapshot(
        Guid uniqueId,
        Guid componentUId,
        VisualizationCapabilities visualizationCapabilities,
        WebStartScreen webStartScreen,
        EmbeddedStartScreen embeddedStartScreen,
        string fileName,
        int version)
    {
        public Guid UniqueId { get; } = uniqueId;
        public Guid ComponentUId { get; } = componentUId;
        public VisualizationCapabilities VisualizationCapabilities { get; } = visualizationCapabilities;
        public WebStartScreen WebStartScreen { get; } = webStartScreen;
        public EmbeddedStartScreen EmbeddedStartScreen { get; } = embeddedStartScreen;
        public string FileName { get; } = fileName;
        public int Version { get; } = version;
    }

    public sealed class VisualizationSettings(VisualizationSettingsSnapshot snapshot)
    {
        public Guid UniqueId { get; } = snapshot.UniqueId;
        public Guid ComponentUId { get; } = snapshot.ComponentUId;
        public int Version { get; set; } = snapshot.Version;
        public WebStartScreen WebStartScreen { get; set; } = snapshot.WebStartScreen;
        public EmbeddedStartScreen EmbeddedStartScreen { get; set; } = snapshot.EmbeddedStartScreen;

        /// <summary>
        /// Uses the current Version, so a snapshot taken after an update carries the raised number.
        /// </summary>
        public VisualizationSettingsSnapshot CreateSnapshot() => CreateSnapshot(Version);

        /// <summary>
        /// Ids, start screens and the given version come from this object, but capabilities and
        /// file name always come from the constructor's snapshot, because this class has no
        /// properties for them.
        /// </summary>
        public VisualizationSettingsSnapshot CreateSnapshot(int version)
            => new(UniqueId, ComponentUId, snapshot.VisualizationCapabilities, WebStartScreen, EmbeddedStartScreen,
                snapshot.FileName, version);
    }
}
