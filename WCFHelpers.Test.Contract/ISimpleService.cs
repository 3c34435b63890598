/*
 * WCF contract offering one SimpleInfo lookup by Id, both as a direct call and as an asynchronous
 * Begin/End pair.
 */
using System;
using System.ServiceModel;

namespace WCFHelpers.Test.Contract
{
    [ServiceContract(Namespace = "urn:Tests-ISimpleService")]
    public interface ISimpleService
    {
        [OperationContract]
        SimpleInfo GetSimpleInfoDirect(int Id);

        //Use for async operations
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginGetSimpleInfo(int Id, AsyncCallback Callback, Object state);
        /// <summary>
        /// Pairs with BeginGetSimpleInfo as a single operation and takes the IAsyncResult that
        /// Begin returned.
        /// </summary>
        SimpleInfo EndGetSimpleInfo(IAsyncResult result);
    }
}
