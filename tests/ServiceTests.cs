/*
 * Calls the test service at localhost:1210 over BasicHttpBinding through SimpleClient, both
 * directly and with a callback, with HandlesFaults on and off. A lookup of the absent Id 7 shows
 * the two fault modes: a FaultException for a client that handles faults, and a
 * FaultDetailException built from the reply header for one that does not.
 */
namespace WCFHelpers.Tests {
    using System;
    using System.ServiceModel;
    using System.Threading;
    using WCFHelpers.Client;
    using WCFHelpers.Test.Contract;
    using WCFHelpers.Test.WindowsClient;
    using Xunit;

    /// <summary>
    /// The test service's jobs through SimpleClient, against the site that `WCFHelpers.Test.Service/host start` runs.
    /// </summary>
    public class ServiceTests {
        private static SimpleClient NewClient(bool handlesFaults, string address = "http://localhost:1210/SimpleService.svc") {
            var client = new SimpleClient(new BasicHttpBinding(), new EndpointAddress(address));
            client.HandlesFaults = handlesFaults;
            return client;
        }

        private static ClientEventArgs CallAsync(SimpleClient client, int id) {
            ClientEventArgs args = null;
            var done = new ManualResetEvent(false);
            client.GetSimpleInfoAsync(id, (s, e) => { args = e; done.Set(); }, null);
            // The callback may run on another thread; waiting on the event, for at most 60
            // seconds, ensures args is set before it is returned.
            Assert.True(done.WaitOne(TimeSpan.FromSeconds(60)));
            return args;
        }

        [Fact]
        public void DirectCallReturnsTheRecordOfInfoXml() {
            var info = NewClient(true).GetSimpleInfoDirect(3);
            Assert.Equal(3, info.Id);
            Assert.Equal("Three", info.Name);
            Assert.Equal("The fourth record.", info.Description);
        }

        [Fact]
        public void AsyncCallHandsTheRecordToTheCallback() {
            var args = CallAsync(NewClient(true), 2);
            Assert.Null(args.Exception);
            Assert.Equal("Two", args.GetResult<SimpleInfo>().Name);
        }

        [Fact]
        public void MissingIdIsAFaultExceptionForAClientThatHandlesFaults() {
            var client = NewClient(true);
            Assert.IsAssignableFrom<FaultException>(Assert.ThrowsAny<Exception>(() => client.GetSimpleInfoDirect(7)));
            Assert.IsAssignableFrom<FaultException>(CallAsync(client, 7).Exception);
        }

        [Fact]
        public void MissingIdIsAFaultDetailExceptionForAClientThatDoesNotHandleFaults() {
            var client = NewClient(false);
            // The lookup's own message is on the inner fault, one level below the top of the
            // FaultDetail chain.
            var ex = Assert.Throws<FaultDetailException>(() => client.GetSimpleInfoDirect(7));
            Assert.Equal("Could not locate info item '7'", ex.Fault.InnerFault.Message);
            var fault = Assert.IsType<FaultDetailException>(CallAsync(client, 7).Exception).Fault;
            Assert.Equal("Could not locate info item '7'", fault.InnerFault.Message);
        }

        [Fact]
        public void UnreachableServiceFailsTheCallAndHandsTheExceptionToTheCallback() {
            // Nothing answers on port 1, so the call fails at the transport; the asynchronous path
            // hands that exception to the callback instead of throwing it.
            var client = NewClient(true, "http://localhost:1/SimpleService.svc");
            Assert.IsAssignableFrom<CommunicationException>(Assert.ThrowsAny<Exception>(() => client.GetSimpleInfoDirect(1)));
            Assert.IsAssignableFrom<CommunicationException>(CallAsync(client, 1).Exception);
        }
    }
}
