namespace WCFHelpers.Service {
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using WCFHelpers.Client;

    public static class Global {
        /// <summary>
        /// Whether the calling client handles SOAP faults, as it says in the request's header; one that says nothing does.
        /// </summary>
        public static bool HandlesFaults(OperationContext context) {
            int index = context.IncomingMessageHeaders.FindHeader(FaultDetail.HandlesFaultsHeaderName, FaultDetail.Namespace);
            return index < 0 || context.IncomingMessageHeaders.GetHeader<bool>(index);
        }

        /// <summary>
        /// Puts the fault into a header of the reply, for clients that cannot receive SOAP faults.
        /// </summary>
        public static void SetFault(FaultDetail fault, OperationContext context) {
            context.OutgoingMessageHeaders.Add(MessageHeader.CreateHeader(FaultDetail.HeaderName, FaultDetail.Namespace, fault));
        }
    }
}
