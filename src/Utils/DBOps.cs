/*
 * Reads ODBC and application settings from the local-machine registry through RegOps, and runs
 * host queries over one static ODBC connection. ConnectToDB64 opens that connection and remembers
 * the user name. GetHosts then calls SetDBName, which may rewrite the three query strings with
 * that user name as a schema prefix, checks whether the port columns exist, and reads every host
 * row into a dictionary. The connection, user name and rewritten queries persist across calls for
 * all callers. DSN names leave this class with the "(64-bit) " prefix, and ConnectToDB64 strips it
 * again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Diagnostics;
using Microsoft.Win32;

namespace PreAgentUpgradeChecker.Utils
{
    public static class DBOps
    {
        /// <summary>
        /// Column order is fixed: 0–9 host and entity fields, 10–11 ports, 12–14 parent entity.
        /// GetHosts reads the columns by these positions.
        /// </summary>
        private const string HOST_INFO_QUERY =
                    "SELECT HOST.ID, ENTITY.NAME, DNS_NAME, IP_ADDRESS," +
                    " USER_NAME, PASSWORD, EXPECTED_SSL_THUMBPRINT, HOST.PRODUCT_FULLNAME," +
                    " ENTITY.TYPE_ID, ENTITY.PARENT_ID, SOAP_PORT, AUTHD_PORT," +
                    " parentEnt.NAME AS PARENT_NAME, parentEnt.TYPE_ID AS PARENT_TYPE_ID," +
                    "parentEnt.PARENT_ID AS PARENT_PARENT_ID " +
                    "FROM VPX_HOST host, VPX_ENTITY entity, VPX_ENTITY parentEnt " +
                    "WHERE host.id=entity.id AND entity.parent_id = parentEnt.id";

        /// <summary>
        /// Same as the query above without the two port columns, so the parent columns move to
        /// 10–12.
        /// </summary>
        private const string HOST_INFO_QUERY_NO_SOAP  =
                    "SELECT HOST.ID, ENTITY.NAME, DNS_NAME, IP_ADDRESS," +
                    " USER_NAME, PASSWORD, EXPECTED_SSL_THUMBPRINT, HOST.PRODUCT_FULLNAME," +
                    " ENTITY.TYPE_ID, ENTITY.PARENT_ID," +
                    " parentEnt.NAME AS PARENT_NAME, parentEnt.TYPE_ID AS PARENT_TYPE_ID," +
                    "parentEnt.PARENT_ID AS PARENT_PARENT_ID " +
                    "FROM VPX_HOST host, VPX_ENTITY entity, VPX_ENTITY parentEnt " +
                    "WHERE host.id=entity.id AND entity.parent_id = parentEnt.id";

        /// <summary>
        /// Used only as a probe: if it runs, the port columns exist and the fuller query is chosen.
        /// </summary>
        private const string HOST_SOAP_QUERY = "SELECT SOAP_PORT, AUTHD_PORT FROM VPX_HOST";
        private const string DEFAULT_VC_VERSION_PATH = @"SOFTWARE\EvteTo, Inc.\VMware VirtualCenter";
        private const string DEFAULT_DSN_DETAILS_PATH = @"SOFTWARE\EvteTo, Inc.\VMware VirtualCenter\DB";
        private const string DSN_ODBC_DATA_SOURCES = @"SOFTWARE\ODBC\ODBC.INI\ODBC Data Sources";
        private const string DSN_ODBC_PATH = @"SOFTWARE\ODBC\ODBC.INI";
        /// <summary>
        /// Oracle driver files with a major file version below this are treated as unsupported.
        /// </summary>
        private const int ORACLE_10g_MAJOR_VERSION = 10;
        /// <summary>
        /// Assigned to ConnectionTimeout, which ODBC measures in seconds.
        /// </summary>
        private const int DEFAULT_DB_CONNECTION_TIMEOUT = 300;

        private const string ODBC_SQL_SERVER_2k = "sqlsrv32.dll";
        private const string ODBC_SQL_SERVER_2k5 = "sqlncli.dll";
        private const string ODBC_SQL_SERVER_2K8 = "sqlncli10.dll";
        private const string ODBC_SQL_SERVER_2K12 = "sqlncli11.dll";
        private const string ODBC_ORACLE = "sqora32.dll";
        private const string ODBC_DB2 = "db2cli.dll";
        private const string ODBC_DB2CLIO = "db2clio.dll";

        /// <summary>
        /// Added to every DSN name handed out, and removed from the connection string in
        /// ConnectToDB64.
        /// </summary>
        private const string DSN64BIT = "(64-bit) ";
        private const string NOHOST = "NOHOST"; 

        /// <summary>
        /// Start as the unqualified constants. SetDBName may overwrite them with schema-qualified
        /// text, which then stays for all later calls.
        /// </summary>
        private static string host_info_query = HOST_INFO_QUERY;
        private static string host_info_query_no_soap = HOST_INFO_QUERY_NO_SOAP;
        private static string host_soap_query = HOST_SOAP_QUERY;

        /// <summary>
        /// Shared by every caller. ConnectToDB64 replaces it, and GetHosts and SetDBName run their
        /// commands on it.
        /// </summary>
        private static OdbcConnection _odbcConn = new OdbcConnection();
        /// <summary>
        /// Schema prefix that SetDBName tries when the unqualified table cannot be read.
        /// </summary>
        private static String _userName = "";



        //Enumerates system DSNs that use a supported ODBC driver
        public static bool QueryVCSupportedODBCDsn(ref ArrayList vcSupportedDsnList)
        {
            // The list is replaced with a new one before the registry is read, so the caller gets
            // an empty list when nothing matches.
            Console.WriteLine("Calling GetRawDSN");
            bool bStatus = false;
            Object[] keyName = null;
            Object keyValue = null;
            vcSupportedDsnList = new ArrayList();

            // Value names under "ODBC Data Sources" are the DSN names. Each one's details sit in a
            // subkey of ODBC.INI with that name.
            if (RegOps.RegUtil_GetKeyValueNames(Registry.LocalMachine, DSN_ODBC_DATA_SOURCES, ref keyName))
            {
                foreach (Object key in keyName)
                {
                    string tempKey = DSN_ODBC_PATH + "\\" + key.ToString();
                    // For a DSN "VCDB", this reads the Driver value of
                    // SOFTWARE\ODBC\ODBC.INI\VCDB, which holds the driver DLL path.
                    if (RegOps.RegUtil_GetKeyValueData(Registry.LocalMachine, tempKey, "Driver", ref  keyValue))
                    {
                        if (IsODBCDriverSupported(keyValue.ToString()))
                        {
                            // With a driver path ending in sqlncli11.dll, "VCDB" is added as
                            // "(64-bit) VCDB".
                            vcSupportedDsnList.Add(DSN64BIT + key);
                        }
                        Console.WriteLine("dsn: {0}", key);
                        // Success means at least one DSN had a readable Driver value, even if none
                        // was supported. An empty name list returns false.
                        bStatus = true;
                    }
                }
            }
            else
            {
                Console.WriteLine("Error reading System DSN from registry");
            }
            return bStatus;
        }

        // establish odbc connection to database
        public static void ConnectToDB64(string odbcConnString, String userName)
        {
            // The previous connection is closed first, because the static field is about to be
            // replaced.
            CloseOdbcConnection64();
            _userName = userName;

            //remove (64 bit) 
            odbcConnString = odbcConnString.Replace(DSN64BIT, "");
            // A fresh object is created each time, so a closed or broken earlier connection is
            // never reused.
            _odbcConn = new OdbcConnection();
            _odbcConn.ConnectionTimeout = DEFAULT_DB_CONNECTION_TIMEOUT;
            _odbcConn.ConnectionString = odbcConnString;
            // Open failures propagate to the caller. The user name is already stored at that
            // point.
            _odbcConn.Open();
        }

        // closes an open connection  and returns it to the free connection
        // pool
        public static void CloseOdbcConnection64()
        {
            // Errors are swallowed, so this can be called before any connection exists or when it
            // is already closed.
            try
            {
                _odbcConn.Close();
            }
            catch (Exception)
            {
                //unable to close
            }
        }

        public static List<Dictionary<string, Object>> GetHosts()
        {
            // Each host becomes one dictionary keyed by fixed names. "Version" is left out when
            // the column is null.
            List<Dictionary<string, Object>> lstHostData = new List<Dictionary<string, Object>>();
            OdbcCommand cmd;
            OdbcDataReader dr = null;

			// figure out database identifier
			SetDBName();

            // Probing with the small query decides which column layout the main query and the
            // index mapping use.
            bool bIsSoapPortSupported = false;

            //check if SOAP_PORT & AUTHD_PORT is supported or not 
            // sql server won't give exception . oracle will throw exception.
            try
            {
                cmd = new OdbcCommand();
                cmd.Connection = _odbcConn;
                cmd.CommandText = host_soap_query;
                dr = cmd.ExecuteReader();
                dr.Close();
                // Reached only if the probe query ran without throwing, so the fuller query with
                // port columns is chosen.
                bIsSoapPortSupported = true;
            }
            catch (Exception)  
            {
                if(dr != null)
                dr.Close();
            }

            try
            {
                cmd = new OdbcCommand();
                cmd.Connection = _odbcConn;
                if (bIsSoapPortSupported)
                {
					cmd.CommandText = host_info_query;
                }
                else
                {
					cmd.CommandText = host_info_query_no_soap;
                }
				
                dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    Dictionary<string, Object> dt = new Dictionary<string, Object>();
                    dt["Id"] = dr.GetValue(0);
                    dt["Name"] = dr.GetValue(1);
                    dt["Dns"] = dr.GetValue(2);
                    dt["Ip"] = dr.GetValue(3);
                    dt["UserName"] = dr.GetValue(4);
                    dt["EncryptedPassword"] = dr.GetValue(5);
                    dt["SslThumbprint"] = dr.GetValue(6);
                    if (!(dr.GetValue(7) is DBNull))
                    {
                        dt["Version"] = dr.GetValue(7);
                    }
                    // Columns 8 and 9 are set here first. The branch below overwrites typeId and
                    // parentId with the parent entity's columns.
                    dt["typeId"] = dr.GetValue(8);
                    dt["parentId"] = dr.GetValue(9);
                    
                    // With ports, the mapping is 10 SoapPort, 11 AuthdPort and 12–14 parent.
                    // Without ports, the parent is 10–12, so the same keys come from shifted
                    // indices.
                    if (bIsSoapPortSupported)
                    {
                        dt["SoapPort"] = dr.GetValue(10);
                        dt["AuthdPort"] = dr.GetValue(11);
                        dt["clusterName"] = dr.GetValue(12);
                        dt["typeId"] = dr.GetValue(13);
                        dt["parentId"] = dr.GetValue(14);
                    }
                    else
                    {
                        dt["clusterName"] = dr.GetValue(10);
                        dt["typeId"] = dr.GetValue(11);
                        dt["parentId"] = dr.GetValue(12);

                    }

                    lstHostData.Add(dt);
                }
                dr.Close();
            }
            catch (Exception e)
            {
                if (dr != null)
                dr.Close();
                // The reader is closed first, then the query error reaches the remote caller. A
                // NOHOST error from SetDBName escapes earlier, before this try block.
                throw (e);
            }
            return lstHostData;
        }

		// set db name to empty string for MSSQL or username for Oracle
		private static void SetDBName()
		{
			// Finds where the host table is reachable: first unqualified, then prefixed with the
			// stored user name as schema. It throws NOHOST if neither gives a non-empty first ID.
			OdbcDataReader dr = null;
			OdbcDataReader dr1 = null;

			try
			{
				OdbcCommand cmd1 = new OdbcCommand();
				cmd1.Connection = _odbcConn;
				cmd1.CommandText = "SELECT ID FROM VPX_HOST";
				dr = cmd1.ExecuteReader();
				string hostId = "";
				if (dr.Read())
				{
					hostId = ConvertStr(dr.GetValue(0));
				}
				// An empty table counts as failure, like a query error, so it also sends control
				// to the schema-prefixed attempt.
				if (String.IsNullOrEmpty(hostId))
				{
					throw new Exception(NOHOST); // no host
				}
				dr.Close();

			}
			catch (Exception)
			{
				if (dr != null)
				dr.Close();
				// Try out with Oracle
				try
				{
					OdbcCommand cmd2 = new OdbcCommand();
					cmd2.Connection = _odbcConn;
					cmd2.CommandText = "SELECT ID FROM VPX_HOST";

					// The user name is concatenated into SQL, so only names that pass
					// IsPlainIdentifier are used as a prefix.
					if (!String.IsNullOrEmpty(_userName) && IsPlainIdentifier(_userName))
					{
						cmd2.CommandText = "SELECT ID FROM " + _userName + ".VPX_HOST";
					}
					else
					{
						throw new Exception(NOHOST); // no host
					}
					dr1 = cmd2.ExecuteReader();
					string hostId2 = "";
					if (dr1.Read())
					{
						hostId2 = ConvertStr(dr1.GetValue(0));
					}
					if (String.IsNullOrEmpty(hostId2))
					{
						throw new Exception(NOHOST); // no host
					}
					dr1.Close();

					// For user "VCUSER", the FROM clauses become "VCUSER.VPX_HOST host,
					// VCUSER.VPX_ENTITY entity, VCUSER.VPX_ENTITY parentEnt". Only the table names
					// change, because the column text "HOST.ID" does not contain "VPX_HOST".
					if (!String.IsNullOrEmpty(_userName))
					{
						 host_soap_query =  HOST_SOAP_QUERY.Replace("VPX_HOST", _userName + ".VPX_HOST");
						 host_info_query =  HOST_INFO_QUERY.Replace("VPX_HOST", _userName + ".VPX_HOST");
						 host_info_query =  host_info_query.Replace("VPX_ENTITY", _userName + ".VPX_ENTITY");

						 host_info_query_no_soap =  HOST_INFO_QUERY_NO_SOAP.Replace("VPX_HOST", _userName + ".VPX_HOST");
						 host_info_query_no_soap =  host_info_query_no_soap.Replace("VPX_ENTITY", _userName + ".VPX_ENTITY");
					}

				}
				catch (Exception)
				{
					if (dr1 != null)
					dr1.Close();
					// Every failure in the fallback, including a failed query, becomes the same
					// NOHOST exception.
					throw new Exception(NOHOST); // no host
				}
			}
			
		}

		// schema names are pasted into SQL, so only plain identifiers are accepted
		private static bool IsPlainIdentifier(string name)
		{
			// Accepts letters, digits, '_', '$' and '#'. "VC_ADMIN" passes, while "a.b" or "x;y"
			// fail. An empty string returns true, which is why the caller checks for empty first.
			foreach (char ch in name)
			{
				if (!Char.IsLetterOrDigit(ch) && ch != '_' && ch != '$' && ch != '#')
				{
					return false;
				}
			}
			return true;
		}

        // Reads the installed Virtual Center version from the registry
        public static bool QueryVCInstallationState(ref string vcInstalledVersion,
                                                        ref string statusMessage)
        {
            bool retStatus = false;
            Object keyData = new object();
            // Cleared before the read, so a missing value leaves the caller an empty version.
            // statusMessage is never changed here.
            vcInstalledVersion = "";

            if (RegOps.RegUtil_GetKeyValueData(Registry.LocalMachine, DEFAULT_VC_VERSION_PATH,
                                                    "InstalledVersion", ref keyData))
            {
                // Installed version data is available
                vcInstalledVersion = keyData.ToString();

                Console.WriteLine("Virtual Center installed version :" + vcInstalledVersion);

                retStatus = true;
            }
            return retStatus;
        }


        // Query Virtual center DB DSN Information
        public static bool QueryVCDsnInfo( ref string vcDsn,
                                           ref string vcUserName,
                                           ref Object vcPassword,
                                           ref string statusMessage)
        {
            // The && chain stops at the first missing value. Later ref arguments keep their
            // incoming values, and statusMessage is set by the lookup that failed.
            if (QueryVCUserName( ref vcUserName, ref statusMessage ) &&
                  QueryVCPassword( ref vcPassword, ref statusMessage ) &&
                  QueryVCDsn( ref vcDsn, ref statusMessage ) )
                {
                    return true;
                }
                return false;
            }


        // Query for user name
        public static bool QueryVCUserName( ref string vcUserName, ref string statusMessage)
        {
            bool retStatus = false;
            Object keyData = new object();

            // Value names "1", "2" and "3" under the DB key hold the DSN, user name and password.
            // This one reads "2".
            if (RegOps.RegUtil_GetKeyValueData(Registry.LocalMachine, DEFAULT_DSN_DETAILS_PATH,
                                                    "2", ref keyData))
            {
                // User name is available
                retStatus = true;
                vcUserName = keyData.ToString();
            }
            else
            {
                statusMessage = "";
            }

            return retStatus;
        }


        // Query for password
        public static bool QueryVCPassword( ref Object vcPassword, ref string statusMessage)
        {
            bool retStatus = false;
            Object keyData = new object();
            if (RegOps.RegUtil_GetKeyValueData(Registry.LocalMachine, DEFAULT_DSN_DETAILS_PATH,
                                                    "3", ref keyData))
            {
                // User password is available
                retStatus = true;
                // The raw registry object is returned without conversion, so a binary value stays
                // a byte array for the caller.
                vcPassword =  keyData;
            }
            else
            {
                statusMessage = "";
            }

            return retStatus;
        }

		public static bool QueryVCDsn( ref string vcDsn, ref string statusMessage)
        {
		  bool retStatus = false;
		  Object keyData = new object();
		  if (RegOps.RegUtil_GetKeyValueData(Registry.LocalMachine, DEFAULT_DSN_DETAILS_PATH,
												  "1", ref keyData))
		  {
			 // DSN is available
			 retStatus = true;
			 // The prefix makes the name match the entries from QueryVCSupportedODBCDsn, and
			 // ConnectToDB64 strips it again.
			 vcDsn = String.Format("{0}{1}", DSN64BIT, keyData.ToString());
		  }
		  else
		  {
			 statusMessage = "";
		  }
		  return retStatus;	
	  }

       private static string ConvertStr(Object strValue)
       {
            String retValue = "";
            // Database nulls become "", which lets SetDBName treat a null ID the same as no row.
            if (strValue != System.DBNull.Value)
            {
                retValue = strValue.ToString();
            }
            return retValue;
       }

        public static bool IsODBCDriverSupported(String driverName)
        {
            // MSSQL, Oracle and DB2 are supported
            if (!IsMssqlDriverSupported(driverName) && !IsOracleDriverSupported(driverName) && !IsIBMDB2DriverSupported(driverName))
            {
                // True if any of the three checks matches. Only the Oracle check also reads the
                // driver file's version.
                return false;
            }
            return true;
        }

        public static bool IsMssqlDriverSupported(String driverName)
        {
            // The match is a case-insensitive substring test on the full driver path. Each DLL
            // name is listed separately because "sqlncli.dll" is not a substring of
            // "sqlncli10.dll".
            bool bSupported = false;
            //mssql doesn't have versions if driver matches any one then return true;
            if (driverName.ToUpper().Contains(ODBC_SQL_SERVER_2k.ToUpper())
                 || driverName.ToUpper().Contains(ODBC_SQL_SERVER_2k5.ToUpper())
                 || driverName.ToUpper().Contains(ODBC_SQL_SERVER_2K8.ToUpper())
                 || driverName.ToUpper().Contains(ODBC_SQL_SERVER_2K12.ToUpper()))
            {
                bSupported = true;
            }

            return bSupported;
        }

        //driver name will be specified by fully qualified name to be safe while comparing
        public static bool IsOracleDriverSupported(String driverName)
        {
            bool bSupported = false;

            if (driverName.ToUpper().Contains(ODBC_ORACLE.ToUpper()))
            {
                //To find the correct driver version , compare the driver version with the min supported version
                FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(driverName);
                // The version is read from the file at the registry's driver path. A major part of
                // 11 is supported and 9 is not.
                if (fileVersionInfo.FileMajorPart >= ORACLE_10g_MAJOR_VERSION)
                {
                    bSupported = true;
                }
            }
            return bSupported;
        }

        public static bool IsIBMDB2DriverSupported(String driverName)
        {
            bool bSupported = false;

            // Both names are needed, because "db2clio.dll" does not contain "db2cli.dll" as a
            // substring.
            if (driverName.ToUpper().Contains(ODBC_DB2.ToUpper())
                || driverName.ToUpper().Contains(ODBC_DB2CLIO.ToUpper()))
            {                
                bSupported = true;
            }
            return bSupported;
        }

    }
}
