-- The VentureFleet schema in MariaDB's form, holding only what dbLayer uses. The procedures read
-- their parameters as user variables (@Name), which the SQL Server stand-in sets before each CALL.
-- Loading it drops and creates both databases, so each run starts clean.
DROP DATABASE IF EXISTS VentureFleet;
DROP DATABASE IF EXISTS dbo;
CREATE DATABASE VentureFleet CHARACTER SET utf8mb4 COLLATE utf8mb4_general_ci;
CREATE DATABASE dbo CHARACTER SET utf8mb4 COLLATE utf8mb4_general_ci;

CREATE USER IF NOT EXISTS 'VentureFleetAdmin'@'localhost';
ALTER USER 'VentureFleetAdmin'@'localhost' IDENTIFIED BY '<password>';
GRANT SELECT, EXECUTE ON VentureFleet.* TO 'VentureFleetAdmin'@'localhost';
GRANT EXECUTE ON dbo.* TO 'VentureFleetAdmin'@'localhost';

USE VentureFleet;

CREATE TABLE LU_Vehicles (
   ID INT AUTO_INCREMENT PRIMARY KEY,
   Name VARCHAR(50) NOT NULL
);

CREATE TABLE BTVehicles (
   BTSerialNumber VARCHAR(20) PRIMARY KEY,
   VehicleID INT NOT NULL,
   BD_ADDR_LAP INT NOT NULL,
   BD_ADDR_UAP INT NOT NULL,
   BD_ADDR_NAP INT NOT NULL,
   PowerDownTimer INT NOT NULL DEFAULT 0,
   GPSStandbyTimer INT NOT NULL DEFAULT 0,
   RoutingTimeInterval INT NOT NULL DEFAULT 0,
   StopTime INT NOT NULL DEFAULT 0,
   StartTime INT NOT NULL DEFAULT 0,
   StartSpeed INT NOT NULL DEFAULT 0,
   SpeedLimit INT NOT NULL DEFAULT 0,
   UploadFlag TINYINT(1) NOT NULL DEFAULT 0
);

CREATE TABLE SystemSettings (
   DownloadInterval INT NOT NULL,
   Retry INT NOT NULL,
   Firmware INT NOT NULL,
   LogVerbose TINYINT(1) NOT NULL,
   PinCode VARCHAR(16) NOT NULL,
   DBVersion VARCHAR(10) NOT NULL
);
INSERT INTO SystemSettings VALUES (60, 3, 1, 0, '0000', '1.0');

CREATE TABLE TripData (
   ID INT AUTO_INCREMENT PRIMARY KEY,
   BTSN VARCHAR(20) NOT NULL,
   EventType CHAR(1) NOT NULL,
   EventValue TINYINT(1) NOT NULL,
   StopLat DECIMAL(10,6),
   StopLon DECIMAL(10,6),
   StopNum INT,
   SortOrder DECIMAL(18,6),
   StartDate DATETIME,
   StopDate DATETIME,
   StopLength DECIMAL(12,2),
   MovingTime DECIMAL(12,2),
   AvgSpeed DECIMAL(12,2),
   MaxSpeed DECIMAL(12,2),
   Distance DECIMAL(12,3),
   IdlingTime DECIMAL(12,2),
   InvalidIgnitionFlg TINYINT(1) NOT NULL DEFAULT 0,
   FixFailFlg TINYINT(1) NOT NULL DEFAULT 0,
   GPSDataErrorFlg TINYINT(1) NOT NULL DEFAULT 0,
   SigStrWarnFlg TINYINT(1) NOT NULL DEFAULT 0,
   LocWarnFlg TINYINT(1) NOT NULL DEFAULT 0,
   CalculateStopLengthFlag TINYINT(1) NOT NULL DEFAULT 0,
   StartTime DATETIME,
   StopTime DATETIME,
   TripTime DECIMAL(12,2),
   TrafficIdle DECIMAL(12,2),
   StopIdle DECIMAL(12,2),
   Heading DECIMAL(6,1),
   StdFlags VARCHAR(20) NOT NULL DEFAULT ''
);

DELIMITER //

CREATE FUNCTION dbo.bravibex_fmt_BD_ADDR(LAP INT, UAP INT, NAP INT) RETURNS VARCHAR(17) DETERMINISTIC
BEGIN
   DECLARE s CHAR(12) DEFAULT CONCAT(LPAD(HEX(NAP), 4, '0'), LPAD(HEX(UAP), 2, '0'), LPAD(HEX(LAP), 6, '0'));
   RETURN CONCAT_WS(':', SUBSTR(s, 1, 2), SUBSTR(s, 3, 2), SUBSTR(s, 5, 2), SUBSTR(s, 7, 2), SUBSTR(s, 9, 2), SUBSTR(s, 11, 2));
END //

CREATE PROCEDURE spGetPinCode()
BEGIN
   SELECT PinCode FROM SystemSettings;
END //

-- A Bluetooth PIN is 1 to 16 characters; any other length changes no row.
CREATE PROCEDURE spSetPinCode()
BEGIN
   IF @Length BETWEEN 1 AND 16 AND CHAR_LENGTH(@Pin) = @Length THEN
      UPDATE SystemSettings SET PinCode = @Pin;
   END IF;
END //

CREATE PROCEDURE spGetDBVersion()
BEGIN
   SELECT DBVersion FROM SystemSettings;
END //

CREATE PROCEDURE spGetSystemSettings()
BEGIN
   SELECT DownloadInterval, Retry, Firmware, LogVerbose FROM SystemSettings;
END //

CREATE PROCEDURE spUpdateSystemSettings()
BEGIN
   UPDATE SystemSettings SET DownloadInterval = @DownloadInterval, Retry = @Retry, Firmware = @Firmware, LogVerbose = @LogVerbose;
END //

-- This server first, then the servers it knows of.
CREATE PROCEDURE spListLocalServers()
BEGIN
   SELECT @@hostname AS ServerName UNION ALL SELECT Server_name FROM mysql.servers;
END //

-- 1 when registered; 2 when the serial, 3 when the address is registered already.
CREATE PROCEDURE spAddVehicle()
BEGIN
   IF EXISTS (SELECT 1 FROM BTVehicles WHERE BTSerialNumber = @BTSerialNumber) THEN
      SELECT 2;
   ELSEIF EXISTS (SELECT 1 FROM BTVehicles WHERE BD_ADDR_LAP = @LAP AND BD_ADDR_UAP = @UAP AND BD_ADDR_NAP = @NAP) THEN
      SELECT 3;
   ELSE
      INSERT INTO LU_Vehicles (Name) VALUES (@BTSerialNumber);
      INSERT INTO BTVehicles (BTSerialNumber, VehicleID, BD_ADDR_LAP, BD_ADDR_UAP, BD_ADDR_NAP)
         VALUES (@BTSerialNumber, LAST_INSERT_ID(), @LAP, @UAP, @NAP);
      SELECT 1;
   END IF;
END //

CREATE PROCEDURE spDeleteVehicle()
BEGIN
   DECLARE vehicle INT DEFAULT (SELECT VehicleID FROM BTVehicles WHERE BTSerialNumber = @BTSerialNumber);
   IF vehicle IS NULL THEN
      SELECT 0;
   ELSE
      DELETE FROM BTVehicles WHERE BTSerialNumber = @BTSerialNumber;
      DELETE FROM LU_Vehicles WHERE ID = vehicle;
      SELECT 1;
   END IF;
END //

CREATE PROCEDURE spCheckVehicleExists()
BEGIN
   SELECT EXISTS (SELECT 1 FROM BTVehicles WHERE BD_ADDR_LAP = @LAP AND BD_ADDR_UAP = @UAP AND BD_ADDR_NAP = @NAP);
END //

CREATE PROCEDURE bravibex_get_parameters()
BEGIN
   SELECT PowerDownTimer, GPSStandbyTimer, RoutingTimeInterval, StopTime, StartTime, StartSpeed, SpeedLimit, UploadFlag
      FROM BTVehicles WHERE BTSerialNumber = @BTSerialNumber;
END //

CREATE PROCEDURE bravibex_set_parameters()
BEGIN
   UPDATE BTVehicles SET PowerDownTimer = @PowerDownTimer, GPSStandbyTimer = @GPSStandbyTimer,
      RoutingTimeInterval = @RoutingTimeInterval, StopTime = @StopTime, StartTime = @StartTime,
      StartSpeed = @StartSpeed, SpeedLimit = @SpeedLimit
      WHERE BTSerialNumber = @BTSerialNumber;
END //

CREATE PROCEDURE spSetUploadFlags()
BEGIN
   UPDATE BTVehicles SET UploadFlag = 1 WHERE BTSerialNumber = @BTSerialNumber;
END //

CREATE PROCEDURE spAddTripData()
BEGIN
   INSERT INTO TripData (BTSN, EventType, EventValue, StopLat, StopLon, StopNum, SortOrder, StartDate, StopDate,
      StopLength, MovingTime, AvgSpeed, MaxSpeed, Distance, IdlingTime, InvalidIgnitionFlg, FixFailFlg,
      GPSDataErrorFlg, SigStrWarnFlg, LocWarnFlg, CalculateStopLengthFlag, StartTime, StopTime, TripTime,
      TrafficIdle, StopIdle, Heading, StdFlags)
   VALUES (@BTSN, @EventType, @EventValue, @StopLat, @StopLon, @StopNum, @SortOrder, @StartDate, @StopDate,
      @StopLength, @MovingTime, @AvgSpeed, @MaxSpeed, @Distance, @IdlingTime, @InvalidIgnitionFlg, @FixFailFlg,
      @GPSDataErrorFlg, @SigStrWarnFlg, @LocWarnFlg, @CalculateStopLengthFlag, @StartTime, @StopTime, @TripTime,
      @TrafficIdle, @StopIdle, @Heading, @StdFlags);
END //

CREATE PROCEDURE bravibex_add_trip_bt()
BEGIN
   INSERT INTO TripData (BTSN, EventType, EventValue, StopLat, StopLon, StopNum, SortOrder, StartDate, StopDate,
      StopLength, MovingTime, AvgSpeed, MaxSpeed, Distance, IdlingTime, StartTime, StopTime, TripTime,
      TrafficIdle, StopIdle, Heading)
   VALUES (@BTSN, @EventType, @EventValue, @StopLat, @StopLon, @StopNum, @SortOrder, @StartDate, @StopDate,
      @StopLength, @MovingTime, @AvgSpeed, @MaxSpeed, @Distance, @IdlingTime, @StartTime, @StopTime, @TripTime,
      @TrafficIdle, @StopIdle, @Heading);
END //

CREATE PROCEDURE spGetDataForGrid_BlueADL()
BEGIN
   SELECT LUV.Name, T.* FROM TripData T
      LEFT JOIN BTVehicles BTV ON T.BTSN = BTV.BTSerialNumber
      LEFT JOIN LU_Vehicles LUV ON BTV.VehicleID = LUV.ID
      ORDER BY T.SortOrder;
END //

DELIMITER ;
