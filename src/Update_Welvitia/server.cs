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
            BasicHttpBinding b = new BasicHttpBinding();
            EndpointAddress service = new EndpointAddress(remoteAddress);

            connection = new connectServer.IupdateClient(b, service);

        }
    }
}
