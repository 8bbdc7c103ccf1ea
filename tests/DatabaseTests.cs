using System;
using System.Data;
using System.IO;
using System.Xml;
using Xunit;

namespace BlueADL2.Tests
{
    public class DatabaseTests
    {
        private dbLayer db = new dbLayer();

        [Fact]
        public void ServerSettingIsReadAndRewritten()
        {
            // GetServer and the raw config value must agree. The port is the one the local TDS
            // listener takes when started without an argument.
            Assert.Equal("127.0.0.1,14330", this.db.GetServer());
            Assert.Equal("127.0.0.1,14330", this.db.GetValueFromConfig("server"));
            Assert.True(this.db.OpenConnection());
            this.db.CloseConnection();

            string config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FindAndConnect.exe.config");
            this.db.SetServer("otherhost,1433");
            XmlDocument doc = new XmlDocument();
            doc.Load(config);
            Assert.Equal("otherhost,1433", doc.SelectSingleNode("/configuration/appSettings/add[@key='server']/@value").Value);
            this.db.SetServer("127.0.0.1,14330");
        }

        [Fact]
        public void VehiclesAreAddedFoundAndDeleted()
        {
            // The result is not checked, since there may be no such vehicle to delete.
            this.db.DeleteVehicle("BT-J10");
            Assert.True(this.db.AddVehicle("BT-J10", 0x111111, 0x22, 0x0033));
            // A second add fails for the same serial and, on the next line, for a new serial with
            // the same address.
            Assert.False(this.db.AddVehicle("BT-J10", 0x111111, 0x22, 0x0033));
            Assert.False(this.db.AddVehicle("BT-J10-OTHER", 0x111111, 0x22, 0x0033));
            Assert.True(this.db.CheckVehicleExists(0x111111, 0x22, 0x0033));

            // The lookup takes the formatted address: 0x0033, 0x22 and 0x111111 joined from high
            // to low give 00:33:22:11:11:11.
            DataTable found = this.db.GetVehicles("00:33:22:11:11:11").Tables[0];
            Assert.Equal("BT-J10", found.Rows[0]["BTSerialNumber"]);
            Assert.Equal("BT-J10", found.Rows[0]["Name"]);

            Assert.True(this.db.DeleteVehicle("BT-J10"));
            // Deleting a serial that is already gone returns false rather than throwing.
            Assert.False(this.db.DeleteVehicle("BT-J10"));
            Assert.False(this.db.CheckVehicleExists(0x111111, 0x22, 0x0033));
            Assert.Empty(this.db.GetVehicles("00:33:22:11:11:11").Tables[0].Rows);
        }

        [Fact]
        public void ModuleParametersAreStoredAndFlaggedForUpload()
        {
            this.db.DeleteVehicle("BT-J11");
            Assert.True(this.db.AddVehicle("BT-J11", 0x444444, 0x55, 0x0066));
            // UpdateParams returns the number of vehicles changed: 1 here, and 0 for an unknown
            // serial in UnknownSerialHasNoParameters.
            Assert.Equal(1, this.db.UpdateParams("BT-J11", 10, 20, 30, 40, 50, 60, 70));
            this.db.SetUploadFlags("BT-J11");

            DataRow row = this.db.GetParameters("BT-J11").Tables[0].Rows[0];
            Assert.Equal(10, row["PowerDownTimer"]);
            Assert.Equal(20, row["GPSStandbyTimer"]);
            Assert.Equal(30, row["RoutingTimeInterval"]);
            Assert.Equal(40, row["StopTime"]);
            Assert.Equal(50, row["StartTime"]);
            Assert.Equal(60, row["StartSpeed"]);
            Assert.Equal(70, row["SpeedLimit"]);
            Assert.Equal(true, row["UploadFlag"]);
            this.db.DeleteVehicle("BT-J11");
        }

        [Fact]
        public void UnknownSerialHasNoParameters()
        {
            DataSet parameters = this.db.GetParameters("NO-SUCH-SERIAL");
            // An unknown serial gives a DataSet with an empty first table, not null.
            Assert.NotNull(parameters);
            Assert.Empty(parameters.Tables[0].Rows);
            Assert.Equal(0, this.db.UpdateParams("NO-SUCH-SERIAL", 1, 2, 3, 4, 5, 6, 7));
        }

        [Fact]
        public void TripAndEventRecordsAreStored()
        {
            DateTime start = new DateTime(2024, 6, 15, 8, 30, 20);
            DateTime stop = new DateTime(2024, 6, 15, 9, 15, 0);
            Assert.True(this.db.AddTripDataRecord('T', 1, 45.508333m, -73.25m, 3, 12584003.354167m, start, stop, 20m, 275m,
                                                  20m, 65m, 10m, 5m, "BT-J12", start, stop, 35m, 5m, 10.48m, 30m, " NS", 0, 1, 0, 0, 0, 1));
            Assert.True(this.db.AddEventRecord('A', 0, -45.5m, 173.25m, 4, 12584004.5m, start, stop, 0m, 90m,
                                               0m, 0m, 0m, 0m, "BT-J12", start, stop, 0m, 0m, 0m, 0m));

            // The rows are filtered to this test's serial and sorted by SortOrder, and the trip
            // record is expected before the event.
            DataRow[] rows = this.db.GetDataForGrid().Tables[0].Select("BTSN = 'BT-J12'", "SortOrder");
            Assert.Equal(2, rows.Length);
            Assert.Equal("T", rows[0]["EventType"]);
            Assert.Equal(45.508333m, rows[0]["StopLat"]);
            Assert.Equal(stop, rows[0]["StopDate"]);
            Assert.Equal(true, rows[0]["FixFailFlg"]);
            Assert.Equal(" NS", rows[0]["StdFlags"]);
            Assert.Equal("A", rows[1]["EventType"]);
            Assert.Equal(173.25m, rows[1]["StopLon"]);
        }

        [Fact]
        public void SystemSettingsPinAndVersion()
        {
            Assert.True(this.db.UpdateSystemSettings(30, 5, 2, 1));
            DataRow row = this.db.GetSystemSettings().Tables[0].Rows[0];
            Assert.Equal(30, row["DownloadInterval"]);
            Assert.Equal(5, row["Retry"]);
            Assert.Equal(2, row["Firmware"]);
            // The last argument, 1, reads back as true.
            Assert.Equal(true, row["LogVerbose"]);

            Assert.True(this.db.SetPinCode("4321"));
            Assert.Equal("4321", this.db.GetPinCode());
            Assert.Equal("1.0", this.db.GetDBVersion());
        }

        [Fact]
        public void PinOfTheWrongLengthIsRefused()
        {
            Assert.True(this.db.SetPinCode("1234"));
            // An empty pin and a 17-character pin are both refused, and the stored 1234 stays in
            // place.
            Assert.False(this.db.SetPinCode(""));
            Assert.False(this.db.SetPinCode("12345678901234567"));
            Assert.Equal("1234", this.db.GetPinCode());
        }

        [Fact]
        public void ServerListStartsWithTheConfiguredServer()
        {
            DataTable servers = this.db.GetLocalServers().Tables[0];
            Assert.NotEmpty(servers.Rows);
            // The first server listed must be this machine's name, compared without regard to
            // case.
            Assert.Equal(Environment.MachineName, servers.Rows[0][0].ToString(), true);
        }
    }
}
