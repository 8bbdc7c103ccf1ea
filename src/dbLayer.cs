/*
 * Wraps one SQL Server connection behind methods that each open it, run one stored procedure or
 * text query, close it, and turn the outcome into a simple value: a string, a DataSet, a bool or a
 * row count. OpenConnection builds the connection string from the "server" application setting on
 * every call, and SetServer rewrites that setting in FindAndConnect.exe.config on disk. Every
 * data-access method catches all exceptions and maps failure to a sentinel such as null, false, 0,
 * "-1" or "unknown". Because all methods share one connection field, calls must run one at a time,
 * each closing the connection before the next opens it.
 */
using System;
using System.Configuration;
using System.Data;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Xml;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using SqlClient = System.Data.SqlClient;

namespace BlueADL2
{
   /// <summary>
   /// Each data method follows the same sequence: OpenConnection, build a SqlCommand on sqlcon,
   /// execute, then CloseConnection on both the success path and the catch path. Keeping that
   /// pairing matters, because opening a connection that is already open throws, and OpenConnection
   /// would then report false.
   /// </summary>
   public class dbLayer
   {
      /// <summary>
      /// Reads keys from the application's appSettings section; GetServer and GetValueFromConfig
      /// both go through this one reader.
      /// </summary>
      private AppSettingsReader	asr = new AppSettingsReader();
	  /// <summary>
	  /// The "(local)" value only lasts until the first OpenConnection, which overwrites it with
	  /// the configured server every time it runs.
	  /// </summary>
	  private string				server = "(local)";
	  /// <summary>
	  /// Single connection object reused by every method; only its connection string changes
	  /// between calls, so overlapping calls on one instance would interfere.
	  /// </summary>
	  private SqlClient.SqlConnection	sqlcon = new SqlClient.SqlConnection();

      public dbLayer()
      {
      }

      /// <summary>
      /// Returns "-1" when the connection cannot be opened. Returns the empty string when the
      /// procedure fails or returns no row, because ExecuteScalar then gives null, ToString throws,
      /// and the catch leaves PinCode at its initial value.
      /// </summary>
      public string GetPinCode()
      {
         bool _bConnected;
         string PinCode = "";;
         string _spName="spGetPinCode";

         try
         {
            _bConnected = this.OpenConnection();

            // This method and GetSystemSettings check the result of OpenConnection. Later methods
            // ignore it and rely on the command throwing on a closed connection, which their catch
            // blocks then handle.
            if (false == _bConnected)
            {
               PinCode = "-1";
               return(PinCode);
            }

            SqlClient.SqlCommand cmd = new SqlClient.SqlCommand();

            cmd.CommandText	= _spName;
            cmd.CommandType	= CommandType.StoredProcedure;
            cmd.Connection		= sqlcon;
            // A database NULL arrives as DBNull, whose ToString is the empty string, so that case
            // also yields "".
            PinCode = cmd.ExecuteScalar().ToString();
            
            this.CloseConnection();
		 }
		 catch(System.Exception)
		 {
			this.CloseConnection();
		 }
         return(PinCode);
      }

      /// <summary>
      /// Fills a fresh DataSet with every result set spGetSystemSettings returns. Returns null both
      /// when the server is unreachable and when the procedure or fill throws, so callers must
      /// null-check before reading Tables.
      /// </summary>
      public DataSet GetSystemSettings()
   	{
		DataSet rst = new DataSet();
		string _spName="spGetSystemSettings";
        bool _Open = true;

		try
		{
            _Open = this.OpenConnection();

            if (true == _Open)
            {
                SqlClient.SqlCommand cmd = new SqlClient.SqlCommand();

                cmd.CommandText	= _spName;
                cmd.CommandType	= CommandType.StoredProcedure;
                cmd.Connection		= sqlcon;
                SqlClient.SqlDataAdapter sdAdapter = new SqlClient.SqlDataAdapter(cmd);
                sdAdapter.Fill(rst);
            }
            else
            {
                // No CloseConnection is needed here, because OpenConnection failed and the
                // connection never opened.
                rst = null;
                return (rst);
            }
   
            this.CloseConnection();
         }
         catch(System.Exception)
         {
            rst = null;
            this.CloseConnection();
         }
		 return(rst);
	}

      /// <summary>
      /// Returns the scalar from spGetDBVersion as text, or "unknown" on any failure, including an
      /// unreachable server and a procedure that returns no row.
      /// </summary>
      public string GetDBVersion()
      {
		  string _spName="spGetDBVersion";
         string m_DBv = "";;

		  try
		  {
            // The result is not checked; if the open fails, ExecuteScalar throws on the closed
            // connection and the catch returns "unknown".
            this.OpenConnection();
                
            SqlClient.SqlCommand cmd = new SqlClient.SqlCommand();

            cmd.CommandText	= _spName;
            cmd.CommandType	= CommandType.StoredProcedure;
            cmd.Connection		= sqlcon;
            m_DBv = cmd.ExecuteScalar().ToString();

            this.CloseConnection();
            return (m_DBv);
         }
         catch(System.Exception)
         {
            m_DBv = "unknown";
            this.CloseConnection();
            return (m_DBv);
         }
	  }

      public bool SetPinCode(string pin)
      {
         string _spName="spSetPinCode";
         int _retStatus = -1;

	  	 try
			 {
             this.OpenConnection();
            SqlClient.SqlCommand cmd = new SqlClient.SqlCommand();

            cmd.CommandText	= _spName;
            cmd.CommandType	= CommandType.StoredProcedure;
            cmd.Parameters.Add("@Pin",SqlDbType.NVarChar).Value = pin;
            cmd.Parameters.Add("@Length",SqlDbType.Int).Value = pin.Length;
            cmd.Connection		= sqlcon;
            // ExecuteNonQuery reports rows affected, and only exactly 1 counts as success. A
            // procedure that touches no row, several rows, or suppresses counts (giving -1) makes
            // the method return false.
            _retStatus = cmd.ExecuteNonQuery();
            
				this.CloseConnection();
			
			if(1 == _retStatus)
				{
					return(true);
				}
			else
				{
					return(false);
				}

	    }
	    catch(System.Exception)
	    {
           this.CloseConnection();
	       return(false);
	    }
     }
      
      
      /// <summary>
      /// Writes four system settings through spUpdateSystemSettings and returns true only when
      /// exactly one row was affected. LogVerbose is taken as an int but sent as a bit parameter.
      /// </summary>
      public bool UpdateSystemSettings(int DownloadInterval,
                                       int Retry,
                                       int Firmware,
                                       int LogVerbose)
      {
         string _spName="spUpdateSystemSettings";
         int _retStatus = -1;

         try
         {
            this.OpenConnection();
            SqlClient.SqlCommand cmd = new SqlClient.SqlCommand();

            cmd.CommandText	= _spName;
            cmd.CommandType	= CommandType.StoredProcedure;
            cmd.Parameters.Add("@DownloadInterval",SqlDbType.Int).Value    = DownloadInterval;
            cmd.Parameters.Add("@Retry",SqlDbType.Int).Value    = Retry;
            cmd.Parameters.Add("@Firmware",SqlDbType.Int).Value = Firmware;
            cmd.Parameters.Add("@LogVerbose",SqlDbType.Bit).Value = LogVerbose;
            cmd.Connection		= sqlcon;
            _retStatus = cmd.ExecuteNonQuery();
      
            this.CloseConnection();

            if(1 == _retStatus)
            {
               return (true);
            }
            else
            {
               return (false);
            }

         }
         catch (System.Exception)
         {
            this.CloseConnection();
            return (false);
        }
      }
      
        /// <summary>
        /// Rebuilds the connection string from the current "server" setting before every open. Any
        /// failure returns false instead of throwing: a missing key, an unreachable server, or an
        /// already-open connection.
        /// </summary>
        public bool OpenConnection()
        {
		   try 
			{
			    this.server = this.GetServer();
				// The connection string's data source is the configured server name and the
				// catalog is fixed. Only the data source changes between calls.
				this.sqlcon.ConnectionString = "workstation id=(local);packet size=4096;user id=VentureFleetAdmin;data source="+ this.server +";persist security info=True;initial catalog=VentureFleet;password=<password>";
				this.sqlcon.Open();
				return(true);
			}
			catch(System.Exception)
			{
				return(false);
			}
        }
        
		/// <summary>
		/// SqlConnection.Close does nothing on a connection that is already closed, so the catch
		/// blocks can call this even when the open never succeeded.
		/// </summary>
		public void CloseConnection()
		{
			this.sqlcon.Close();
		}


        /// <summary>
        /// AppSettingsReader.GetValue throws InvalidOperationException when the key is absent.
        /// OpenConnection catches that; other callers get the exception.
        /// </summary>
        public string GetServer()
        {
            object server;
            server = this.asr.GetValue("server", typeof(string));
            return(server.ToString());
        }

        /// <summary>
        /// Returns any appSettings value as a string. Nothing is caught here, so a missing key
        /// propagates to the caller.
        /// </summary>
        public string GetValueFromConfig(string key)
        {
            object value;
            value = this.asr.GetValue(key, typeof(string));
            return (value.ToString());
        }
        
        /// <summary>
        /// Edits the config file next to the running assembly rather than going through the
        /// configuration API, and it does not catch exceptions. A missing file or a missing
        /// configuration/appSettings element reaches the caller.
        /// </summary>
        public void SetServer(string pServer)
        {
            Assembly executingAssem = Assembly.GetExecutingAssembly();
            string assemLocation = executingAssem.Location;

            string assemFolder = Path.GetDirectoryName(assemLocation);

            FileInfo fi = new FileInfo(assemFolder + @"\FindAndConnect.exe.config");

            XmlDocument doc = new XmlDocument();
            doc.Load(fi.FullName);

            foreach (XmlNode node in doc["configuration"]["appSettings"].ChildNodes)
            {
                // The Name check runs first, so XML comments and other non-"add" nodes under
                // appSettings are skipped before any attribute lookup.
                if (node.Name == "add" && node.Attributes.GetNamedItem("key").Value == "server")
                {
                    // Every add element whose key is "server" is rewritten. If none exists, the
                    // file is saved unchanged and no entry is created.
                    node.Attributes.GetNamedItem("value").Value = pServer;
                }
            }
            doc.Save(fi.FullName);
        }
		
		/// <summary>
		/// Returns the DataSet filled by spListLocalServers, or null on any failure.
		/// </summary>
		public DataSet GetLocalServers()
		{
			DataSet rst = new DataSet();
			string _spName="spListLocalServers";

			try 
					{
						this.OpenConnection();
						SqlClient.SqlCommand cmd = new SqlClient.SqlCommand();
        
						cmd.CommandText	= _spName;
						cmd.CommandType	= CommandType.StoredProcedure;
						cmd.Connection		= sqlcon;
						SqlClient.SqlDataAdapter sdAdapter = new SqlClient.SqlDataAdapter(cmd);
						sdAdapter.Fill(rst);

						this.CloseConnection();

						return(rst);
			}
			catch(System.Exception)
			{
				rst = null;
				this.CloseConnection();
				return(rst);
			}			
		}

		/// <summary>
		/// Looks up the serial number and vehicle name for a Bluetooth address. The address is
		/// matched with LIKE, so callers can pass SQL wildcard patterns and get every matching
		/// vehicle.
		/// </summary>
		public DataSet GetVehicles(string BTaddress)
		{
			DataSet rst = new DataSet();

			// Each row's address is the value dbo.bravibex_fmt_BD_ADDR returns for the row's LAP,
			// UAP and NAP columns, and it is compared to the parameter. The join keeps only
			// BTVehicles rows that have a matching LU_Vehicles entry.
			string _sqlQuery="SELECT BTV.BTSerialNumber, LUV.Name FROM         BTVehicles BTV INNER JOIN LU_Vehicles LUV ON BTV.VehicleID = LUV.ID WHERE     (dbo.bravibex_fmt_BD_ADDR(BTV.BD_ADDR_LAP, BTV.BD_ADDR_UAP, BTV.BD_ADDR_NAP) LIKE @BTaddress)";

			try 
			{
				this.OpenConnection();
				SqlClient.SqlCommand cmd = new SqlClient.SqlCommand();
					
				cmd.CommandText	= _sqlQuery;
				cmd.CommandType	= CommandType.Text;
				// A null address is sent as DBNull. LIKE against NULL matches nothing, so the
				// result is an empty table rather than an error.
				cmd.Parameters.Add("@BTaddress",SqlDbType.VarChar).Value = (object)BTaddress ?? DBNull.Value;
				cmd.Connection		= sqlcon;
				SqlClient.SqlDataAdapter sdAdapter = new SqlClient.SqlDataAdapter(cmd);
				sdAdapter.Fill(rst);

				this.CloseConnection();

				return(rst);
			}
			catch(System.Exception)
			{
				rst = null;
				this.CloseConnection();
				return(rst);
			}
		}

      /// <summary>
      /// Returns whatever bravibex_get_parameters yields for one serial number, or null on failure.
      /// The serial is bound as a fixed-length char parameter.
      /// </summary>
      public DataSet GetParameters(string BTSerialNumber)
      {
         DataSet rst = new DataSet();
         string _spName="bravibex_get_parameters";

	  	 try 
	  	  {
            this.OpenConnection();
            SqlClient.SqlCommand cmd = new SqlClient.SqlCommand();
        
            cmd.CommandText	= _spName;
            cmd.Parameters.Add("@BTSerialNumber",SqlDbType.Char).Value = BTSerialNumber;
            cmd.CommandType	= CommandType.StoredProcedure;
            cmd.Connection		= sqlcon;
            SqlClient.SqlDataAdapter sdAdapter = new SqlClient.SqlDataAdapter(cmd);
            sdAdapter.Fill(rst);

            this.CloseConnection();

            return(rst);
         }
         catch(System.Exception)
         {
            rst = null;
            this.CloseConnection();
            return(rst);
         }
      }
      
      /// <summary>
      /// Returns the DataSet from spGetDataForGrid_BlueADL for display, or null when the connection
      /// or the procedure fails.
      /// </summary>
      public DataSet GetDataForGrid()
      {
         string _spName="spGetDataForGrid_BlueADL";
         DataSet dsReturn = new DataSet();

	  	  try 
	  	  {
            this.OpenConnection();
            SqlClient.SqlCommand cmd = new SqlClient.SqlCommand();
        
            cmd.CommandText	= _spName;
            cmd.CommandType	= CommandType.StoredProcedure;
            cmd.Connection		= sqlcon;
            SqlClient.SqlDataAdapter sdAdapter = new SqlClient.SqlDataAdapter(cmd);
            sdAdapter.Fill(dsReturn);

            this.CloseConnection();

            return(dsReturn);
         }
         catch(System.Exception)
         {
            dsReturn = null;
            this.CloseConnection();
            return(dsReturn);
         }
      }



		/// <summary>
		/// Returns the raw ExecuteNonQuery row count rather than a bool. A result of 0 means either
		/// no row was changed or the call failed, and -1 is possible when the procedure suppresses
		/// row counts.
		/// </summary>
		public int UpdateParams(string BTSerial,
                             int PowerDownTimer,
                             int GPSStandbyTimer,
                             int RoutingTimeInterval,
                             int StopTime,
                             int StartTime,
                             int StartSpeed,
                             int SpeedLimit)
		{
			string _spName="bravibex_set_parameters";
            int _retStatus = 0;

			try
			{
                this.OpenConnection();

                SqlClient.SqlCommand cmd = new SqlClient.SqlCommand();

                cmd.CommandText		= _spName;
                cmd.CommandType		= CommandType.StoredProcedure;
                // The parameters are added in a different order from the method signature. That is
                // harmless because stored-procedure parameters bind by name, but each name must
                // match the procedure.
                cmd.Parameters.Add("@BTSerialNumber",SqlDbType.VarChar).Value = BTSerial;
                cmd.Parameters.Add("@StartTime",SqlDbType.Int).Value = StartTime;
                cmd.Parameters.Add("@StopTime",SqlDbType.Int).Value = StopTime;
                cmd.Parameters.Add("@StartSpeed",SqlDbType.Int).Value = StartSpeed;
                cmd.Parameters.Add("@SpeedLimit",SqlDbType.Int).Value = SpeedLimit;
                cmd.Parameters.Add("@PowerDownTimer",SqlDbType.Int).Value = PowerDownTimer;
                cmd.Parameters.Add("@GPSStandbyTimer",SqlDbType.Int).Value = GPSStandbyTimer;
                cmd.Parameters.Add("@RoutingTimeInterval",SqlDbType.Int).Value = RoutingTimeInterval;
				
                cmd.Connection		= sqlcon;
                _retStatus = cmd.ExecuteNonQuery();

                this.CloseConnection();

			}
	  
			catch (System.Exception)
			{
                this.CloseConnection();
				_retStatus = 0;
			}

			return(_retStatus);
		}

		/// <summary>
		/// Calls spAddVehicle with a serial and the three address parts, and reads the procedure's
		/// first returned value as a status. Only a status of 1 yields true.
		/// </summary>
		public bool AddVehicle(string BTSerial,
							   int Lap,
							   int Uap,
							   int Nap)
		{
			string _spName="spAddVehicle";
			int _retStatus = 0;

		    try
		    {
                this.OpenConnection();
                SqlClient.SqlCommand cmd = new SqlClient.SqlCommand();

                cmd.CommandText	= _spName;
                cmd.CommandType	= CommandType.StoredProcedure;
                cmd.Parameters.Add("@BTSerialNumber",SqlDbType.VarChar).Value = BTSerial;
                cmd.Parameters.Add("@LAP",SqlDbType.Int).Value = Lap;
                cmd.Parameters.Add("@UAP",SqlDbType.Int).Value = Uap;
                cmd.Parameters.Add("@NAP",SqlDbType.Int).Value = Nap;
                cmd.Connection		= sqlcon;
                object Retval = cmd.ExecuteScalar();

                // The scalar goes through its string form into a 16-bit integer. A status of 1
                // becomes "1" and then 1, giving true. A null result, non-numeric text, or a value
                // above 32767 throws, and the catch turns it into false.
                _retStatus = Convert.ToInt16(Retval.ToString());
            			
                this.CloseConnection();
		    }
		    catch(System.Exception)
		    {
                this.CloseConnection();
			    _retStatus = 0;
		    }

		    if(1 == _retStatus)
		    {
		    	return(true);
		    }
		    else
		    {
			    return(false);
		    }

		}

		/// <summary>
		/// Same status contract as AddVehicle: true only when spDeleteVehicle's first returned
		/// value converts to 1.
		/// </summary>
		public bool DeleteVehicle(string BTSerial)
		{
			string _spName="spDeleteVehicle";
			int _retStatus = 0;

	  		try
	  		{
                this.OpenConnection();
                SqlClient.SqlCommand cmd = new SqlClient.SqlCommand();

                cmd.CommandText	= _spName;
                cmd.CommandType	= CommandType.StoredProcedure;
                cmd.Parameters.Add("@BTSerialNumber",SqlDbType.VarChar).Value = BTSerial;
                cmd.Connection		= sqlcon;
                object Retval = cmd.ExecuteScalar();

                // Conversion failures here, such as a null scalar or text that is not a number,
                // are caught below and reported as false.
                _retStatus = Convert.ToInt16(Retval.ToString());
            			
                this.CloseConnection();
		    }
		    catch(System.Exception)
		    {
                this.CloseConnection();
	            _retStatus = 0;
		    }

	        if(1 == _retStatus)
		    {
        		return(true);
		    }
	        else
		    {
			    return(false);
		    }
		}

         /// <summary>
         /// True once the procedure has run; false when the database is unreachable or the
         /// procedure fails.
         /// </summary>
         public bool SetUploadFlags(string BTSerial)
         {
            string _spName="spSetUploadFlags";

            try
            {
               this.OpenConnection();
               SqlClient.SqlCommand cmd = new SqlClient.SqlCommand();
                
               cmd.CommandText	= _spName;
               cmd.CommandType	= CommandType.StoredProcedure;
               cmd.Parameters.Add("@BTSerialNumber",SqlDbType.VarChar).Value = BTSerial;
               cmd.Connection		= sqlcon;
               // The row count is discarded, so true means only that the procedure ran without
               // throwing, even if it changed nothing.
               cmd.ExecuteNonQuery();
				
               this.CloseConnection();
               return(true);
            }
            catch(System.Exception)
            {
               this.CloseConnection();
               return(false);
            }
         }

      /// <summary>
      /// Returns true only when spCheckVehicleExists returns the value 1 for the given LAP, UAP and
      /// NAP. A missing vehicle and a database error both give false, so callers cannot tell them
      /// apart.
      /// </summary>
      public bool CheckVehicleExists(int Lap,
                                     int Uap,
                                     int Nap)
      {
         string _spName="spCheckVehicleExists";
         int _retStatus = 0;

        try
        {
            this.OpenConnection();
            SqlClient.SqlCommand cmd = new SqlClient.SqlCommand();

            cmd.CommandText	= _spName;
            cmd.CommandType	= CommandType.StoredProcedure;
            cmd.Parameters.Add("@LAP",SqlDbType.Int).Value = Lap;
            cmd.Parameters.Add("@UAP",SqlDbType.Int).Value = Uap;
            cmd.Parameters.Add("@NAP",SqlDbType.Int).Value = Nap;
            cmd.Connection		= sqlcon;
            object Retval = cmd.ExecuteScalar();

            // The same string-to-Int16 conversion as AddVehicle. A status such as 2 or 0 is
            // treated as "does not exist".
            _retStatus = Convert.ToInt16(Retval.ToString());

            this.CloseConnection();
        }
        catch(System.Exception)
        {
            this.CloseConnection();
            _retStatus = 0;
        }

         if(1 == _retStatus)
         {
            return(true);
         }
         else
         {
            return(false);
         }
      }


      /// <summary>
      /// Inserts one trip record through spAddTripData and returns true only when exactly one row
      /// was affected. The int flags and EventValue are sent as bit parameters, and StdFlags as
      /// varchar.
      /// </summary>
      public bool AddTripDataRecord(char EventType, 
                                    int EventValue, 
                                    decimal StopLatitude, 
                                    decimal StopLongitude, 
                                    int StopNumber,
                                    decimal SortOrder, 
                                    DateTime StartDate, 
                                    DateTime StopDate, 
                                    decimal StopLength, 
                                    decimal Heading,
                                    decimal AvgSpeed, 
                                    decimal MaxSpeed,
                                    decimal Distance, 
                                    decimal IdlingTime,
                                    string  SerialNumber,
                                    DateTime StartTime,
                                    DateTime StopTime,
                                    decimal  TripTime,
                                    decimal  TrafficIdle,
                                    decimal  StopIdle,
                                    decimal  MovingTime,
                                    string StdFlags,
                                    int InvalidIgnitionFlg,
                                    int FixFailFlg,
                                    int GPSDataErrorFlg,
                                    int SigStrWarnFlg,
                                    int LocWarnFlg,
                                    int CalculateStopLengthFlag
                                    )
         {
            string _spName="spAddTripData";
            int _retStatus = -1;

            try
            {
                this.OpenConnection();
                SqlClient.SqlCommand cmd = new SqlClient.SqlCommand();

                cmd.CommandText	= _spName;
                cmd.CommandType	= CommandType.StoredProcedure;
                // The parameter order differs from the signature, for example @BTSN is added
                // fifth. Binding is by name, so each string must stay identical to the procedure's
                // parameter name.
                cmd.Parameters.Add("@EventType",SqlDbType.Char).Value     = EventType;
                cmd.Parameters.Add("@EventValue",SqlDbType.Bit).Value     = EventValue;
                cmd.Parameters.Add("@StopLat",SqlDbType.Decimal).Value      = StopLatitude;
                cmd.Parameters.Add("@StopLon",SqlDbType.Decimal).Value      = StopLongitude;
                cmd.Parameters.Add("@BTSN",SqlDbType.VarChar).Value       = SerialNumber;
                cmd.Parameters.Add("@StopNum",SqlDbType.Int).Value        = StopNumber;
                cmd.Parameters.Add("@SortOrder",SqlDbType.Decimal).Value    = SortOrder;
                cmd.Parameters.Add("@StartDate",SqlDbType.DateTime).Value = StartDate;
                cmd.Parameters.Add("@StopDate",SqlDbType.DateTime).Value  = StopDate;
                cmd.Parameters.Add("@StopLength",SqlDbType.Decimal).Value   = StopLength;
                cmd.Parameters.Add("@MovingTime",SqlDbType.Decimal).Value   = MovingTime;
                cmd.Parameters.Add("@AvgSpeed",SqlDbType.Decimal).Value     = AvgSpeed;
                cmd.Parameters.Add("@MaxSpeed",SqlDbType.Decimal).Value     = MaxSpeed;
                cmd.Parameters.Add("@Distance",SqlDbType.Decimal).Value     = Distance;
                cmd.Parameters.Add("@IdlingTime",SqlDbType.Decimal).Value   = IdlingTime;
                cmd.Parameters.Add("@InvalidIgnitionFlg",SqlDbType.Bit).Value   = InvalidIgnitionFlg;
                cmd.Parameters.Add("@FixFailFlg",SqlDbType.Bit).Value      = FixFailFlg;
                cmd.Parameters.Add("@GPSDataErrorFlg",SqlDbType.Bit).Value   = GPSDataErrorFlg;
                cmd.Parameters.Add("@SigStrWarnFlg",SqlDbType.Bit).Value       = SigStrWarnFlg;
                cmd.Parameters.Add("@LocWarnFlg",SqlDbType.Bit).Value        = LocWarnFlg;
                cmd.Parameters.Add("@CalculateStopLengthFlag",SqlDbType.Bit).Value   = CalculateStopLengthFlag;
                cmd.Parameters.Add("@StartTime",SqlDbType.DateTime).Value   = StartTime;
                cmd.Parameters.Add("@StopTime",SqlDbType.DateTime).Value   = StopTime;
                cmd.Parameters.Add("@TripTime",SqlDbType.Decimal).Value       = TripTime;
                cmd.Parameters.Add("@TrafficIdle",SqlDbType.Decimal).Value    = TrafficIdle;
                cmd.Parameters.Add("@StopIdle",SqlDbType.Decimal).Value       = StopIdle;
                cmd.Parameters.Add("@Heading",SqlDbType.Decimal).Value          = Heading;
                cmd.Parameters.Add("@StdFlags",SqlDbType.VarChar).Value     = StdFlags;
                cmd.Connection		= sqlcon;
                // A procedure that writes more than one row, or suppresses row counts, makes this
                // method report false even though the insert ran.
                _retStatus	= cmd.ExecuteNonQuery();

                this.CloseConnection();
            }
		    catch(System.Exception)
		    {
                this.CloseConnection();
                // Returning here skips the status check below, so any exception, including a
                // failed open surfacing at ExecuteNonQuery, yields false.
                return(false);
		    }
            

            if(1 == _retStatus) 
            {
                return(true);
            }
            else
            {
                return(false);
            }

         }


         /// <summary>
         /// Same field order and types as AddTripDataRecord apart from the flag parameters. The
         /// parameter names must keep matching bravibex_add_trip_bt, because SqlClient binds
         /// stored-procedure parameters by name.
         /// </summary>
         public bool AddEventRecord(char EventType, 
                                    int EventValue, 
                                    decimal StopLatitude, 
                                    decimal StopLongitude, 
                                    int StopNumber,
                                    decimal SortOrder, 
                                    DateTime StartDate, 
                                    DateTime StopDate, 
                                    decimal StopLength, 
                                    decimal Heading,
                                    decimal AvgSpeed, 
                                    decimal MaxSpeed,
                                    decimal Distance, 
                                    decimal IdlingTime,
                                    string  SerialNumber,
                                    DateTime StartTime,
                                    DateTime StopTime,
                                    decimal  TripTime,
                                    decimal  TrafficIdle,
                                    decimal  StopIdle,
                                    decimal  MovingTime
                                    )
         {
            string _spName="bravibex_add_trip_bt";
            int _retStatus = -1;

            try
            {
                this.OpenConnection();
                SqlClient.SqlCommand cmd = new SqlClient.SqlCommand();

                cmd.CommandText	= _spName;
                cmd.CommandType	= CommandType.StoredProcedure;
                // EventType is a single char sent as a Char parameter, and EventValue is an int
                // sent as a bit.
                cmd.Parameters.Add("@EventType",SqlDbType.Char).Value     = EventType;
                cmd.Parameters.Add("@EventValue",SqlDbType.Bit).Value     = EventValue;
                cmd.Parameters.Add("@StopLat",SqlDbType.Decimal).Value      = StopLatitude;
                cmd.Parameters.Add("@StopLon",SqlDbType.Decimal).Value      = StopLongitude;
                cmd.Parameters.Add("@BTSN",SqlDbType.VarChar).Value       = SerialNumber;
                cmd.Parameters.Add("@StopNum",SqlDbType.Int).Value        = StopNumber;
                cmd.Parameters.Add("@SortOrder",SqlDbType.Decimal).Value    = SortOrder;
                cmd.Parameters.Add("@StartDate",SqlDbType.DateTime).Value = StartDate;
                cmd.Parameters.Add("@StopDate",SqlDbType.DateTime).Value  = StopDate;
                cmd.Parameters.Add("@StopLength",SqlDbType.Decimal).Value   = StopLength;
                cmd.Parameters.Add("@MovingTime",SqlDbType.Decimal).Value   = MovingTime;
                cmd.Parameters.Add("@AvgSpeed",SqlDbType.Decimal).Value     = AvgSpeed;
                cmd.Parameters.Add("@MaxSpeed",SqlDbType.Decimal).Value     = MaxSpeed;
                cmd.Parameters.Add("@Distance",SqlDbType.Decimal).Value     = Distance;
                cmd.Parameters.Add("@IdlingTime",SqlDbType.Decimal).Value   = IdlingTime;
                cmd.Parameters.Add("@StartTime",SqlDbType.DateTime).Value   = StartTime;
                cmd.Parameters.Add("@StopTime",SqlDbType.DateTime).Value   = StopTime;
                cmd.Parameters.Add("@TripTime",SqlDbType.Decimal).Value       = TripTime;
                cmd.Parameters.Add("@TrafficIdle",SqlDbType.Decimal).Value    = TrafficIdle;
                cmd.Parameters.Add("@StopIdle",SqlDbType.Decimal).Value       = StopIdle;
                cmd.Parameters.Add("@Heading",SqlDbType.Decimal).Value          = Heading;
                cmd.Connection		= sqlcon;
                // Success again requires exactly one affected row, so a procedure that touches
                // several rows or suppresses counts is reported as a failure.
                _retStatus	= cmd.ExecuteNonQuery();

                this.CloseConnection();
            }
		    catch(System.Exception)
		    {
                this.CloseConnection();
                // Any exception, including the closed-connection error when the open failed, ends
                // the method here with false.
                return(false);
		    }
            

            if(1 == _retStatus) 
            {
                return(true);
            }
            else
            {
                return(false);
            }

         }
   }
}
