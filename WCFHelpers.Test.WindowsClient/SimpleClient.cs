/*
 * Typed client over ISimpleService that sets HandlesFaults in both constructors and offers a
 * callback-based call through Begin and a blocking call through Invoke.
 */
namespace WCFHelpers.Test.WindowsClient
{
	using System;
	using System.ServiceModel;
	using WCFHelpers.Test.Contract;
	using WCFHelpers.Client;
	
	public class SimpleClient : ObjectClient<ISimpleService>
	{
		public SimpleClient(string endpointConfigurationName) : base(endpointConfigurationName)
		{
			this.HandlesFaults	= true;
		}
		public SimpleClient(System.ServiceModel.Channels.Binding binding,
                             System.ServiceModel.EndpointAddress address) : base(binding, address)
		{
			this.HandlesFaults	= true;
		}

		public void GetSimpleInfoAsync(int Id, EventHandler<ClientEventArgs> callback, object State)
		{
			this.Begin("GetSimpleInfo", callback, State, Id);
		}

		public SimpleInfo GetSimpleInfoDirect(int Id)
		{
			// The as cast yields null rather than throwing when the result is not a SimpleInfo.
			return this.Invoke("GetSimpleInfoDirect", Id) as SimpleInfo;
		}
	}
}
