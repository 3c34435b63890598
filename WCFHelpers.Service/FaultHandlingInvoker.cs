/*
 * Wraps another operation invoker and forwards each call to it, reshaping exceptions thrown by
 * Invoke, InvokeBegin and InvokeEnd according to Global.HandlesFaults for the current
 * OperationContext. When that returns true, a FaultException passes through and any other
 * exception is rethrown as FaultException<Client.FaultDetail> with the original message. When it
 * returns false, a fault detail goes to Global.SetFault and the call returns null instead of
 * throwing. The three paths repeat the same catch logic, so they stay consistent only if edited
 * together.
 */
namespace WCFHelpers.Service {
    using System;
    using System.ServiceModel;
    using System.ServiceModel.Dispatcher;
    public class FaultHandlingInvoker : IOperationInvoker {
        private IOperationInvoker InnerOperationInvoker { get; set; }
        public FaultHandlingInvoker(IOperationInvoker operationInvoker) {
            this.InnerOperationInvoker = operationInvoker;
        }
        object[] IOperationInvoker.AllocateInputs() {
            return this.InnerOperationInvoker.AllocateInputs();
        }
        object IOperationInvoker.Invoke(object instance, object[] inputs, out object[] outputs) {
            // The out parameter must be assigned before the try, since the catch path that returns
            // null needs it definitely assigned; a successful inner call overwrites it.
            outputs = new object[0];
            try {
                return this.InnerOperationInvoker.Invoke(instance, inputs, out outputs);
            } catch (Exception ex) {
                var shouldHandleFaults = Global.HandlesFaults(OperationContext.Current);
                if (shouldHandleFaults) {
                    if (ex is System.ServiceModel.FaultException) {
                        // A bare throw keeps the original stack trace, and typed FaultException<T>
                        // also matches here because it derives from FaultException.
                        throw;
                    } else {
                        throw new FaultException<Client.FaultDetail>(new Client.FaultDetail(ex), ex.Message);
                    }
                }
                // A Client.FaultDetailException already carries its detail object, which is
                // recorded as is; any other exception gets a new Client.FaultDetail built from it.
                var faultEx = ex as Client.FaultDetailException;
                if (faultEx != null) {
                    Global.SetFault(faultEx.Fault, OperationContext.Current);
                } else {
                    Global.SetFault(new Client.FaultDetail(ex), OperationContext.Current);
                }
                // The exception is swallowed here, and the operation's return value becomes null.
                return null;
            }
        }
        IAsyncResult IOperationInvoker.InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state) {
            try {
                return this.InnerOperationInvoker.InvokeBegin(instance, inputs, callback, state);
            } catch (Exception ex) {
                var shouldHandleFaults = Global.HandlesFaults(OperationContext.Current);
                if (shouldHandleFaults) {
                    if (ex is System.ServiceModel.FaultException) {
                        throw;
                    } else {
                        throw new FaultException<Client.FaultDetail>(new Client.FaultDetail(ex), ex.Message);
                    }
                }
                var faultEx = ex as Client.FaultDetailException;
                if (faultEx != null) {
                    Global.SetFault(faultEx.Fault, OperationContext.Current);
                } else {
                    Global.SetFault(new Client.FaultDetail(ex), OperationContext.Current);
                }
                return null;
            }
        }
        object IOperationInvoker.InvokeEnd(object instance, out object[] outputs, IAsyncResult result) {
            outputs = new object[0];
            try {
                return this.InnerOperationInvoker.InvokeEnd(instance, out outputs, result);
            } catch (Exception ex) {
                var shouldHandleFaults = Global.HandlesFaults(OperationContext.Current);
                if (shouldHandleFaults) {
                    if (ex is System.ServiceModel.FaultException) {
                        throw;
                    } else {
                        throw new FaultException<Client.FaultDetail>(new Client.FaultDetail(ex), ex.Message);
                    }
                }
                var faultEx = ex as Client.FaultDetailException;
                if (faultEx != null) {
                    Global.SetFault(faultEx.Fault, OperationContext.Current);
                } else {
                    Global.SetFault(new Client.FaultDetail(ex), OperationContext.Current);
                }
                return null;
            }
        }
        /// <summary>
        /// Reports the inner invoker's mode, so the dispatcher chooses Invoke or the
        /// InvokeBegin/InvokeEnd pair as it would without this wrapper.
        /// </summary>
        bool IOperationInvoker.IsSynchronous {
            get { return this.InnerOperationInvoker.IsSynchronous; }
        }
    }
}
