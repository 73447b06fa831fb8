// Imported by CPLLCSDKDeviceListInterlock; none of its types is used there.
namespace SOLNOTEC.SDK.Extension.LocalExtend
{
}
