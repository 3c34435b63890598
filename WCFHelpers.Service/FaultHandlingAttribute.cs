/*
 * Applied to a service operation method, it replaces that operation's dispatch invoker with a
 * FaultHandlingInvoker wrapped around it; the client, binding-parameter and validation hooks do
 * nothing.
 */
namespace WCFHelpers.Service {
    using System;

    using System.ServiceModel.Channels;
    using System.ServiceModel.Description;
    using System.ServiceModel.Dispatcher;

    [AttributeUsage(AttributeTargets.Method)]
    public class FaultHandlingAttribute : Attribute, IOperationBehavior {
        public void AddBindingParameters(OperationDescription operationDescription, BindingParameterCollection bindingParameters) {
        }

        public void ApplyClientBehavior(OperationDescription operationDescription, ClientOperation clientOperation) {
        }

        public void ApplyDispatchBehavior(OperationDescription operationDescription, DispatchOperation dispatchOperation) {
            // The previous invoker becomes the inner one, so the operation still runs as before.
            dispatchOperation.Invoker = new FaultHandlingInvoker(dispatchOperation.Invoker);
        }

        public void Validate(OperationDescription operationDescription) {
        }
    }
}
