// Stand-in for the Bluetooth stack and radio (32feet.NET's InTheHand.Net.Personal), which these
// machines lack. Only the members that FindNearby and TMIBT call are here. The devices in range
// come from the text file named by BLUETOOTH_DEVICES, one a line: 12 hex digits, a space, the
// device's name. No file means the radio is off, so no client can be made.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;

namespace InTheHand.Net
{
    public class BluetoothAddress
    {
        private readonly string address;

        public BluetoothAddress(string address)
        {
            this.address = address.ToUpperInvariant();
        }

        public override string ToString()
        {
            return this.address;
        }
    }

    public class BluetoothEndPoint
    {
        public BluetoothEndPoint(BluetoothAddress address, Guid service)
        {
            this.Address = address;
        }

        public BluetoothAddress Address { get; private set; }
    }
}

namespace InTheHand.Net.Bluetooth
{
    public class BluetoothSocket
    {
    }
}

namespace InTheHand.Net.Sockets
{
    public class BluetoothDeviceInfo
    {
        public BluetoothDeviceInfo(BluetoothAddress address, string name)
        {
            this.DeviceAddress = address;
            this.DeviceName = name;
        }

        public BluetoothAddress DeviceAddress { get; private set; }

        public string DeviceName { get; private set; }
    }

    public class BluetoothClient : IDisposable
    {
        private Stream stream;

        public BluetoothClient()
        {
            if (!File.Exists(Environment.GetEnvironmentVariable("BLUETOOTH_DEVICES")))
            {
                throw new PlatformNotSupportedException("No Bluetooth radio is on.");
            }
        }

        /// <summary>
        /// The devices in range are new, unpaired ones, so they are found only when unknown
        /// devices are asked for.
        /// </summary>
        public BluetoothDeviceInfo[] DiscoverDevices(int maxDevices, bool authenticated, bool remembered, bool unknown)
        {
            List<BluetoothDeviceInfo> devices = InRange();
            if (!unknown)
            {
                devices.Clear();
            }
            if (devices.Count > maxDevices)
            {
                devices.RemoveRange(maxDevices, devices.Count - maxDevices);
            }
            return devices.ToArray();
        }

        public void Connect(BluetoothEndPoint remoteEP)
        {
            foreach (BluetoothDeviceInfo device in InRange())
            {
                if (device.DeviceAddress.ToString() == remoteEP.Address.ToString())
                {
                    this.stream = new MemoryStream();
                    return;
                }
            }
            throw new SocketException((int)SocketError.HostNotFound);
        }

        public bool Connected
        {
            get { return this.stream != null; }
        }

        public Stream GetStream()
        {
            if (this.stream == null)
            {
                throw new InvalidOperationException("The link is not connected.");
            }
            return this.stream;
        }

        public void Close()
        {
            if (this.stream != null)
            {
                this.stream.Close();
                this.stream = null;
            }
        }

        public void Dispose()
        {
            this.Close();
        }

        private static List<BluetoothDeviceInfo> InRange()
        {
            List<BluetoothDeviceInfo> devices = new List<BluetoothDeviceInfo>();
            string file = Environment.GetEnvironmentVariable("BLUETOOTH_DEVICES");
            if (!File.Exists(file))
            {
                return devices;
            }
            foreach (string line in File.ReadAllLines(file))
            {
                string entry = line.Trim();
                if (entry.Length >= 12)
                {
                    devices.Add(new BluetoothDeviceInfo(new BluetoothAddress(entry.Substring(0, 12)), entry.Substring(12).Trim()));
                }
            }
            return devices;
        }
    }
}
