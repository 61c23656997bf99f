/*
 * Keeps screens in memory, keyed by their UniqueId, and adds one each time the base agent
 * dispatches an AddNewScreen message.
 */
using AgentModel.Contract;
using SvgVisualization.Application.Domain.Screen;
using SvgVisualization.Application.Messages;
using FunctionalProgramming;
using AgentModel;

namespace SvgVisualization.DAL
{
    internal sealed class ScreenRepository
        : RepositoryAgent<Application.Domain.Screen.Screen, Guid>
    {
        private readonly Dictionary<Guid, Application.Domain.Screen.Screen> _screens = new ();

        public ScreenRepository(IAgent<Exception> errorHandler, IAgent<LogMessage> logAgent) : base(errorHandler, logAgent)
        {
            RegisterHandler<AddNewScreen>(Handle);
        }

        private void Handle(AddNewScreen c)
        {
            // Dictionary.Add throws on a duplicate UniqueId, so the same screen cannot be added
            // twice.
            _screens.Add(c.Screen.UniqueId, c.Screen);
        }
    }
}
