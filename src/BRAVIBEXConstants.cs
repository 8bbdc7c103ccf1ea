/*
 * Defines the integer and byte codes used to talk to the module: command codes, the lengths of
 * several commands, parameter identifiers, a clear-module parameter byte and record type codes.
 * The class holds only constants, so its empty constructor does nothing and callers read the
 * values through the class name. The command codes and parameter identifiers are typed int, while
 * the clear parameter and record types are typed byte.
 */
namespace BlueADL2
{
	public class BRAVIBEXConstants
	{
		public BRAVIBEXConstants()
		{
		}


		/// <summary>
		/// Command codes sent to the module; the values above 0x7F still fit one byte.
		/// </summary>
		public const int TMIDATARECORD				= 0x01;
		public const int TMIGETPARAMETER			= 0x02;
		public const int TMISTOREPARAMETER			= 0x03;
		public const int TMIDATARECORDREQUEST		= 0x06;
		public const int TMINEWPINCODE				= 0x07;
		public const int TMIGETSERIALNUMBER			= 0x08;
		public const int TMIGETTMIBLUECODEVERSION	= 0x09;
		public const int TMICLEARMODULE				= 0xC5;
		public const int TMIUPLOADTMIBLUECODECMD	= 0xAF;

        /// <summary>
        /// Fixed lengths for several of the commands above, kept next to them so a command's size
        /// can be looked up by name.
        /// </summary>
        public const int TMIGETSERIALNUMBERCMDLENGTH = 5;
        public const int TMISETPARAMETERCMDLENGTH = 7;
        public const int TMIGETPARAMETERCMDLENGTH = 5;
        public const int TMIGETTMIBLUECODEVERSIONCMDLENGTH = 6;
        public const int TMIDATARECORDREQUESTLENGTH = 5;
        public const int TMICLEARRECORDSCMDLENGTH = 5;
        public const int TMINEWPINCODECMDLENGTH = 19;



		/// <summary>
		/// Parameter identifiers run one after another from 0x01 to 0x08, one per configurable
		/// setting.
		/// </summary>
		public const int TMIPARAMETERPOWERDOWNTIMER		 = 0x01;
		public const int TMIPARAMETERGPSSTANDBYTIMER	 = 0x02;
		public const int TMIPARAMETERSTOPTIME			 = 0x03;
		public const int TMIPARAMETERSTARTTIME			 = 0x04;
		public const int TMIPARAMETERSTARTSPEED			 = 0x05;
		public const int TMIPARAMETERSPEEDLIMIT			 = 0x06;
		public const int TMIPARAMETERROUTINGTIMED		 = 0x07;
		public const int TMIPARAMETERROUTINGCOURSE		 = 0x08;


		/// <summary>
		/// Typed byte, and a different value from the TMICLEARMODULE command code 0xC5.
		/// </summary>
		public const byte TMICLEARMODULEPARAMETER		 = 0x5F;


		/// <summary>
		/// Record type codes are typed byte, so they compare directly with a raw byte from the
		/// module with no cast.
		/// </summary>
		public const byte TMIINVALIDRECORD				 = 0x00;
		public const byte TMINORMALTRIPDATA				 = 0x01;
		public const byte TMIKEYONSTART					 = 0x02;
		public const byte TMIVEHICLESTOPPEDNOWIDLING	 = 0x07;
		public const byte TMIINCOMPLETETRIPRECORD		 = 0x0F;
		public const byte TMISYSTEMRESETPOWERUP			 = 0x10;
		public const byte TMIDATAMEMORYCLEARED			 = 0x11;
		public const byte TMIDEFAULTPARAMETERSLOADED	 = 0x12;
		public const byte TMIGPSFIXESTABLISHED			 = 0x20;
		public const byte TMIGPSFIXLOST					 = 0x21;
		public const byte TMIANTENNAREMOVED				 = 0x22;
		/// <summary>
		/// The five event codes are consecutive, so the event number is the code minus 0x30, for
		/// example 0x33 - 0x30 = 3.
		/// </summary>
		public const byte TMIEVENT1						 = 0x31;
		public const byte TMIEVENT2						 = 0x32;
		public const byte TMIEVENT3						 = 0x33;
		public const byte TMIEVENT4						 = 0x34;
		public const byte TMIEVENT5						 = 0x35;
		public const byte TMITIMEDEVENT					 = 0x41;
		public const byte TMICOURSECHANGEEVENT			 = 0x42;







        
	}//end class
}//end namespace
