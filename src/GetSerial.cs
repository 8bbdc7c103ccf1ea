/*
 * Declares private byte fields for length, command, two address bytes and a checksum.
 */
namespace BlueADL2
{
	public class GetSerial
	{
		private byte Len, Cmd; // length1, cmd
		private byte AdrH, AdrL, Chksum;

		public GetSerial()
		{
		}

		private void Response()
		{

		}
	}
}
