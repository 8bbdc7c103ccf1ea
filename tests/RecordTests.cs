/*
 * Checks how BRAVIBEXData decodes one fixed 32-byte trip record, and checks that LogFile appends
 * lines. Every record test starts from Trip(), either unchanged or patched byte by byte through
 * With. Each expectation therefore differs from the baseline decode only where a byte was changed.
 * Stop length also depends on state the tests set on the record after construction: a stop number,
 * a set flag and a previous stop time. The last test writes into a fresh temporary folder and
 * deletes it at the end.
 */
using System;
using System.IO;
using Xunit;

namespace BlueADL2.Tests
{
    public class RecordTests
    {
        // A trip record: 15 Jun 2024 08:30:20 to 09:15 on the same day, 1800 s moving, 10 distance,
        // 300 s idle, 65 maximum speed, heading 275, event on, north-west at 45.508333 / 73.25
        // with a fix failure.
        private static byte[] Trip()
        {
            return new byte[] { 0x01, 0x15, 0x06, 0x24, 0x30, 0x08, 0x07, 0x08, 0x01, 0x90, 0x00, 0x01, 0x2C, 0x15, 0x09, 0x15,
                                0x41, 0x02, 0x75, 0xFF, 0x00, 0x00, 0x20, 0xC6, 0x45, 0x30, 0x50, 0x00, 0x73, 0x15, 0x00, 0x00 };
        }

        /// <summary>
        /// Takes the arguments as index and value pairs, and each pair overwrites one byte of a
        /// fresh copy of the trip record. Trip() builds a new array on every call, so patches never
        /// carry over between calls. An odd count of arguments fails when the loop reads i + 1.
        /// </summary>
        private static BRAVIBEXData With(params int[] indexAndValue)
        {
            byte[] data = Trip();
            for (int i = 0; i < indexAndValue.Length; i += 2)
            {
                data[indexAndValue[i]] = (byte)indexAndValue[i + 1];
            }
            return new BRAVIBEXData(data);
        }

        [Fact]
        public void DecodesATripRecord()
        {
            BRAVIBEXData record = new BRAVIBEXData(Trip());
            // The stop number and the set flag are both needed for GetStopLength to return
            // anything but 0, as StopLengthNeedsAStopNumberAndAPreviousStop shows.
            record.mStopNumber = 3;
            record.mPreviousStopTimeSet = true;
            // The expected times are built without a kind and converted with ToLocalTime. This
            // keeps the assertions true in whatever time zone the tests run.
            record.PreviousStopTime = new DateTime(2024, 6, 15, 8, 10, 20).ToLocalTime();

            Assert.Equal('T', record.GetRecordType());
            Assert.Equal(new DateTime(2024, 6, 15, 8, 30, 20).ToLocalTime(), record.GetStartTime());
            Assert.Equal(new DateTime(2024, 6, 15, 9, 15, 0).ToLocalTime(), record.GetStopTime());
            // The 08:30:20 to 09:15 span is 44:40. It is cut to 35, which is 30 minutes moving
            // plus 5 minutes idle.
            Assert.Equal(35m, record.GetTripTime());
            Assert.Equal(1800m, record.GetMovingTime());
            Assert.Equal(5m, record.GetIdlingTime());
            Assert.Equal(5m, record.GetTrafficIdle());
            Assert.Equal(10.48m, Math.Round(record.GetStopIdle(), 2));
            Assert.Equal(10m, record.GetDistance());
            Assert.Equal(20m, record.GetAvgSpeed());
            Assert.Equal(65m, record.GetMaxSpeed());
            Assert.Equal(275, record.GetHeading());
            Assert.Equal(BRAVIBEXData.FLAGTRUE, record.GetEventValue());
            Assert.Equal(45.508333m, record.GetStopLatitude());
            Assert.Equal(-73.25m, record.GetStopLongitude());
            Assert.Equal(1, record.GetFixFailFlg());
            Assert.Equal(0, record.GetSigStrWarnFlg());
            Assert.Equal(0, record.GetLocWarnFlg());
            Assert.Equal(0, record.GetGPSDataErrorFlg());
            Assert.Equal(0, record.GetInvalidIgnitionFlg());
            Assert.Equal(" NS", record.GetStdFlags());
            // 20 minutes is the gap from the previous stop at 08:10:20 to the start at 08:30:20.
            Assert.Equal(20m, record.GetStopLength());
            Assert.Equal(12584003.354167m, Math.Round(record.GetSortOrder(), 6));
        }

        [Fact]
        public void StopTimeRollsOverOrFallsBackToTheStart()
        {
            // Start day 31 of May, stop day 1: next month; in December, next year too.
            Assert.Equal(new DateTime(2024, 6, 1, 9, 15, 0).ToLocalTime(), With(1, 0x31, 2, 0x05, 15, 0x01).GetStopTime());
            Assert.Equal(new DateTime(2025, 1, 1, 9, 15, 0).ToLocalTime(), With(1, 0x31, 2, 0x12, 15, 0x01).GetStopTime());
            // Hour 25 makes no date, so the start time stands in.
            BRAVIBEXData bad = With(14, 0x25);
            // Comparing against GetStartTime keeps this check independent of how the start itself
            // is converted.
            Assert.Equal(bad.GetStartTime(), bad.GetStopTime());
            // A leap second is taken as bad and read as 0.
            Assert.Equal(new DateTime(2024, 6, 15, 8, 30, 0).ToLocalTime(), With(22, 0x60).GetStartTime());
        }

        [Fact]
        public void PositionBitsGiveHemisphereAndHundreds()
        {
            // South (north bit clear), east, hundreds bit set.
            BRAVIBEXData record = With(23, 0x20);
            Assert.Equal(-45.508333m, record.GetStopLatitude());
            Assert.Equal(173.25m, record.GetStopLongitude());
        }

        [Fact]
        public void FlagsFollowTheirBitsAndRecordType()
        {
            // Both values at index 23 raise the location warning.
            Assert.Equal(1, With(23, 0xFF).GetLocWarnFlg());
            Assert.Equal(1, With(23, 0x80).GetLocWarnFlg());
            Assert.Equal(" W", With(23, 0x8A).GetStdFlags());
            Assert.Equal(" NS !", With(15, 0x95).GetStdFlags());
            // Once the type byte is changed, the flag string is empty, even though the other
            // patched bytes produce flags on a trip record.
            Assert.Equal("", With(0, 0x02, 15, 0x95, 23, 0x82).GetStdFlags());
            Assert.Equal(0, With(0, 0x02, 15, 0x95).GetInvalidIgnitionFlg());
            // A type byte with no known meaning reads as 'u'.
            Assert.Equal('u', With(0, 0x7F).GetRecordType());
        }

        [Fact]
        public void StopLengthNeedsAStopNumberAndAPreviousStop()
        {
            BRAVIBEXData record = new BRAVIBEXData(Trip());
            record.PreviousStopTime = record.GetStartTime().AddMinutes(-20);
            record.mStopNumber = 2;
            // The previous stop time is set, but its flag is not, so the result is 0.
            Assert.Equal(0m, record.GetStopLength());
            record.mPreviousStopTimeSet = true;
            record.mStopNumber = 0;
            // The flag is now set, but stop number 0 still gives 0.
            Assert.Equal(0m, record.GetStopLength());
        }

        [Fact]
        public void TripTimeIsClampedBetweenMovingAndMovingPlusIdle()
        {
            // No moving time: no average speed, and the trip is cut to the idle time.
            BRAVIBEXData still = With(6, 0, 7, 0);
            // With zero moving time, the average speed is 0 rather than a division error.
            Assert.Equal(0m, still.GetAvgSpeed());
            Assert.Equal(5m, still.GetTripTime());
            // 3600 s moving over a 44:40 span: stretched to the moving time.
            Assert.Equal(60m, With(6, 0x0E, 7, 0x10).GetTripTime());
        }

        [Fact]
        public void LogFileAppendsTimedLines()
        {
            // A GUID in the folder name keeps parallel or repeated runs from sharing a log file.
            string folder = Path.Combine(Path.GetTempPath(), "logtest" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            LogFile log = new LogFile();
            log.SetPath(folder);
            log.WriteToFile("first");
            log.WriteToFile("second");
            // Reads the first file in the folder, which relies on the two writes both going to a
            // single file there.
            string[] lines = File.ReadAllLines(Directory.GetFiles(folder)[0]);
            Assert.Equal(2, lines.Length);
            Assert.EndsWith(" >> first", lines[0]);
            Assert.EndsWith(" >> second", lines[1]);
            Directory.Delete(folder, true);
        }
    }
}
