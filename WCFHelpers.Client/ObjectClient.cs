/*
 * Calls the operations of a contract type by name, through reflection on a WCF channel. It
 * attaches a message inspector so that every request carries the HandlesFaults flag, and any reply
 * with a FaultDetail header is thrown as a FaultDetailException. Begin pairs a Begin operation
 * with its End operation and hands the outcome to an event callback instead of throwing it.
 */
namespace WCFHelpers.Client {
    using System;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.ExceptionServices;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Description;
    using System.ServiceModel.Dispatcher;

    /// <summary>
    /// Client of the contract T that calls its operations by name, tells the service with each call whether it
    /// handles SOAP faults, and throws the fault that a reply carries in its header as a FaultDetailException.
    /// </summary>
    public class ObjectClient<T> : ClientBase<T> where T : class {
        /// <summary>
        /// Both constructors attach the inspector to the endpoint before any call uses the channel.
        /// </summary>
        public ObjectClient(string endpointConfigurationName) : base(endpointConfigurationName) {
            this.Endpoint.Behaviors.Add(new FaultHeaderInspector(this));
        }

        public ObjectClient(Binding binding, EndpointAddress address) : base(binding, address) {
            this.Endpoint.Behaviors.Add(new FaultHeaderInspector(this));
        }

        /// <summary>
        /// Read on every outgoing request, so a change applies from the next call on.
        /// </summary>
        public bool HandlesFaults { get; set; }

        public object Invoke(string operation, params object[] args) {
            try {
                // The name must match one public method of T, and arguments are passed by
                // position. Exceptions from the channel come wrapped in TargetInvocationException
                // and are rethrown unwrapped, with their original stack.
                return typeof(T).GetMethod(operation).Invoke(this.Channel, args);
            } catch (TargetInvocationException ex) {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        /// <summary>
        /// Calls Begin&lt;operation&gt; and, when it completes, End&lt;operation&gt;; the callback gets the result or the exception.
        /// </summary>
        public void Begin(string operation, EventHandler<ClientEventArgs> callback, object state, params object[] args) {
            // Runs when the Begin call completes; it calls the End operation and passes its value
            // or its exception, including a FaultDetailException from the reply header, to the
            // callback, with this client as sender.
            AsyncCallback completed = result => {
                object value = null;
                Exception exception = null;
                try {
                    value = this.Invoke("End" + operation, result);
                } catch (Exception ex) {
                    exception = ex;
                }
                callback(this, new ClientEventArgs(value, exception));
            };
            // Begin("GetSimpleInfo", cb, s, 5) calls BeginGetSimpleInfo(5, completed, s). An
            // exception from the Begin call itself reaches the caller directly.
            this.Invoke("Begin" + operation, args.Concat(new object[] { completed, state }).ToArray());
        }

        private class FaultHeaderInspector : IEndpointBehavior, IClientMessageInspector {
            private readonly ObjectClient<T> client;

            public FaultHeaderInspector(ObjectClient<T> client) {
                this.client = client;
            }

            public object BeforeSendRequest(ref Message request, IClientChannel channel) {
                request.Headers.Add(MessageHeader.CreateHeader(FaultDetail.HandlesFaultsHeaderName, FaultDetail.Namespace, client.HandlesFaults));
                return null;
            }

            public void AfterReceiveReply(ref Message reply, object correlationState) {
                // Throwing here makes the call, or its End half, fail with the fault read from the
                // header.
                int index = reply.Headers.FindHeader(FaultDetail.HeaderName, FaultDetail.Namespace);
                if (index >= 0)
                    throw new FaultDetailException(reply.Headers.GetHeader<FaultDetail>(index));
            }

            public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime) {
                // Registering itself as a client message inspector is what makes the two methods
                // above run; the other behavior members do nothing.
                clientRuntime.MessageInspectors.Add(this);
            }

            public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) {
            }

            public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher) {
            }

            public void Validate(ServiceEndpoint endpoint) {
            }
        }
    }
}
