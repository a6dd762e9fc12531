// Stand-in for System.ServiceProcess.ServiceController where no Windows service manager runs:
// only what SqlDatabaseInstaller.ValidateService calls. The service MSSQL$<name> counts as
// Running while the SQL Browser on this machine answers for instance <name>; nothing is started.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace System.ServiceProcess
{
	public enum ServiceControllerStatus
	{
		Stopped,
		Running
	}

	public class ServiceController : System.ComponentModel.Component
	{
		private string serviceName;

		public ServiceController(string name)
		{
			serviceName = name;
		}

		public ServiceControllerStatus Status
		{
			get
			{
				using (UdpClient browser = new UdpClient())
				{
					browser.Client.ReceiveTimeout = 1000;
					byte[] request = Encoding.ASCII.GetBytes("\x04" + serviceName.Substring(serviceName.IndexOf('$') + 1) + "\0");
					browser.Send(request, request.Length, new IPEndPoint(IPAddress.Loopback, 1434));

					try
					{
						IPEndPoint from = null;
						return browser.Receive(ref from)[0] == 5 ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
					}
					catch (SocketException)
					{
						return ServiceControllerStatus.Stopped;
					}
				}
			}
		}

		public void Start()
		{
			throw new InvalidOperationException("Cannot start service " + serviceName + " on this computer.");
		}

		public void Refresh()
		{
		}
	}
}
