/*
 * Declares the controller that the UI calls and the window surface the controller calls back.
 * IMainController takes port names as strings and exposes connect, test, label-printing and
 * command operations, mostly as Tasks. IMainWindow holds the switches the controller uses to
 * enable, disable, show or hide groups of controls, and to push key-press data to the view.
 */
using DeviceTesterTool.Helpers;
using System;
using System.Threading.Tasks;

namespace DeviceTesterTool
{
    public interface IMainController
    {
        DevicePort DeviceConnection { get; }
        bool PrintProgress { get; set; }

        /// <summary>
        /// Takes a port name string, while IDeviceModel.Connect takes a DevicePort.
        /// </summary>
        Task Connect(string connPort, bool clearSd, bool modemMode);
        Task ConnectAsModem(string connPort);

        void Disconnect();

        void StartOutputTest();
        void StartExternalOutputTest();
        void StartAudioTest();
        void StopAudioTest();

        /// <summary>
        /// Each label print returns text and takes a copies count; PrintSerialLabel has no copies
        /// parameter.
        /// </summary>
        Task<String> PrintModulLabel(String modul, String sn, String imei, int copies);
        Task<String> PrintBoxLabel(String product, String sn, String imei, String network, String ipMark, int copies);
        Task<String> PrintSerialLabel(String modul, String sn);

        Task StartCallTest(String phoneNumber);
        Task StartPowerTest();
        Task StartMemTest();
        Task StartLcdTest();

        Task<String> SendC2fgCommandToDevice(String command);
        Task<String> ReadC2fg();
    }
    public interface IMainWindow
    {
        void ChangeConnectivity(bool enable);
        void EnableDeviceOperations();
        void DisableDeviceOperations(string labelMessage);

        /// <summary>
        /// Receives key data as a plain string.
        /// </summary>
        void SignalPhoneKeyButton(string data);

        /// <summary>
        /// Unlike the other window calls, this one returns a bool.
        /// </summary>
        bool ShowModel(IDeviceModel modelDevice);
        void EnableConnectionOptions(bool enabled);
        void EnableCallModeControls(bool enabled);
        void EnablePowerModeControls(bool enable);
        void ShowExternalTestRows(bool visible);
        void DialControlsVisibility(bool visible);
        void ShowOutputs(bool showAll);
        void ShowLcdButton(bool visible);
        void ClearKeyPadControl();
        void EnableOfflineModeControls();
    }
}
