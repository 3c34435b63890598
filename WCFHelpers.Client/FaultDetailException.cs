namespace WCFHelpers.Client {
    using System;

    /// <summary>
    /// The fault that a reply carried in its header, for clients that do not handle SOAP faults.
    /// </summary>
    [Serializable]
    public class FaultDetailException : Exception {
        public FaultDetailException(FaultDetail fault) : base(fault.Message) {
            Fault = fault;
        }

        public FaultDetail Fault { get; private set; }
    }
}
