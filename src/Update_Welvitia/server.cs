using System.ServiceModel;
using System.Windows;
using System.Windows.Controls;

namespace Update_Welvitia
{
    public class server
    {
        public connectServer.IupdateClient connection;
        public server(string remoteAddress)
        {
            BasicHttpBinding b = new BasicHttpBinding(remoteAddress.ToLower().StartsWith("https://") ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.None);
            EndpointAddress service = new EndpointAddress(remoteAddress);

            connection = new connectServer.IupdateClient(b, service);

        }
    }
}
