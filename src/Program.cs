/*
 * Runs the FindNearby window as the application's main form.
 */
using System;
using System.Windows.Forms;

namespace BlueADL2
{
	public class Program
	{
		[STAThread]
		static void Main()
		{
			Application.Run(new FindNearby());
		}
	}
}
