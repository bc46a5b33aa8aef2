/*
 * Contract for a footer display that switches between error and OK states and shows the meter's
 * type, address, serial and software version.
 */
namespace CommonViews.Service
{
    public interface IFooterNotificationService
    {
        void SetErrorFooterSate();
        void SetOkFooterSate();
        void SetMeterType(string meterType);
        void SetMeterAddress(string meterAddress);
        void SetMeterSerial(string meterSerial);
        void SetMeterSoftwareVersion(string meterSoftwareVersion);
    }
}
