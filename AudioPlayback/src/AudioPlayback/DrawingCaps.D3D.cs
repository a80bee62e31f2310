/*
 * The rest of DrawingCaps: reading the adapter's capabilities when the device is made, the GPU's
 * identity (for the blacklist and the DXVA decoder budget), and whether YUY2 textures can be used.
 */
namespace AudioPlayback
{
    public partial class DrawingCaps
    {
        /// <summary>Keeps the Direct3D object and reads its default adapter's capabilities.</summary>
        public unsafe static void initialize(Direct3D9* d3d)
        {
            unInitialize();
            direct3D = d3d;
            DeviceCaps* caps = (DeviceCaps*)Module1.MemAlloc((uint)sizeof(DeviceCaps));
            Drawing.check(D3D9.GetDeviceCaps(d3d, 0, caps), "GetDeviceCaps");
            drawingCaps = caps;
        }

        /// <summary>The default adapter's identity; null before initialize.</summary>
        public unsafe static DrawingGPUInfo getGPUInfo()
        {
            if (direct3D == null)
            {
                return null;
            }
            D3D9.AdapterIdentifier identifier;
            if (D3D9.GetAdapterIdentifier(direct3D, 0, out identifier) < 0)
            {
                return null;
            }
            DrawingGPUInfo info = new DrawingGPUInfo();
            info.name = identifier.Driver;
            info.description = identifier.Description;
            info.deviceName = identifier.DeviceName;
            info.driverVersion = identifier.DriverVersion;
            info.vendorId = identifier.VendorId;
            info.deviceId = identifier.DeviceId;
            info.subSysId = identifier.SubSysId;
            info.deviceIdentifier = identifier.DeviceIdentifier;
            info.isWHQLDriver = identifier.WHQLLevel != 0;
            info.WHQLDate = identifier.WHQLLevel;
            return info;
        }

        /// <summary>True when the adapter takes YUY2 textures (else YUY2 frames are converted in software).</summary>
        public unsafe static bool canUseYUY2Texture()
        {
            return direct3D != null && D3D9.CheckTextureFormat(direct3D, 0, D3DFormat.YUY2) == D3D9.S_OK;
        }
    }
}
