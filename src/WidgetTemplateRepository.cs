/*
 * Keeps widget templates in memory as an agent. AddWidgetTemplate messages add to a single list
 * field, and LoadAllWidgets asks reply with the current list. The list starts empty on each
 * construction, is never persisted and is not checked for duplicates.
 */
using AgentModel;
using AgentModel.Contract;
using FunctionalProgramming;
using SvgVisualization.Application.Domain;
using SvgVisualization.Application.Domain.WidgetTemplate;
using SvgVisualization.Application.Messages;
using System.Diagnostics.CodeAnalysis;

namespace SvgVisualization.DAL;

internal class WidgetTemplateRepository
    : RepositoryAgent<WidgetTemplate, WidgetTemplateIdentifier>
{
    [SuppressMessage("ReSharper", "ConvertToConstant.Local")]
    private FList<WidgetTemplate> _widgets = FList.Empty;

    public WidgetTemplateRepository(
        IAgent<Exception> errorHandler,
        IAgent<LogMessage>? logAgent = null)
        : base(errorHandler, logAgent)
    {
        RegisterAskHandler<LoadAllWidgets, FList<WidgetTemplate>>(Handle);
        RegisterHandler<AddWidgetTemplate>(Handle);
    }

    /// <summary>
    /// Each add replaces the field with the list returned by AddFirst.
    /// </summary>
    private void Handle(AddWidgetTemplate c)
        => _widgets = _widgets.AddFirst(c.Widget);

    private FList<WidgetTemplate> Handle(LoadAllWidgets c)
        => _widgets;
}
