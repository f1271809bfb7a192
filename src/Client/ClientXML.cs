using System;

namespace SynSync.Client
{
    public delegate void MessageReceived(object sender, MessageReceivedEventArgs e);

    /// <summary>
    /// Text received from the server
    /// </summary>
    public class MessageReceivedEventArgs : EventArgs
    {
        public string Message { get; private set; }

        public MessageReceivedEventArgs(string sMessage)
        {
            this.Message = sMessage;
        }
    }

    public partial class Client
    {
        /// <summary>
        /// Hand an XML order that the client does not treat itself on to the application (OnXmlWDCommand)
        /// </summary>
        /// <param name="cl_V_oXmlMessage">Loaded XML order</param>
        private void XMLExecuteExternal(syncom.SynCom cl_V_oXmlMessage)
        {
            string sGuid = cl_V_oXmlMessage.xml_getMessages().Split('^')[0];
            if (OnXmlWDCommand != null)
                OnXmlWDCommand(cl_V_oXmlMessage.xml_getCommand(sGuid), cl_V_oXmlMessage.xml_getXML());
        }
    }
}
