using System.Collections.Generic;
using System.Linq;

namespace Common
{
    /// <summary>
    /// Event signature shared by all module events; the payload type varies per event.
    /// </summary>
    public delegate void CommonResultEventHandler<T>(object sender, CommonResultEventArgs<T> e);
    /// <summary>
    /// Contract a host uses to drive one instrument; each call reports failure through ErrorCode
    /// rather than by return type alone.
    /// </summary>
    public interface IMeasurementModule
    {
        /// <summary>
        /// Logical Number of Instrument
        /// </summary>
        string LogicalNumber { get; set; }
        /// <summary>
        /// Starts searching for devices
        /// </summary>
        CommonResult<bool> StartScan();

        /// <summary>
        /// Stops searching for devices
        /// </summary>
        CommonResult<bool> StopScan();

        /// <summary>
        /// Connects to a Device
        /// </summary>
        /// <param name="key">The key that identifies a Device from the ScanEvent</param>
        CommonResult<bool> Connect(string key, int timeout);

        /// <summary>
        /// Disconnects from Device
        /// </summary>
        CommonResult<bool> Disconnect();

        /// <summary>
        /// Requests device information
        /// </summary>
        CommonResult<Dictionary<string, string>> GetDeviceInformation();

        /// <summary>
        /// Requests a Value Once
        /// </summary>
        /// <param name="label">The Label of a Measurement</param>
        CommonResult<List<ValueObject>> GetValue(string label, int timeout);

        /// <summary>
        /// 연속으로 Value 아이템을 받아옵니다.
        /// </summary>
        /// <param name="label"> The Label of a Measurement</param>
        CommonResult<bool> StartReceiveValue(string label);

        /// <summary>
        /// 연속 ReceiveValue Label Stop
        /// </summary>
        CommonResult<bool> StopReceiveValue();

        /// <summary>
        /// 연속 Value Item을 임시에 CollectedCount만큼 저장합니다.
        /// </summary>
        CommonResult<bool> StartCollectValue(string label);

        /// <summary>
        /// 연속 ReceiveValue CollectedValue Stop
        /// </summary>
        CommonResult<bool> StopCollectValue();

        /// <summary>
        /// 연속으로 받은 Value Item (Collect) 리턴합니다.
        /// </summary>
        CommonResult<List<ValueObject>> GetCollectValue();

        /// <summary>
        /// Requests device connection status
        /// </summary>
        CommonResult<bool> IsConnected();

        /// <summary>
        /// Occured when scan object
        /// </summary>
        event CommonResultEventHandler<ScanObject> ScanEvent;

        /// <summary>
        /// Occured when values come from a Device object 
        /// </summary>
        event CommonResultEventHandler<Dictionary<string, string>> DeviceEvent;

        /// <summary>
        /// Occured when values come from a Value object 
        /// </summary>
        event CommonResultEventHandler<List<ValueObject>> ReceiveValueEvent;

        /// <summary>
        /// Occurred when Device object changed connection status
        /// </summary>
        event CommonResultEventHandler<bool> ConnectionChangedEvent;
    }
}
