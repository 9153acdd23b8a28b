/*
 * Reads the command line to install, uninstall, run in a console, or run under the service control
 * manager. Install and uninstall both look the service up by its resource-built name. If it
 * exists, they stop it, wait up to 60 seconds, and uninstall it through AssemblyInstaller, which
 * runs this assembly's ProjectInstaller. Install then registers the service again, commits, and
 * starts it, and it undoes the install if the service does not reach Running. Main returns 0 on
 * success and -1 when an exception reaches it.
 */
using System.Configuration.Install;
using System.Diagnostics;
using System.Reflection;
using System.ServiceProcess;
using System;
using System.Linq;

namespace VSSService
{
    public class Program
    {
        public static int Main(string[] args)
        {
            try
            {
				if (args.Length > 0)
				{
					// A leading slash is rewritten to a dash, so /Install and -Install take the
					// same branch below.
					if (args[0].StartsWith("/"))
					{
						args[0] = "-" + args[0].Substring(1);
					}

					// This name must match the one ProjectInstaller registers, since both replace
					// the same placeholder in the same resource.
					string ServiceName = Resources.VSSService_ServiceName.Replace("{#ProductName#}", Resources.ProductName);

					if (args[0].Equals("-Install", StringComparison.OrdinalIgnoreCase))
					{
						string[] Args = new string[args.Length + 1];
						Assembly CurrentAssemblyToUninstall = Assembly.GetExecutingAssembly();
						Args[0] = CurrentAssemblyToUninstall.Location;
						Array.Copy(Args, 2, args, 1, args.Length - 1);

						bool Found = false;
						ServiceController[] Services = ServiceController.GetServices();
						// The lookup is an exact, case-sensitive comparison against every
						// installed service name.
						foreach (ServiceController serv in Services)
						{
							if (serv.ServiceName.Equals(ServiceName))
							{
								Found = true;

								break;
							}
						}

						if (Found)
						{
							ServiceController Serv = new ServiceController(ServiceName);
							// Stop is requested only when the service is neither stopped nor
							// already stopping, and the wait runs only if the status then reads
							// StopPending.
							if ((Serv.Status != ServiceControllerStatus.Stopped) && (Serv.Status != ServiceControllerStatus.StopPending))
							{
								Serv.Stop();
							}
							if (Serv.Status == ServiceControllerStatus.StopPending)
							{
								Serv.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMilliseconds(60000));
							}
							AssemblyInstaller SrvInstaller = new AssemblyInstaller(CurrentAssemblyToUninstall.Location, null);
							SrvInstaller.UseNewContext = true;
							SrvInstaller.Uninstall(null);
						}

						AssemblyInstaller Installer = new AssemblyInstaller(CurrentAssemblyToUninstall.Location, null);
						Installer.UseNewContext = true;
						Installer.Install(null);
						Installer.Commit(null);

						// If the start fails, or Running is not reached within 60 seconds, the new
						// install is rolled back and -1 is returned.
						try
						{
							ServiceController Serv = new ServiceController(ServiceName);
							Serv.Start();
							Serv.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMilliseconds(60000));
						}
						catch (Exception ex)
						{
							Trace.WriteLine(ex.ToString());
							Installer.Uninstall(null);
							return -1;
						}

						return 0;
					}
					else if (args[0].Equals("-Uninstall",StringComparison.OrdinalIgnoreCase))
					{
						string[] Args = new string[args.Length + 1];
						Assembly CurrentAssemblyToUninstall = Assembly.GetExecutingAssembly();
						Args[0] = CurrentAssemblyToUninstall.Location;
						Array.Copy(Args, 2, args, 1, args.Length - 1);

						bool Found = false;
						ServiceController[] Services = ServiceController.GetServices();
						foreach (ServiceController serv in Services)
						{
							if (serv.ServiceName.Equals(ServiceName))
							{
								Found = true;

								break;
							}
						}

						if (Found)
						{
							ServiceController Serv = new ServiceController(ServiceName);
							if ((Serv.Status != ServiceControllerStatus.Stopped) && (Serv.Status != ServiceControllerStatus.StopPending))
							{
								Serv.Stop();
							}
							if (Serv.Status == ServiceControllerStatus.StopPending)
							{
								Serv.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMilliseconds(60000));
							}
							AssemblyInstaller SrvInstaller = new AssemblyInstaller(CurrentAssemblyToUninstall.Location, null);
							SrvInstaller.UseNewContext = true;
							SrvInstaller.Uninstall(null);
						}

						return 0;
					}
					else if (args[0].Equals("-Console", StringComparison.OrdinalIgnoreCase))
					{
						GardaliaVSSService Service = new GardaliaVSSService();
						// Arguments after -Console are passed on, so -Console -t runs the service
						// in this process with verbose tracing.
						Service.StartService(args.Skip(1).ToArray());
						Console.WriteLine("Press any key to exit");
						Console.ReadKey();
						Service.StopService();

						return 0;
					}
				}

                // Start up the service normally
				ServiceBase.Run(new GardaliaVSSService());
				return 0;
            }
			catch (Exception ex)
			{
				Trace.WriteLine(ex.ToString());
                return -1;
            }
        }
    }
}
