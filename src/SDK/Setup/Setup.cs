// Imported by CPLLCSDKDeviceListInterlock; its setup is the owner's SOLNOTECSettings.
namespace SOLNOTEC.SDK.Setup
{
}
