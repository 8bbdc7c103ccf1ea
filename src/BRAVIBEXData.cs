/*
 * Decodes one fixed-layout binary vehicle trip record held in a byte array, where most fields are
 * packed BCD or 16-bit big-endian counts at the offsets given by the constants at the end of the
 * class. Each getter reads mData when called and turns the bytes into a record letter, flags,
 * distance, minutes, coordinates or local times. Derived values such as trip time, average speed
 * and sort order are built from the basic getters. Stop length and sort order also read the public
 * PreviousStopTime, mPreviousStopTimeSet and mStopNumber fields, so a caller must set those before
 * calling them.
 */
using System;
namespace BlueADL2
{
	/// <summary>
	/// Description of BRAVIBEXData.
	/// </summary>
	public class BRAVIBEXData
	{
		/// <summary>
		/// End time of the previous stop, set by the caller; GetStopLength reads it only when
		/// mPreviousStopTimeSet is true.
		/// </summary>
		public DateTime PreviousStopTime;
		
		/// <summary>
		/// Set by the caller; 0 makes GetStopLength return 0, and GetSortOrder adds it to the day
		/// key, so the default -1 lowers the key by one.
		/// </summary>
		public int mStopNumber = -1;
		
		public bool mPreviousStopTimeSet = false;
		
		
		/// <summary>
		/// Only the array reference is kept, not a copy. No length check is made, so a record
		/// shorter than 32 bytes makes the getters that read the higher offsets throw
		/// IndexOutOfRangeException.
		/// </summary>
		public BRAVIBEXData(byte [] data)
		{
			mData = data;
		}
		
		/// <summary>
		/// Maps the type byte at offset 0 to one letter; any byte not in the list gives 'u'.
		/// </summary>
		public char GetRecordType()
        {
            char t;
            switch (mData[0])
            {
                case BRAVIBEXConstants.TMINORMALTRIPDATA:
                    t = 'T';
                    break;
                case BRAVIBEXConstants.TMIKEYONSTART:
                    t = 'K';
                    break;
                case BRAVIBEXConstants.TMISYSTEMRESETPOWERUP:
                    t = 'P';
                    break;
                case BRAVIBEXConstants.TMIDATAMEMORYCLEARED:
                    t = 'M';
                    break;
                case BRAVIBEXConstants.TMIGPSFIXESTABLISHED:
                    t = 'F';
                    break;
                case BRAVIBEXConstants.TMIGPSFIXLOST:
                    t = 'L';
                    break;
                case BRAVIBEXConstants.TMIANTENNAREMOVED:
                    t = 'X';
                    break;
                case BRAVIBEXConstants.TMIEVENT1:
                    t = 'A';
                    break;
                case BRAVIBEXConstants.TMIEVENT2:
                    t = 'B';
                    break;
                case BRAVIBEXConstants.TMIEVENT3:
                    t = 'C';
                    break;
                case BRAVIBEXConstants.TMIEVENT4:
                    t = 'D';
                    break;
                case BRAVIBEXConstants.TMIEVENT5:
                    t = 'E';
                    break;
                case BRAVIBEXConstants.TMITIMEDEVENT:
                    t = 'R';
                    break;
                case BRAVIBEXConstants.TMICOURSECHANGEEVENT:
                    t = 'S';
                    break;
                default:
                    t = 'u';
                    break;
            }
            return t;
        }
		
		/// <summary>
		/// Only 0xFF counts as true; 0x00 and every other value give FLAGFALSE.
		/// </summary>
		public int GetEventValue()
        {
            int iVal;
            switch (mData[EVENTSTATE])
            {
                case 0x00:
                    iVal = FLAGFALSE;
                    break;
                case 0xFF:
                    iVal = FLAGTRUE;
                    break;
                default:
                    iVal = FLAGFALSE;
                    break;
            }
            return iVal;
        }
		
		/// <summary>
		/// Two BCD bytes give hundreds and the rest, e.g. 0x03 and 0x45 give 3 * 100 + 45 = 345.
		/// Offsets 17 and 18 are the same bytes GetStopIdle reads.
		/// </summary>
		public int GetHeading()
        {
            int iVal;
            int iValMSB = (UnpackBCD(mData[HEADINGMSB])) * 100;
            int iValLSB = (UnpackBCD(mData[HEADINGLSB])) & 0x00ff;
            iVal = iValMSB + iValLSB;
            return (iVal);
        } // GetHeading()
		
		/// <summary>
		/// Divides distance by moving seconds converted to hours, e.g. a raw distance of 400 (10.0)
		/// over 1800 s gives 10 / 0.5 = 20. A zero moving time returns 0 and avoids dividing by
		/// zero.
		/// </summary>
		public decimal GetAvgSpeed()
        {
            double dVal;
            double mt = Convert.ToDouble(GetMovingTime());
            if (mt != 0)
            {
                dVal = Convert.ToDouble(GetDistance()) / (mt / 3600);
            }
            else
            {
                // trip and there is no movement so return 0
                dVal = 0;
            }
            return decimal.Parse(dVal.ToString());
        } // GetAvgSpeed()
		
		/// <summary>
		/// Big-endian 16-bit count from bytes 6 and 7, e.g. 0x07 0x08 gives 1800; GetTripTime
		/// divides it by 60 to get minutes.
		/// </summary>
		public decimal GetMovingTime()
        {
            int iValMSB = (mData[MOVINGTIMEMSB] << 8) & 0xFF00;
            int iValLSB = (mData[MOVINGTIMELSB] & 0x00FF);
            decimal decVal = iValMSB + iValLSB;
            return decVal;
        } // GetMovingTime()
		
		/// <summary>
		/// Minutes from the previous stop to this record's start. It is negative if
		/// PreviousStopTime is later than the start, and 0 when the stop number is 0 or no previous
		/// time has been set.
		/// </summary>
		public decimal GetStopLength()
        {
            double dRes;
            if (mStopNumber == 0)
            {
                dRes = 0;
            }
            else if (mPreviousStopTimeSet == true)
            {
                dRes = (GetStartTime() - PreviousStopTime).TotalMinutes;
            }
            else
            {
                dRes = 0;
            }
            return decimal.Parse(dRes.ToString());
        } // GetStopLength()
		
		/// <summary>
		/// Idling time clamped so it is never below 0.
		/// </summary>
		public decimal GetTrafficIdle()
        {
            double val = double.Parse(GetIdlingTime().ToString());
            if (val < 0)
            {
                val = 0;
            }
            return decimal.Parse(val.ToString());
        } // GetTrafficIdle()
		
		/// <summary>
		/// Bytes 11 and 12 form a 16-bit count that is divided by 60, e.g. 0x01 0x2C = 300 gives 5.
		/// </summary>
		public decimal GetIdlingTime()
        {
            int iValMSB = (mData[IDLETIMEMSB] << 8) & 0xFF00;
            int iValLSB = (mData[IDLETIMELSB] & 0x00FF);
            return decimal.Parse((((iValMSB + iValLSB) / 60.0)).ToString());
        } // GetIdlingTime()
		
		/// <summary>
		/// Same 16-bit-over-60 decoding as GetIdlingTime, but from bytes 17 and 18.
		/// </summary>
		public decimal GetStopIdle()
        {
            double dRes;
            int iValMSB = (mData[STOPIDLEMSB] << 8) & 0xFF00;
            int iValLSB = (mData[STOPIDLELSB] & 0x00FF);
            dRes = (iValMSB + iValLSB) / 60.0;
            return decimal.Parse(dRes.ToString());
        }
		
		/// <summary>
		/// The clock span is bounded by moving minutes from below and by moving plus idle minutes
		/// from above. For example, start 10:00 and stop 10:30 give 30; with 1200 s moving (20) and
		/// 5 idle minutes the cap is 25, so 25 is returned. The stretch test runs second, so the
		/// lower bound wins if both apply.
		/// </summary>
		public decimal GetTripTime()
        {
            // For Trip Records: Trip Time = stop time - start time
            double dres;
            double iIdleTime = Convert.ToDouble(GetIdlingTime());
            double moveTime = Convert.ToDouble(GetMovingTime()) / 60;
            dres = Convert.ToDouble(GetTimeInMinutes(GetStopTime(), GetStartTime()));
            // moveTime is in minutes because it was divided by 60
            if (dres > (moveTime + iIdleTime))
            {
                dres = moveTime + iIdleTime;	// Cut the TripTime
            }
            if (dres < moveTime)
            {
                dres = moveTime; 	// Stretch the TripTime
            }
            return (Convert.ToDecimal(dres));
        } // GetTripTime()
		
		/// <summary>
		/// The dates are compared too, so a trip across midnight keeps its span, e.g. 23:50 to
		/// 00:10 the next day gives 20.
		/// </summary>
		public decimal GetTimeInMinutes(DateTime tstop, DateTime tstart)
        {
            return decimal.Parse((tstop - tstart).TotalMinutes.ToString());
        } // GetTimeInMinutes()
		
		/// <summary>
		/// 0x45 gives 45. Nibbles above 9 are not rejected, so 0xFF gives 165.
		/// </summary>
		public byte UnpackBCD(byte packed)
        {
            // from BCD to integer
            byte unpacked = (byte)((((packed >> 4) & 0x0f) * 10) + (packed & 0x0f));
            return (unpacked);
        } // UnpackBCD()
		
		/// <summary>
		/// 45 gives 0x45; the result round-trips through UnpackBCD only for inputs 0 to 99.
		/// </summary>
		public byte PackBCD(byte unpacked)
        {
            // from integer to BCD
            byte tens;
            tens = (byte)(unpacked / 10);
            byte packed = (byte)(((tens << 4) & 0xf0) + ((unpacked - (tens * 10)) & 0x0f));
            return (packed);
        } // PackBCD()
		
		/// <summary>
		/// The year byte holds only the last two digits, added to 2000. The seconds are at offset
		/// 22, apart from the other start fields.
		/// </summary>
		public DateTime GetStartTime()
        {
            // convert from custom BCD format to a date & time
            DateTime d;

            int year = 2000 + UnpackBCD(mData[STARTYEAR]);
            int month = UnpackBCD(mData[STARTMONTH]);
            int day = UnpackBCD(mData[STARTDAY]);
            int hr = UnpackBCD(mData[STARTHOUR]);
            int min = UnpackBCD(mData[STARTMINUTE]);
            int sec = UnpackBCD(mData[STARTSECOND]);

            // Seconds outside 0..59 become 0; the other fields are not range checked, so bad
            // bytes throw from the DateTime constructor.
            if ((sec > 59) || (sec < 0))
            {
                sec = 0;
            }

            d = new DateTime(year, month, day, hr, min, sec);

            // convert the time from GMT to Local time
            d = d.ToLocalTime();

            return (d);

        } // GetStartTime()

        /// <summary>
        /// The stop record keeps only day, hour and minute, so year and month come from the start
        /// fields and seconds are 0.
        /// </summary>
        public DateTime GetStopTime()
        {
            int year = 2000 + UnpackBCD(mData[STARTYEAR]);
            int month = UnpackBCD(mData[STARTMONTH]);
            // The top bit of this byte is the ignition fault flag, so it is masked off before the
            // day is decoded.
            int day = UnpackBCD((byte)(mData[STOPDAY] & STOPDAYMASKBIT));
            int hr;
            int min;
            // year rollover case
            int startDay = UnpackBCD(mData[STARTDAY]); // start day of the trip
            // A stop day earlier than the start day means the month rolled over, e.g. a start on
            // 31 Dec with stop day 1 becomes 1 Jan of the next year.
            if (startDay > day)
            {
                // which means we have rolled over the month
                // need to check if we also rolled over a year (ie. this is Dec data)
                // if it's Dec, set month to 1 and add a year to year
                if (month == 12)
                {
                    month = 1;
                    year += 1;
                }
                else
                {
                    // add a month to month
                    month += 1;
                }
            }
            hr = UnpackBCD(mData[STOPHOUR]);
            min = UnpackBCD(mData[STOPMINUTE]);

            // could have bad data
            DateTime d;
            try {
                d = new DateTime(year, month, day, hr, min, 0);

                // convert from GMT to local time
                d = d.ToLocalTime();
            } catch {
                // GetStartTime already returns a Local-kind value, so the ToLocalTime below leaves
                // it unchanged. A bad start date still throws from here.
                d = GetStartTime();
                // convert from GMT to local time
                d = d.ToLocalTime();
            }
            return (d);

        } // GetStopTime()
		
		/// <summary>
		/// Degrees plus minutes packed as three BCD pairs (mm, then hundredths, then
		/// ten-thousandths), divided by 60. For example, 0x45 0x30 0x15 0x00 gives 45 + 0.5 +
		/// 0.0025 = 45.5025.
		/// </summary>
		private decimal FormatLatLon(byte pckddegs, byte pckdmin, byte pckdmin2, byte pckdmin3)
        {
            double res;

            res = (UnpackBCD(pckddegs) +
                    (UnpackBCD(pckdmin) / 60.0) +
                    (UnpackBCD(pckdmin2) / 6000.0) +
                    (UnpackBCD(pckdmin3) / 600000.0));

            return (Convert.ToDecimal(res));

        } // FormatLatLon()
		
		
		private decimal GetStopLat()
        {
            decimal res;

            res = FormatLatLon(mData[STOPLATDEG], mData[STOPLATMIN], mData[STOPLATMIN2], mData[STOPLATMIN3]);
            // Byte 23 also carries the GPS status bits; a clear 0x80 bit means southern latitude,
            // so the value is negated.
            if ((mData[LATNORTHFLAG] & LATNORTHBIT) == 0)
            {
                res = (0 - res);
            }
            return (res);
        } // GetStopLat()


        public decimal GetStopLatitude()
        {
            // Rounds to six decimal places by formatting and parsing the text back.
            string val = GetStopLat().ToString("0.000000");
            return (decimal.Parse(val));
        } // GetStopLatitude()


        private decimal GetStopLon()
        {
            double LongDegree = Convert.ToDouble(FormatLatLon(mData[STOPLONDEG], mData[STOPLONMIN], mData[STOPLONMIN2], mData[STOPLONMIN3]));
            int isHundreds = (mData[HUNDREDSFLAG] & HUNDREDSBIT);
            int isWest;
            // One BCD degree byte holds only 0 to 99, so the 0x20 bit adds 100 for longitudes of
            // 100 degrees and more.
            if(isHundreds != 0)
            {
                LongDegree = LongDegree + 100.00;
            }
            isWest = (mData[LONWESTFLAG] & LONWESTBIT);
            if(isWest != 0)
            { 
                LongDegree = 0 - LongDegree;
            }
            return (Convert.ToDecimal(LongDegree));
        }


        public decimal GetStopLongitude()
        {
            string val = GetStopLon().ToString("0.000000");
            return (decimal.Parse(val));
        } // getStopLongitude()
		
		public decimal GetMaxSpeed()
        {
            // The raw byte is returned with no scaling.
            return (mData[MAXSPEED]);
        } // GetMaxSpeed()
		
		public decimal GetDistance()
        {
            uint iValMSB = ((uint)mData[DISTANCEMSB] << 8) & 0xFF00;
            uint iValLSB = (mData[DISTANCELSB] & (uint)0x00FF);
            // Each count is 0.025, e.g. 400 counts give 10.0.
            double res = (iValMSB + iValLSB) * 0.025;

            return (Convert.ToDecimal(res));
        } // GetDistance()
		
		public decimal GetSortOrder()
        {
            decimal retVal;

            DateTime b = GetStartTime();
            // Whole local days since 1 Jan 1990 times 1000, then the stop number, then the
            // fraction of the day. For example, a start at 06:00 two days after that date with
            // stop 5 gives 2000 + 5 + 0.25 = 2005.25. Records order by day, then stop number, then
            // time, while stop numbers stay below 999.
            retVal = decimal.Parse((Math.Floor(b.Subtract(new DateTime(1990, 1, 1, 0, 0, 0, 0)).TotalHours / 24.0) * 1000).ToString());
            retVal = retVal + mStopNumber;
            retVal = retVal + decimal.Parse(((b.Hour / 24.0) + (b.Minute / 1440.0)).ToString());

            return (decimal.Parse(retVal.ToString()));
        } // GetSortOrder()
		
		public int GetCalculateStopLengthFlg()
        {
            return (BlueADL2.BRAVIBEXData.FLAGTRUE);
        } // GetCalculateStopLengthFlg()

        public int GetLocWarnFlg()
        {
            int iVal;
            // An all-ones byte counts as a warning; otherwise the GPS status bit is inverted, so a
            // set bit gives 0 and a clear bit gives 1.
            if (mData[LOCWARNBYTE]== 0xff)
            {
                iVal = FLAGTRUE;
            }
            else
            {
                iVal = (((mData[LOCWARNBYTE] & GPSSTATUSBIT) >> GPSSTATUSSHIFT)^1);
            }
            return (iVal);
        } // GetLocWarnFlg()

        public int GetGPSDataErrorFlg()
        {
            // The bit is 0x01 with shift 0, so the masked value is already 0 or 1.
            return (mData[LOCWARNBYTE] & GPSDATAERRORBIT); 
        } // GetGPSDataErrorFlg()

        public int GetAntennaFaultFlg()
        {
            return ((mData[LOCWARNBYTE] & ANTENNAFAULTBIT) >> ANTENNAFAULTSHIFT);
        } // GetAntennaFaultFlg()

        public int GetFixFailFlg()
        {
            return ((mData[LOCWARNBYTE] & FIXFAILBIT) >> FIXFAILSHIFT);
        } // GetFixFailFlg()

        public int GetSigStrWarnFlg()
        {
            return ((mData[LOCWARNBYTE] & SIGSTRWARNBIT) >> SIGSTRWARNSHIFT);
        } // GetSigStrWarnFlg()

        /// <summary>
        /// Only trip records ('T') carry this bit (the top bit of the stop-day byte); every other
        /// type gives FLAGFALSE.
        /// </summary>
        public int GetInvalidIgnitionFlg()
        {
            int iVal;
            if (GetRecordType() == 'T')
            {
                iVal = ((mData[IGNITIONFAULTFLAG] & IGNITIONFAULTBIT) >> IGNITIONFAULTSHIFT);
            }
            else
            {
                iVal = FLAGFALSE;
            }
            return (iVal);
        } // GetInvalidIgnitionFlg()

        public int GetEstimatedFlg()
        {
            return (FLAGFALSE);
        } // GetEstimatedFlg()

        /// <summary>
        /// Each raised flag appends a space and a code, e.g. fix fail plus signal warning gives "
        /// NS W". No flags give "". GetEstimatedFlg returns FLAGFALSE, so " E" is not added.
        /// </summary>
        public string GetStdFlags()
        {
            string retVal = "";

            if (GetFixFailFlg() == BlueADL2.BRAVIBEXData.FLAGTRUE)
            {
                retVal = retVal + " NS";
            }
            if (GetSigStrWarnFlg() == BlueADL2.BRAVIBEXData.FLAGTRUE)
            {
                retVal = retVal + " W";
            }
            if (GetInvalidIgnitionFlg() == BlueADL2.BRAVIBEXData.FLAGTRUE)
            {
                retVal = retVal + " !";
            }
            if (GetEstimatedFlg() == BlueADL2.BRAVIBEXData.FLAGTRUE)
            {
                retVal = retVal + " E";
            }
            return (retVal);
        } // GetStdFlags()

		
		public const int FLAGFALSE = 0;
		public const int FLAGTRUE = 1;
		/// <summary>
		/// Byte offsets into mData; fields are BCD except the 16-bit counts and the flag byte.
		/// </summary>
		public const int STARTDAY = 1;
		public const int STARTMONTH = 2;
		public const int STARTYEAR = 3;
		public const int STARTMINUTE = 4;
		public const int STARTHOUR = 5;
		public const int MOVINGTIMEMSB = 6;
		public const int MOVINGTIMELSB = 7;
		public const int DISTANCEMSB = 8;
		public const int DISTANCELSB = 9;
		public const int IDLETIMEMSB = 11;
		public const int IDLETIMELSB = 12;
		public const int STOPMINUTE = 13;
		public const int STOPHOUR = 14;
		public const int STOPDAY = 15;
		public const byte STOPDAYMASKBIT = 0x7f;
		public const int ZEROSECONDS = 0;
		public const int STANDARDTIME = 0;    // time zone
		public const int MAXSPEED = 16;	// 7 bits long only
		public const int STOPIDLEMSB = 17;
		/// <summary>
		/// Heading and stop idle share offsets 17 and 18, so both getters decode the same two
		/// bytes.
		/// </summary>
		public const int HEADINGMSB = 17;
		public const int STOPIDLELSB = 18;
		public const int HEADINGLSB = 18;
		public const int EVENTSTATE = 19;
		public const int STARTSECOND = 22;
		// Stop Lat and Lon in 24-31
		public const int LATNORTHFLAG = 23;
		public const byte LATNORTHBIT = 0x80;
		public const int LONWESTFLAG = 23;
		public const byte LONWESTBIT = 0x40;
		public const int HUNDREDSFLAG = 23;
		public const byte HUNDREDSBIT = 0x20;
		public const int STOPLATDEG = 24;
		public const int STOPLATMIN = 25;
		public const int STOPLATMIN2 = 26;
		public const int STOPLATMIN3 = 27;
		public const int STOPLONDEG = 28;
		public const int STOPLONMIN = 29;
		public const int STOPLONMIN2 = 30;
		public const int STOPLONMIN3 = 31;

		public const int IGNITIONFAULTFLAG = 15;
		public const byte IGNITIONFAULTBIT = 0x80;
		public const int IGNITIONFAULTSHIFT = 7;
		public const int GPSDATAERRORFLAG = 23;
		public const byte GPSDATAERRORBIT = 0x01;
		public const int GPSDATAERRORSHIFT = 0;
		public const int GPSSTATUSFLAG = 23;
		public const byte GPSSTATUSBIT = 0x02;
		public const int GPSSTATUSSHIFT = 1;
		public const int FIXFAILFLAG = 23;
		public const byte FIXFAILBIT = 0x04;
		public const int FIXFAILSHIFT = 2;
		public const int SIGSTRWARNFLAG = 23;
		public const byte SIGSTRWARNBIT = 0x08;
		public const int SIGSTRWARNSHIFT = 3;
		public const int ANTENNAFAULTFLAG = 23;
		public const byte ANTENNAFAULTBIT = 0x10;
		public const int ANTENNAFAULTSHIFT = 4;
		public const string MISSINGSN = "No SN Set";

		/// <summary>
		/// Byte 23 holds the hemisphere and hundreds bits together with the GPS data error, status,
		/// fix fail, signal strength and antenna fault bits.
		/// </summary>
		private const int LOCWARNBYTE = 23;

		
		byte [] mData;
	}
}
