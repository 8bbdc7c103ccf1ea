/*
 * Tests the FindNearby window and the TMIBT helpers against Bluetooth devices listed in a
 * temporary text file. xUnit builds a new instance for each test, so the constructor runs before
 * every test. It writes two devices and points BLUETOOTH_DEVICES at the file, which
 * BluetoothClient reads to decide what is in range. Field reaches the form's private controls by
 * reflection. The window test also adds a vehicle through dbLayer, so one device is known to the
 * database and the other is not.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using InTheHand.Net.Sockets;
using Xunit;

namespace BlueADL2.Tests
{
    public class BluetoothTests
    {
        public BluetoothTests()
        {
            string devices = Path.Combine(Path.GetTempPath(), "bluetooth-devices.txt");
            File.WriteAllLines(devices, new string[] { "0012AB345678 Van 12", "00A1B2C3D4E5 Truck 7" });
            Environment.SetEnvironmentVariable("BLUETOOTH_DEVICES", devices);
        }

        private static T Field<T>(Form form, string name)
        {
            // A control name that no longer exists makes GetField return null, and the GetValue
            // call then throws.
            return (T)typeof(FindNearby).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        [Fact]
        public void WindowListsDevicesAndLooksUpTheSelectedOne()
        {
            dbLayer db = new dbLayer();
            db.DeleteVehicle("BT-FORM-1");
            // These numbers are the first device's address, 0012AB345678, split the way
            // DecodeAddress splits it: last six digits 345678, then AB, then the leading 0012.
            Assert.True(db.AddVehicle("BT-FORM-1", 0x345678, 0xAB, 0x0012));
            using (FindNearby form = new FindNearby())
            {
                form.Show();
                ListBox devices = Field<ListBox>(form, "lbDevices");
                Label status = Field<Label>(form, "lblStatus");
                Button properties = Field<Button>(form, "btnProperties");
                TextBox details = Field<TextBox>(form, "serviceList");

                Assert.Equal("In Range Bluetooth Devices", form.Text);
                Assert.Equal(new object[] { "Van 12", "Truck 7" }, devices.Items.Cast<object>());

                devices.SelectedIndex = 0;
                Assert.Equal("00:12:AB:34:56:78", status.Text);
                Assert.True(properties.Enabled);
                properties.PerformClick();
                Assert.Contains("Device found in Database", details.Text);
                Assert.Contains("Name: BT-FORM-1", details.Text);
                Assert.Contains("Serial Number: BT-FORM-1", details.Text);
                // The lookup turns the button off. PerformClick does nothing on a disabled button,
                // so the second lookup below works only if selecting another device enables it
                // again.
                Assert.False(properties.Enabled);

                devices.SelectedIndex = 1;
                properties.PerformClick();
                Assert.Contains("Device not in Database", details.Text);
            }
            db.DeleteVehicle("BT-FORM-1");
        }

        [Fact]
        public void RefreshCanBeRetriedAfterTheRadioWasOff()
        {
            // A device file that is not there is the radio off.
            string devices = Environment.GetEnvironmentVariable("BLUETOOTH_DEVICES");
            Environment.SetEnvironmentVariable("BLUETOOTH_DEVICES", devices + ".off");
            using (FindNearby form = new FindNearby())
            {
                bool errorShown = false;
                // This is a Windows Forms timer, so Tick fires only while a message loop runs on
                // this thread. Before Stop, that can happen only inside a modal box opened during
                // Show. Closing every other open form ends that box, and errorShown records that
                // one appeared.
                Timer timer = new Timer();
                timer.Interval = 100;
                timer.Tick += delegate
                {
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList())
                    {
                        errorShown = true;
                        box.Close();
                    }
                };
                timer.Start();
                form.Show();
                timer.Stop();
                ListBox list = Field<ListBox>(form, "lbDevices");
                Button refresh = Field<Button>(form, "btnRefresh");
                Assert.True(errorShown);
                Assert.Empty(list.Items);
                Assert.True(refresh.Enabled);

                Environment.SetEnvironmentVariable("BLUETOOTH_DEVICES", devices);
                refresh.PerformClick();
                Assert.Equal(2, list.Items.Count);
            }
        }

        [Fact]
        public void ConnectsToAServiceOfADeviceInRange()
        {
            TMIBT tmibt = new TMIBT();
            // The unknown flag must be true because the devices in range are unpaired. Without it,
            // the client returns none. Index 0 is Van 12.
            tmibt.currentDevice = new BluetoothClient().DiscoverDevices(10, false, false, true)[0];
            // A fresh GUID is enough because the connect matches on the device address alone.
            Assert.True(tmibt.EstablishConWithGUID(Guid.NewGuid()));
            Assert.True(tmibt.currentStream.CanRead);
        }

        [Fact]
        public void AddressHelpersSplitAndFormat()
        {
            TMIBT tmibt = new TMIBT();
            Assert.Equal(new int[] { 0x345678, 0xAB, 0x0012 }, tmibt.DecodeAddress("0012AB345678"));
            Assert.Equal("00:12:AB:34:56:78", tmibt.FormatAddress("0012AB345678"));
        }
    }
}
