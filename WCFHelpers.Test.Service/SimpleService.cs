/*
 * Serves info records from App_Data\info.xml under the site's physical folder, looked up by
 * numeric Id. The Begin/End pair runs the same lookup as background work through AsyncResult and
 * hands back its result.
 */
using System;


namespace WCFHelpers.Test.Service
{
public class SimpleService : global::WCFHelpers.Test.Contract.ISimpleService
{
    #region ISimpleService Members

    [global::WCFHelpers.Service.FaultHandling]
    public global::WCFHelpers.Test.Contract.SimpleInfo GetSimpleInfoDirect(int Id)
    {
        System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
        // No external resources are resolved while the file loads.
        doc.XmlResolver = null;
        doc.Load(System.IO.Path.Combine(System.Web.Hosting.HostingEnvironment.ApplicationPhysicalPath, @"App_Data\info.xml"));
        // For Id 3 the query is Info[@Id=3], so only Info children of the root element match; when
        // none does, the exception carries the Id in its message.
        System.Xml.XmlElement info = doc.DocumentElement.SelectSingleNode(String.Format("Info[@Id={0}]", Id)) as System.Xml.XmlElement;
        if (info == null)
            throw new IndexOutOfRangeException(String.Format("Could not locate info item '{0}'", Id));
        return new WCFHelpers.Test.Contract.SimpleInfo() { Id = Id, Name = info.GetAttribute("Name"), Description = info.InnerText.Trim() };
    }

    [global::WCFHelpers.Service.FaultHandling]
    public IAsyncResult BeginGetSimpleInfo(int Id, AsyncCallback Callback, Object state)
    {        
        return WCFHelpers.Service.Async.AsyncResult<WCFHelpers.Test.Contract.SimpleInfo>.BeginAsync(delegate() { return this.GetSimpleInfoDirect(Id); }, Callback, state);
    }

    [global::WCFHelpers.Service.FaultHandling]
    public global::WCFHelpers.Test.Contract.SimpleInfo EndGetSimpleInfo(IAsyncResult result)
    {
        // Expects the object that BeginGetSimpleInfo returned; EndInvoke gives the record or
        // rethrows the lookup's exception.
        global::WCFHelpers.Service.Async.AsyncResult<WCFHelpers.Test.Contract.SimpleInfo> task = result as global::WCFHelpers.Service.Async.AsyncResult<WCFHelpers.Test.Contract.SimpleInfo>;
        return task.EndInvoke();
    }

    #endregion
}
}
