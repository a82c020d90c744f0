/*
 * Declares two contracts for a device under test. The first is an internal text connection that is
 * opened, written to, read up to a terminator within a timeout, and closed. The second is a
 * bindable model that mirrors the device's inputs, outputs, identity and signal data, and exposes
 * async connect and test operations. The model extends INotifyPropertyChanged, so bound views can
 * refresh when its values change.
 */
using DeviceTesterTool.Helpers;
using System;
using System.ComponentModel;
using System.Management;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
namespace DeviceTesterTool
{
    internal interface IDeviceConnection
    {
        void Close();
        void Dispose();
        void Open();
        /// <summary>
        /// Takes the terminator text to read up to and a timeout for the read.
        /// </summary>
        string ReadTo(string value, int timeout);
        void Write(string text);
    }
    public interface IDeviceModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Out1 to Out4 and OutExt1 to OutExt4 are read-write, so a caller can both show and drive
        /// the main and external outputs.
        /// </summary>
        bool Out1 { get; set; }
        bool Out2 { get; set; }
        bool Out3 { get; set; }
        bool Out4 { get; set; }

        bool OutExt1 { get; set; }
        bool OutExt2 { get; set; }
        bool OutExt3 { get; set; }
        bool OutExt4 { get; set; }

        /// <summary>
        /// The In and InExt lines are also settable, unlike the identity strings further down,
        /// which are get-only.
        /// </summary>
        bool In1 { get; set; }
        bool In2 { get; set; }
        bool In3 { get; set; }
        bool In4 { get; set; }

        bool InExt1 { get; set; }
        bool InExt2 { get; set; }
        bool InExt3 { get; set; }
        bool InExt4 { get; set; }

        /// <summary>
        /// Button is held as an int, not a bool like the input and output lines.
        /// </summary>
        int Button { get; set; }

        String[] DeviceTypes { get; }
        String DeviceImei { get; }
        String DeviceTime { get; }
        String Firmware { get; }
        String FWReleaseDate { get; }
        String Name { get; }
        string DeviceSubType { get; set; }
        String Status { get; }
        String NetworkType { get; }
        String C2fg { get; }
        String Phw { get; }
        int SignalStrength { get; }
        string ActualSigStrength { get; }

        /// <summary>
        /// Exposed as a get-only flag so callers can check for a running operation before starting
        /// another.
        /// </summary>
        bool OperationInProgress { get; }

        bool Connected { get; }
        void Disconnect();
        /// <summary>
        /// Connect to the configured port
        /// Connect and read device / Test modul
        /// </summary>
        /// <param name="clearSd">remove sd card</param>
        /// <param name="modemMode">set device as modem</param>
        Task<String> Connect(DevicePort deviceConnection, bool clearSd, bool modemMode);
        /// <returns>empty if ok, "Timeout" if timeout</returns>
        Task<String> ConnectAsModem(DevicePort deviceConnection);
        /// <summary>
        /// Start Call test
        /// Connect to the configured port
        /// Read "OK" DTMF event read with callback
        /// </summary>
        Task<String> StartCallTest(String phoneNumber, Action<String> dtmfEventCallBack);
        /// <summary>
        /// Sends a command string and returns the reply as text.
        /// </summary>
        Task<String> SendC2fgCommandToDevice(String command);
        Task<String> ReadC2fg();

        /// <summary>
        /// Each getter-style call returns its text asynchronously rather than through a property.
        /// </summary>
        Task<String> GetPhw();
        /// <summary>
        /// These three tests return a bool outcome, while the output tests below return no result.
        /// </summary>
        Task<bool> StartPowerTest();
        Task<bool> StartMemTest();
        Task<bool> StartLcdTest();
        Task StartOutputTest();
        Task StartExternalOutputTest();
        /// <summary>
        /// Get-only, so the model reports the port it holds but does not let callers replace it.
        /// </summary>
        DevicePort DeviceConnection { get; }
        /// <summary>
        /// The audio test is synchronous and started and stopped as a pair, unlike the other tests,
        /// which return Tasks.
        /// </summary>
        void StartAudioTest();
        void StopAudioTest();
        void ActivatePortListener();
    }
}
