using PriraTor.Connectors.ObjectiveWebTalkPlus.Client;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Host;
using Xunit;

namespace PriraTor.Connectors.ObjectiveWebTalkPlus.Tests
{
    public class ConnectorTests
    {
        [Fact]
        public void ConnectorLoadsRegistersItsActionsAndUnloads()
        {
            var context = new Context();
            IConnector connector = new Connector();
            var actions = new ActionRegistry();

            Assert.Equal(ActionResult.Success, connector.Load(context));
            connector.RegisterActions(context, actions);

            // Resolve indexes the registry's dictionary by interface type, so an interface that
            // was never registered throws KeyNotFoundException rather than giving null. NotNull
            // catches only a factory that returns null.
            Assert.NotNull(actions.Resolve<IJobImportDocument>());
            Assert.NotNull(actions.Resolve<IJobImportDocuments>());
            Assert.NotNull(actions.Resolve<IRoutingImportDocuments>());
            Assert.Equal(ActionResult.Success, connector.Heartbeat(context));
            Assert.Equal(ActionResult.Success, connector.Unload(context));
        }
    }
}
