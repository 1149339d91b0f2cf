/*
 * Runs a 64-bit IPC remoting server that lets other processes call DBOps' registry and ODBC
 * operations through one DSN64RM singleton at URI "DB". Main exits in a 32-bit process. Otherwise
 * StartServer registers a channel limited to the current user and publishes the service type, and
 * the main thread sleeps in a loop until a client calls TerminateServer, which clears
 * Program.RUNNING. Each remote method logs and forwards to the matching DBOps method. The
 * connection that ConnectToDB64 opens lives in DBOps' static fields and is shared by all callers,
 * so it must be opened before GetHosts is called.
 */
using PreAgentUpgradeChecker.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Security.Principal;


namespace PreAgentUpgradeChecker
{
   /// <summary>
   /// Deriving from MarshalByRefObject makes clients reach this instance through a proxy, so every
   /// call runs inside this 64-bit server process and not in the caller.
   /// </summary>
   public class DSN64RM : MarshalByRefObject
    {
      	/// <summary>
      	/// The list replaced in DBOps travels back to the remote caller through the ref parameter,
      	/// with each name carrying the "(64-bit) " prefix.
      	/// </summary>
      	public bool GetVCSupportedDSN64(ref ArrayList vcSupportedDsnList)
      	{
        	Console.WriteLine( "Calling GetRawDSN");
        	return DBOps.QueryVCSupportedODBCDsn(ref vcSupportedDsnList);
      	}

        /// <summary>
        /// Replaces the single static connection in DBOps, so whichever client connects last
        /// decides which database every later GetHosts call reads.
        /// </summary>
        public void ConnectToDB64(string odbcConnString, string userName)
        {
          Console.WriteLine("ConnectToDB has been called - {0}",userName);
          DBOps.ConnectToDB64(odbcConnString, userName);
        }

        public void CloseOdbcConnection64()
        {
            Console.WriteLine("CloseODBCCOnnection64 has been called.");
            DBOps.CloseOdbcConnection64();
        }

      	public List<Dictionary<String, Object>> GetHosts()
        {
          Console.WriteLine("GetsHosts has been called.");
          return DBOps.GetHosts();
        }

        /// <summary>
        /// Only clears the flag. Main's loop sees it after its current 3-second sleep at most, then
        /// returns and ends the process.
        /// </summary>
        public void TerminateServer()
        {
          Console.WriteLine("Server:\tStopping server");
          Program.RUNNING = false;
        }

        public bool QueryVCInstallationState(ref string vcInstalledVersion,
                                                    ref string statusMessage)
        {
          Console.WriteLine("GetVCDsn has been called");
          return DBOps.QueryVCInstallationState (ref vcInstalledVersion,
                                                    ref statusMessage);
        }

	  /// <summary>
	  /// Returns true only if the user name, password and DSN registry values are all found. They
	  /// are read in that order, and reading stops at the first one missing.
	  /// </summary>
	  public bool QueryVCDsnInfo( ref string dsn,
	 						                     ref string userName,
								                    ref Object password,
								                    ref string statusMessage)
	  {
          Console.WriteLine("GetVCDsn has been called");
		  return DBOps.QueryVCDsnInfo(	ref dsn,
							              	ref userName,
							              	ref password,
							              	ref statusMessage);
	  }

	  /// <summary>
	  /// Does no work beyond logging, so a client can use it to check that the remote object is
	  /// reachable.
	  /// </summary>
	  public void Testing()
	  {
		 Console.WriteLine("Ping");
	  }
    }

    class Program
    {
        /// <summary>
        /// Polled by Main's loop and cleared by TerminateServer. It is the only way the server
        /// stops once it is running.
        /// </summary>
        public static bool RUNNING = true;

        public static void StartServer()
        {
            // Create an IPC server channel that only the user who started the server may call.
            Hashtable properties = new Hashtable();
            properties["portName"] = "EvteTo-DSN64Accessor";
            // Only the identity that started the server is authorized, so other accounts are
            // refused at the channel.
            properties["authorizedGroup"] = WindowsIdentity.GetCurrent().Name;
            IpcServerChannel serverChannel = new IpcServerChannel(properties, null);
            // Mono's IPC channel (Unix sockets) can't be secured: ensureSecurity only where it can.
            ChannelServices.RegisterChannel(serverChannel, Type.GetType("Mono.Runtime") == null);

            // Register the service that was defined above.
            // The object will be instantiated when the first incoming message arrives.
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(DSN64RM),
                "DB",
                WellKnownObjectMode.Singleton);
            // Get some data about the server channel.

            // Get the first URL that is associated with the previously registered object.
            string[] urls = serverChannel.GetUrlsForUri("DB");
            // The URLs are used only for logging. With no URL, the server still runs.
            if (urls.Length > 0)
            {
                string objectUrl = urls[0];
                string objectUri;
                string channelUri = serverChannel.Parse(objectUrl, out objectUri);
                Console.WriteLine("Server:\tThe object URI is {0}.", objectUri);
                Console.WriteLine("Server:\tThe channel URI is {0}.", channelUri);
                Console.WriteLine("Server:\tThe object URL is {0}.", objectUrl);
            }
        }

        static void Main(string[] args)
        {
            // IntPtr.Size is 8 only in a 64-bit process, so a 32-bit process takes the exit below.
            bool bIs64BitOS = IntPtr.Size == 8;


            if (! bIs64BitOS)
            {
                Console.WriteLine("Server:\tExiting. Don't need DSN64Accessor because this is a 32 bit OS.");
                return;
            }
            try
            {
                StartServer();
            }
            catch (Exception e)
            {
                // A channel or registration failure ends the process before the loop starts, so
                // clients never find the object.
                Console.Write("Failed to start IPC server: " + e.Message);
                return;
            }

			Console.Write("Server Running...");

			// Keeps the process alive so the remoting channel's own threads can serve calls. This
			// thread only prints a dot every 3 seconds.
			while (RUNNING)
			{
				System.Threading.Thread.Sleep(3000);
				Console.Write(".");
			}
			Console.WriteLine("Server:\tThe server is exiting.");
        }
    }
}
