namespace WCFHelpers.Client {
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// What a caller needs to see of an exception of the service: its type and message, and those of its inner exception.
    /// Travels as the detail of a SOAP fault, or in a header of the reply for clients that do not handle faults.
    /// </summary>
    [DataContract(Namespace = FaultDetail.Namespace)]
    public class FaultDetail {
        public const string Namespace = "urn:WCFHelpers";
        public const string HeaderName = "FaultDetail";
        public const string HandlesFaultsHeaderName = "HandlesFaults";

        public FaultDetail(Exception ex) {
            Type = ex.GetType().FullName;
            Message = ex.Message;
            if (ex.InnerException != null)
                InnerFault = new FaultDetail(ex.InnerException);
        }

        [DataMember]
        public string Type { get; set; }

        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public FaultDetail InnerFault { get; set; }
    }
}
